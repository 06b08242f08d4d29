// STAND-IN for the MigrationManager COM library over the TPM. Its trusted keys are the keys that
// the CSP stand-in (../advapi32.c) records under $HOME/.wavecsp, with their key pairs in Mono's key
// store, and a storage root key that is the parent of every key. Packages are written in the
// format MigrationPackageReader reads. Migration blobs travel unencrypted: the TPM and its
// migration scheme are not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Mono.Security;
using Mono.Security.Cryptography;

namespace MigrationManager
{
	public enum MIGRATION_KEY_TYPE { MIGRATION_KEY_TYPE_KEYPAIR, MIGRATION_KEY_TYPE_RSA_1024 }

	public enum STORAGE_TYPE { STORAGE_TYPE_UNKNOWN, STORAGE_TYPE_USER, STORAGE_TYPE_SYSTEM }

	public interface CManager
	{
		ITrustedKeyCollection GetTrustedKeyCollection();
	}

	public interface ITrustedKey
	{
		string B64ASN1EncodedPublicKey { get; }
	}

	public interface ITrustedKeyCollection
	{
		int Count { get; }
		ITrustedKeyEnum Enum();
		CTrustedKey Find(string uuid);
		void Remove(CTrustedKey key);
	}

	public interface ITrustedKeyEnum
	{
		CTrustedKey Next();
	}

	public interface IMigrationTicketCollection
	{
		int Count { get; }
		IMigrationTicketEnum Enum();
	}

	public interface IMigrationTicketEnum
	{
		CMigrationTicket Next();
	}

	public interface CMigrationPackage
	{
		string XmlBlob { get; }
	}

	public class CTrustedKey : ITrustedKey
	{
		internal const string SRK_UUID = "00000000-0000-0000-0000-000000000001";
		internal readonly Dictionary<string, string> Record;

		internal CTrustedKey(string container, Dictionary<string, string> record)
		{
			ContainerName = container;
			Record = record;
		}

		public string FriendlyName { get { return ContainerName; } }
		public string ContainerName { get; private set; }
		public string UUID { get { return Record["uuid"].ToUpper(); } }
		public string MigratePassword { get; set; }
		internal int KeyNumber { get { return int.Parse(Record["keyNumber"]); } }

		public string B64ASN1EncodedPublicKey
		{
			get
			{
				RSAParameters p = KeyPair.ExportParameters(false);
				ASN1 key = new ASN1(0x30);
				key.Add(ASN1Convert.FromUnsignedBigInteger(p.Modulus));
				key.Add(ASN1Convert.FromUnsignedBigInteger(p.Exponent));
				return Convert.ToBase64String(key.GetBytes());
			}
		}

		internal RSACryptoServiceProvider KeyPair
		{
			get { return new RSACryptoServiceProvider(Parameters(ContainerName, KeyNumber)); }
		}

		internal static CspParameters Parameters(string container, int keyNumber)
		{
			CspParameters p = new CspParameters(1, "Wave TCG Enabled CSP");
			p.KeyContainerName = container;
			p.KeyNumber = keyNumber;
			return p;
		}

		internal static string Folder
		{
			get { return Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".wavecsp"); }
		}

		internal static Dictionary<string, string> ParseRecord(string text)
		{
			Dictionary<string, string> record = new Dictionary<string, string>();
			foreach (string line in text.Split('\n'))
			{
				int eq = line.IndexOf('=');
				if (eq > 0)
					record[line.Substring(0, eq)] = line.Substring(eq + 1);
			}
			return record;
		}

