using System;
using System.IO;
using System.Xml;

namespace Wave.Util {
	public class WaveXmlFile {
		private XmlDocument xDoc;
		private string xFileName;

		/// <summary>
		/// Loads the file at once, so a missing or malformed file throws from the constructor.
		/// </summary>
		public WaveXmlFile(string fileName) {
			if (fileName == null || fileName == String.Empty)
				throw new ArgumentNullException("fileName", "You must provide an XML file");
			xFileName = fileName;
			xDoc = new XmlDocument();
			xDoc.Load(xFileName);
		}
		/// <summary>
		/// No file name is kept, so WriteXPath changes only the document.
		/// </summary>
		public WaveXmlFile(StringWriter sw) {
			xDoc = new XmlDocument();
			xDoc.LoadXml(sw.ToString());
		}
		public string ReadXPath(string key) {
			XmlNode node;
			if (key == String.Empty)
				return null;
			if (xDoc == null || xDoc.DocumentElement == null)
				return null;
			// The path is evaluated relative to the root element.
			node = xDoc.DocumentElement.SelectSingleNode(key);
			if (node == null)
				return null;
			return node.InnerText;
		}

		public void WriteXPath(string key, string data) {
			XmlNode node;
			if (key == String.Empty)
				return;
			if (xDoc == null || xDoc.DocumentElement == null)
				return;
			node = xDoc.DocumentElement.SelectSingleNode(key);
			node.InnerText = data;
			// With a file, every write rewrites the whole file with four-space indentation.
			if (xFileName != null)
				this.FlushXmlDocumentToFile();
		}

		private void FlushXmlDocumentToFile() {
			StreamWriter sw;
			XmlTextWriter xw;
			sw = new StreamWriter(xFileName);
			xw = new XmlTextWriter(sw);
			xw.Formatting = Formatting.Indented;
			xw.Indentation = 4;
			xDoc.WriteTo(xw);
			xw.Flush();
			xw.Close();
		}
	}
}
