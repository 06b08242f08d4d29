using System;
using System.Collections;
using System.Xml;
using Microsoft.Web.Services.Security.X509;

namespace MigrationPackageGenerator
{
	/// <summary>
	/// Reads one migration package. The package is plain XML, one element per item, binary items
	/// in base64, the certificates in DER:
	///   &lt;MigrationPackage&gt;
	///     &lt;Description&gt;the name the archive lists it by&lt;/Description&gt;
	///     &lt;FriendlyName&gt;the migrating key's container&lt;/FriendlyName&gt;
	///     &lt;UUID&gt;the migrating key's UUID&lt;/UUID&gt;
	///     &lt;ParentUUID&gt;the UUID of the key it is wrapped for&lt;/ParentUUID&gt;
	///     &lt;StorageType&gt;System or User&lt;/StorageType&gt;
	///     &lt;MigrationBlob/&gt; &lt;EncryptedXorKey/&gt; &lt;ApplicationData/&gt; &lt;KeyAttributes/&gt;
	///     &lt;Certificate/&gt; (none or more)
	///   &lt;/MigrationPackage&gt;
	/// A missing item reads as null; EncryptedXorKey then reads as no bytes.
	/// </summary>
	public class MigrationPackageReader
	{
		public class KeyIdentity
		{
			public string FriendlyName;
			public Guid UUID;
		}

		private XmlTextReader reader;
		private bool closeReader;
		private XmlElement package;
		private KeyIdentity migratingKey;

		/// <summary>
		/// With closeReader, Read closes the reader once the package is read.
		/// </summary>
		public MigrationPackageReader(XmlTextReader reader, bool closeReader)
		{
			this.reader = reader;
			this.closeReader = closeReader;
		}

		public void Read()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(reader);
			if (closeReader)
				reader.Close();
			package = doc.DocumentElement;
			migratingKey = new KeyIdentity();
			migratingKey.FriendlyName = Item("FriendlyName");
			migratingKey.UUID = new Guid(Item("UUID"));
		}

		public KeyIdentity MigratingKey
		{
			get { return migratingKey; }
		}

		public string StorageType
		{
			get { return Item("StorageType"); }
		}

		public string MigrationBlobB64
		{
			get { return Item("MigrationBlob"); }
		}

		public byte[] EncryptedXorKey
		{
			get { return Convert.FromBase64String(Item("EncryptedXorKey") ?? ""); }
		}

		public string ApplicationDataB64
		{
			get { return Item("ApplicationData"); }
		}

		public string KeyAttributesB64
		{
			get { return Item("KeyAttributes"); }
		}

		public ArrayList GetCertificates()
		{
			ArrayList certificates = new ArrayList();
			foreach (XmlNode node in package.SelectNodes("Certificate"))
				certificates.Add(new X509Certificate(Convert.FromBase64String(node.InnerText)));
			return certificates;
		}

		private string Item(string name)
		{
			XmlNode node = package.SelectSingleNode(name);
			return node == null ? null : node.InnerText;
		}
	}
}