		internal static string RecordText(Dictionary<string, string> record)
		{
			StringBuilder text = new StringBuilder();
			foreach (KeyValuePair<string, string> item in record)
				text.Append(item.Key).Append('=').Append(item.Value).Append('\n');
			return text.ToString();
		}
	}

	public class CMigrationTicket
	{
		internal CMigrationTicket(string publicKey)
		{
			PublicKey = publicKey;
		}

		public string PublicKey { get; private set; }
	}

	public class CMigrationPackageClass : CMigrationPackage
	{
		public string XmlBlob { get; internal set; }
		public string Blob { get; set; }
		public string Random { get; set; }
		public string FriendlyName { get; set; }
		public string ApplicationData { get; set; }
		public string KeyAttributes { get; set; }
		public string Certificate { get; set; }
		public string UUID { get; set; }
		public STORAGE_TYPE StorageType { get; set; }
	}

	internal class TrustedKeyList : List<CTrustedKey>, ITrustedKeyCollection, ITrustedKeyEnum
	{
		private int next;

		public ITrustedKeyEnum Enum()
		{
			TrustedKeyList keys = new TrustedKeyList();
			keys.AddRange(this);
			return keys;
		}

		public CTrustedKey Next()
		{
			return next < Count ? this[next++] : null;
		}

		public CTrustedKey Find(string uuid)
		{
			foreach (CTrustedKey key in this)
			{
				if (String.Compare(key.UUID, uuid, true) == 0)
					return key;
			}
			return null;
		}

		/// <summary>
		/// Deletes the key's record and its key pair.
		/// </summary>
		void ITrustedKeyCollection.Remove(CTrustedKey key)
		{
			string container = Path.Combine(CTrustedKey.Folder, key.ContainerName);
			File.Delete(Path.Combine(container, key.KeyNumber + ".key"));
			if (Directory.GetFiles(container).Length == 0)
				Directory.Delete(container);
			RSACryptoServiceProvider pair = key.KeyPair;
			pair.PersistKeyInCsp = false;
			pair.Clear();
			Remove(key);
		}
	}

	internal class TicketList : List<CMigrationTicket>, IMigrationTicketCollection, IMigrationTicketEnum
	{
		private int next;

		public IMigrationTicketEnum Enum()
		{
			TicketList tickets = new TicketList();
			tickets.AddRange(this);
			return tickets;
		}

		public CMigrationTicket Next()
		{
			return next < Count ? this[next++] : null;
		}
	}

	public class CManagerClass : CManager
	{
		private const int MI_KEY_HAS_SAME_UUID_AS_OTHER_KEY = -2147220724;
		private const int E_FAIL = unchecked((int)0x80004005);

		private TicketList tickets = new TicketList();
		private CMigrationTicket ticket;

		public string OwnerPassword { get; set; }

		public ITrustedKeyCollection GetTrustedKeyCollection()
		{
			TrustedKeyList keys = new TrustedKeyList();
			Dictionary<string, string> srk = new Dictionary<string, string>();
			srk["keyNumber"] = "1";
			srk["uuid"] = CTrustedKey.SRK_UUID;
			keys.Add(new CTrustedKey("Storage Root Key", srk));
			if (Directory.Exists(CTrustedKey.Folder))
			{
				foreach (string container in Directory.GetDirectories(CTrustedKey.Folder))
				{
					foreach (string file in Directory.GetFiles(container, "*.key"))
						keys.Add(new CTrustedKey(Path.GetFileName(container), CTrustedKey.ParseRecord(File.ReadAllText(file))));
				}
			}
			return keys;
		}

		public IMigrationTicketCollection GetMigrationTicketCollection()
		{
			return tickets;
		}

		/// <summary>
		/// Adds a ticket for the migration authority's key: the base64 modulus itself, or that of
		/// the base64 certificate given.
		/// </summary>
		public void SetMigrationKeyWithURL(MIGRATION_KEY_TYPE type, string key, string url)
		{
			if (type == MIGRATION_KEY_TYPE.MIGRATION_KEY_TYPE_RSA_1024)
			{
				X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(key));
				key = Convert.ToBase64String(((RSA)cert.PublicKey.Key).ExportParameters(false).Modulus);
			}
			tickets.Add(new CMigrationTicket(key));
		}

		public void SetMigrationTicket(CMigrationTicket ticket)
		{
			this.ticket = ticket;
		}

		public CMigrationPackage ExportMigrationPackage2(CTrustedKey key, string description, int flags)
		{
			if (ticket == null)
				throw new COMException("No migration ticket has been set", E_FAIL);
			StringWriter sw = new StringWriter();
			XmlTextWriter xw = new XmlTextWriter(sw);
			xw.WriteStartElement("MigrationPackage");
			xw.WriteElementString("Description", description);
			xw.WriteElementString("FriendlyName", key.FriendlyName);
			xw.WriteElementString("UUID", key.UUID);
			xw.WriteElementString("ParentUUID", CTrustedKey.SRK_UUID);
			xw.WriteElementString("StorageType", key.Record["storage"] == "2" ? "System" : "User");
			xw.WriteElementString("MigrationBlob", Base64(key.KeyPair.ToXmlString(true)));
			xw.WriteElementString("KeyAttributes", Base64(CTrustedKey.RecordText(key.Record)));
			xw.WriteEndElement();
			xw.Close();
			CMigrationPackageClass package = new CMigrationPackageClass();
			package.XmlBlob = sw.ToString();
			return package;
		}

		public void ImportMigrationPackage(CTrustedKey parent, CMigrationPackageClass package)
		{
			if (GetTrustedKeyCollection().Find(package.UUID) != null)
				throw new COMException("A key with this UUID is already present", MI_KEY_HAS_SAME_UUID_AS_OTHER_KEY);
			Restore(package, package.UUID);
		}

		public void ImportMigrationPackageMakeNewUUID(CTrustedKey parent, CMigrationPackageClass package)
		{
			Restore(package, Guid.NewGuid().ToString());
		}

		/// <summary>
		/// Writes the key's record back into its container, and its key pair into Mono's key store.
		/// </summary>
		private static void Restore(CMigrationPackageClass package, string uuid)
		{
			Dictionary<string, string> record = CTrustedKey.ParseRecord(Text(package.KeyAttributes));
			record["uuid"] = uuid.ToLower();
			string container = Path.Combine(CTrustedKey.Folder, package.FriendlyName);
			Directory.CreateDirectory(container);
			File.WriteAllText(Path.Combine(container, record["keyNumber"] + ".key"), CTrustedKey.RecordText(record));
			KeyPairPersistence pair = new KeyPairPersistence(CTrustedKey.Parameters(package.FriendlyName, int.Parse(record["keyNumber"])));
			pair.KeyValue = Text(package.Blob);
			pair.Save();
		}

		private static string Base64(string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}

		private static string Text(string base64)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
		}
	}
}
