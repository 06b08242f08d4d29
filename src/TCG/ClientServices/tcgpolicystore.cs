/*
 * Reads named policy settings from an XML file in the Windows system directory into a
 * NameValueCollection, re-reading the file on every access of PolicyTable. Each
 * /PolicyStore/Policy element supplies its Name child text as the key and its Setting child text
 * as the value.
 */
using System;
using System.Collections.Specialized;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.IO;

using Wave.Util;

namespace Wave.TCG.ClientServices {
	public class TcgPolicyStore {
		public static NameValueCollection PolicyTable {
			get {
				string filePath, searchString;
				NameValueCollection settings;
				XmlDocument xDoc;
				XmlNodeList nl;
				filePath = Environment.SystemDirectory+"\\WaveTcgPolicyStore.xml";
				searchString = @"/PolicyStore/Policy";
				try {
					// Without the file, the caller still gets one entry, "Override Configuration"
					// set to "False", rather than an empty table.
					if (!File.Exists(filePath)) {
						settings = new NameValueCollection(1);
						settings.Add("Override Configuration", "False");
						return settings;
					}
					xDoc = new XmlDocument();
					xDoc.Load(filePath);
					nl = xDoc.SelectNodes(searchString);
					// A file with no Policy elements yields an empty collection, unlike the
					// missing-file case above.
					if (nl == null || nl.Count <= 0)
						return new NameValueCollection(1);				
					settings = new NameValueCollection(nl.Count);				
					foreach (XmlNode node in nl) {
						XmlNode name = node.SelectSingleNode("Name");
						XmlNode value = node.SelectSingleNode("Setting");
						// A repeated Name appends instead of replacing: two Policy elements named
						// X with Settings a and b make settings["X"] return "a,b". A Policy
						// element lacking Name or Setting makes this line throw, which goes to the
						// catch below.
						settings.Add(name.InnerText, value.InnerText);
					}
					return settings;
				}
				catch (Exception e) {
					// Any load, parse or lookup failure is logged as an error and turns into an
					// empty collection.
					EventLog.WriteEntry("Wave TCG Client Services", "Cannot open policy store"+e.Message, EventLogEntryType.Error);
					return new NameValueCollection(1);
				}
			}
		}
	}
}
