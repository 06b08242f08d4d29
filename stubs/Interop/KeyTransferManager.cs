// STAND-IN for the KeyTransferManager COM library: the local key archive, an XML file at URI
// holding the uploaded migration packages, with a key pair of its own in Mono's key store.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace KeyTransferManager
{
	public class CKeyTransfererClass
	{
		public string URI { get; set; }

		/// <summary>
		/// The base64 modulus of the archive's key pair.
		/// </summary>
		public string PUBKEYMODULUS
		{
			get
			{
				CspParameters p = new CspParameters();
				p.KeyContainerName = "Key archive " + URI;
				return Convert.ToBase64String(new RSACryptoServiceProvider(p).ExportParameters(false).Modulus);
			}
		}

		/// <summary>
		/// Lists up to count packages: pkgID, friendlyName, description and parentUUID of each.
		/// </summary>
		public void QueryMP(int count, out string list)
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter xw = new XmlTextWriter(sw);
			xw.WriteStartElement("MigrationPackageList");
			foreach (XmlElement package in Load().DocumentElement.ChildNodes)
			{
				if (count-- <= 0)
					break;
				xw.WriteStartElement("package");
				xw.WriteElementString("pkgID", package.GetAttribute("pkgID"));
				xw.WriteElementString("friendlyName", package["FriendlyName"].InnerText);
				xw.WriteElementString("description", package["Description"].InnerText);
				xw.WriteElementString("parentUUID", package["ParentUUID"].InnerText);
				xw.WriteEndElement();
			}
			xw.WriteEndElement();
			xw.Close();
			list = sw.ToString();
		}

		public void UploadMP(string package)
		{
			XmlDocument archive = Load();
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(package);
			XmlElement stored = (XmlElement)archive.ImportNode(doc.DocumentElement, true);
			stored.SetAttribute("pkgID", Guid.NewGuid().ToString());
			archive.DocumentElement.AppendChild(stored);
			archive.Save(URI);
		}

		/// <summary>
		/// Answers the stored package, or null when no package has that pkgID.
		/// </summary>
		public void DowloadMP(string pkgID, string signerCertificate, string certifyInfo, string signature, string parentPublicKey, string xorEncryptionKey, out string package)
		{
			package = null;
			foreach (XmlElement stored in Load().DocumentElement.ChildNodes)
			{
				if (stored.GetAttribute("pkgID") == pkgID)
				{
					stored.RemoveAttribute("pkgID");
					package = stored.OuterXml;
				}
			}
		}

		private XmlDocument Load()
		{
			XmlDocument archive = new XmlDocument();
			if (File.Exists(URI))
				archive.Load(URI);
			else
				archive.LoadXml("<KeyArchive/>");
			return archive;
		}
	}
}
