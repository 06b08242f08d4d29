/*
 * Moves TPM keys to and from a key archive through MigrationManager COM objects. The constructor
 * picks a remote web service or a local KeyTransferManager archive, depending on whether the
 * configured path starts with "http". Migrate exports one loaded key. It rejects a key the archive
 * already holds, registers the archive's public key with the manager, picks the migration ticket
 * carrying that key, exports the trusted key whose container name and UUID match, and uploads the
 * package. The Import methods do the reverse. They find packages whose description is key name
 * plus key number, download each for its parent trusted key, rebuild a package object from the XML
 * and pass it to the manager. Remote calls prompt for credentials and store user name and domain
 * under the user's application data folder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Web.Services;
using System.Net;
using System.IO;
using System.Xml;
using System.Runtime.CompilerServices;
using Microsoft.Web.Services.Security.X509;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using MigrationPackageGenerator;
using System.Collections;

namespace Wave.TCG.ClientServices
{
	[ClassInterface(ClassInterfaceType.None), Guid("1DFF8C3C-A54D-4304-8C4A-C26ED3758B50")]
	public class TcgMigrationProvider : ITcgMigrationProvider
	{
		/// <summary>
		/// COM error codes that Import(string, int) compares with COMException.ErrorCode when
		/// ImportMigrationPackage fails. Each one leads to its own message or recovery step.
		/// </summary>
		private const int MI_CANT_SET_TICKET_TWICE = -2147220725;
		private const int MI_KEY_HAS_SAME_UUID_AS_OTHER_KEY = -2147220724;
		private const int MIG_CAN_RESTORE_ONLY_KEYS_NOT_BELONGING_TO_PLATFORM = -2147220723;

		private X509CertificateStore certStore;
		private X509Certificate migrationAuthorityCert;
		private string migrationAuthorityCN;

		/// <summary>
		/// One manager instance per provider. Migrate sets its migration key and ticket, and every
		/// import reads its trusted key collection, so all calls on a provider share this manager's
		/// state.
		/// </summary>
		private MigrationManager.CManagerClass migrMgr;
		private MigrationManager.CMigrationTicket migrTicket;
		private MigrationManager.CMigrationPackage migrPkg;
		/// <summary>
		/// Archive location. It defaults to an XML file in the process's current directory, the
		/// constructor replaces it with the configured KTM URL when one is set, and
		/// MigrationAuthorityUrl can change it later.
		/// </summary>
		private string migrationPath = System.Environment.CurrentDirectory + "\\FabrikamKeyArchive.xml";
		/// <summary>
		/// True sends every method down its local KeyTransferManager branch; false sends it to the
		/// remote web service branch. The constructor and the MigrationAuthorityUrl setter keep
		/// this flag in step with migrationPath.
		/// </summary>
		private bool localArchive = true;
		private TcgConfiguration tcgCfg;
		
		private TcgEventLog log;

		public TcgMigrationProvider()
		{
			log = new TcgEventLog();
			migrMgr = new MigrationManager.CManagerClass();
			tcgCfg = new TcgConfiguration();

			// A null or empty configured URL keeps the default local file path.
			if(tcgCfg.KtmUrl != null && tcgCfg.KtmUrl != String.Empty)
			{
				migrationPath = tcgCfg.KtmUrl;
			}

			if(migrationPath.ToLower().TrimStart(null).StartsWith("http"))
			{
				localArchive = false;
			}
			else
			{
				localArchive = true;
			}

			
            certStore = X509CertificateStore.CurrentUserStore("My");

			migrationAuthorityCert = null;
			migrationAuthorityCN = null;
		}

        /// <summary>
        /// Exports the key loaded in csp. The archive identifies a key by csp.Name followed by
        /// csp.KeyNumber: name "Sig" with key number 2 gives "Sig2". An archive package with that
        /// description stops the export. If the method returns normally, one package was uploaded;
        /// otherwise it throws.
        /// </summary>
        public void Migrate(TcgCryptoServiceProvider csp)
		{
			// Set only after an upload succeeds. The check at the end uses it to catch the case
			// where no ticket or trusted key matched.
			bool migrated = false;
			try
			{
				if (localArchive == false) // Use remote M.A.
				{
					byte[] ktmCert;

					CAPICOM.CertificateClass c = new CAPICOM.CertificateClass();
					string cName = "";
					string cPass = "";
					string cDom = "";
					// grab saved user/domain

					string appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
					// Prefills the credential dialog with the user name and domain saved by an
					// earlier successful call. A missing or unreadable file leaves that field
					// empty.
					try
					{
						string userFile = appDataPath + "\\Fabrikam Labs\\TcgClientServices";
						System.IO.Directory.CreateDirectory(userFile);
						userFile = userFile + "\\username.txt";
						if (System.IO.File.Exists(userFile))
						{
							using (FileStream fs = File.OpenRead(userFile))
							{
								byte[] b = new byte[1024];
								UTF8Encoding temp = new UTF8Encoding(true);
								// Only the first 1024 bytes of the file are read.
								if (fs.Read(b, 0, b.Length) > 0)
								{
									cName = temp.GetString(b);
								}
							}
						}
					}
					catch { }
					try
					{
						string domFile = appDataPath + "\\Fabrikam Labs\\TcgClientServices";
						System.IO.Directory.CreateDirectory(domFile);
						domFile = domFile + "\\domain.txt";
						if (System.IO.File.Exists(domFile))
						{
							using (FileStream fs = File.OpenRead(domFile))
							{
								byte[] b = new byte[1024];
								UTF8Encoding temp = new UTF8Encoding(true);
								if (fs.Read(b, 0, b.Length) > 0)
								{
									cDom = temp.GetString(b);
								}
							}
						}
					}
					catch { }

					// show dialog
					CredDlg dlg = new CredDlg(cName, cDom);
					// Cancelling the dialog throws, and the outer catch logs and rethrows, so no
					// network call is made.
					if (dlg.ShowDialog() == DialogResult.OK)
					{
						cName = dlg.username;
						cPass = dlg.password;
						cDom = dlg.domain;
					}
					else
					{
						throw new Exception("User cancelled");
					}

					try
					{
						NetworkCredential netCred = new NetworkCredential(cName, cPass, cDom);
						ktm_2.ETSKTMService ktmInst = new ktm_2.ETSKTMService();
						ktmInst.PreAuthenticate = true;
						ktmInst.Url = migrationPath;
						ktmInst.Credentials = netCred;

						// The server certificate is fetched from the service and checked through
						// CAPICOM. If validation fails, SecurityException is raised before any key
						// data is sent.
						ktmCert = ktmInst.GetServerCertificate();
						c.Import(Convert.ToBase64String(ktmCert));
						if (!c.IsValid().Result)
						{
							throw new SecurityException("The migration authority's certificate is not trusted");
						}

						// Credentials are saved only after the server certificate has validated. A
						// failed connection or rejected certificate leaves the saved values
						// unchanged.
						try
						{
							string appDataPath2 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
							string userFile = appDataPath2 + "\\Fabrikam Labs\\TcgClientServices\\username.txt";
							string domFile = appDataPath2 + "\\Fabrikam Labs\\TcgClientServices\\domain.txt";

							using (FileStream fs = File.Create(userFile))
							{
								byte[] b = new UTF8Encoding(true).GetBytes(cName);
								fs.Write(b, 0, b.Length);
							}

							using (FileStream fs1 = File.Create(domFile))
							{
								byte[] b = new UTF8Encoding(true).GetBytes(cDom);
								fs1.Write(b, 0, b.Length);
							}
						}
						catch { }



						ktm_2.MpListItem[] remoteList;

						// Duplicate check: any remote package whose description equals name plus
						// key number aborts the export.
						ktmInst.Query(100, out remoteList);
						if (remoteList != null)
						{
							string tmpKeyName = csp.Name + csp.KeyNumber.ToString();
							foreach (ktm_2.MpListItem item in remoteList)
							{
								string tmpDesc = item.description;
								if (tmpDesc == tmpKeyName)
								{
									throw new Exception("Key already exist in the archive");

								}
							}
						}
				
				
						// Registers the archive certificate as an RSA 1024 migration key bound to
						// the archive URL. The manager's tickets are then searched for the one
						// carrying this key.
						migrMgr.OwnerPassword = null;
						migrMgr.SetMigrationKeyWithURL(MigrationManager.MIGRATION_KEY_TYPE.MIGRATION_KEY_TYPE_RSA_1024, c.Export(CAPICOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64), migrationPath);


						MigrationManager.IMigrationTicketCollection ticketCol = migrMgr.GetMigrationTicketCollection();
						MigrationManager.IMigrationTicketEnum ticketEnum = ticketCol.Enum();
						int ticketCount = ticketCol.Count;

						// The exported certificate is read again so its public key can be put into
						// the base64 form that ticket keys use.
						X509Certificate cert = new X509Certificate(Convert.FromBase64String(c.Export(CAPICOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64)));
						
						string publicKey = cert.GetPublicKeyString();

						// Key size in bytes. A 1024-bit key gives 128, so 256 hex characters are
						// taken below.
						int keySize = cert.PublicKey.KeySize/8;

						// GetPublicKeyString returns hex text. keySize*2 characters from offset 18
						// are the part converted to bytes and compared with ticket keys.
						string tmpKeyStr = publicKey.Substring(18, keySize*2);

						byte[] tmpByte = new byte[keySize];

						// Turns each pair of hex digits into one byte, accepting both cases; any
						// other character counts as 0. For example, "3f" gives 3*16 + 15 = 63, and
						// "G1" gives 0*16 + 1 = 1.
						for (int x = 0; x < keySize*2; x+=2)
						{
							int byteInt = 0;
							int tmpInt = 0;

							if (tmpKeyStr[x] >= '0' && tmpKeyStr[x] <= '9')
							{
								byteInt = (tmpKeyStr[x] - '0');
							}
							else if (tmpKeyStr[x] >= 'A' && tmpKeyStr[x] <= 'F')
							{
								byteInt = ((tmpKeyStr[x] - 'A') + 0xA);
							}
							else if (tmpKeyStr[x] >= 'a' && tmpKeyStr[x] <= 'f')
							{
								byteInt = ((tmpKeyStr[x] - 'a') + 0xA);
							}

							if (tmpKeyStr[x + 1] >= '0' && tmpKeyStr[x + 1] <= '9')
							{
								tmpInt = (tmpKeyStr[x + 1] - '0');
							}
							else if (tmpKeyStr[x + 1] >= 'A' && tmpKeyStr[x + 1] <= 'F')
							{
								tmpInt = ((tmpKeyStr[x + 1] - 'A') + 0xA);
							}
							else if (tmpKeyStr[x + 1] >= 'a' && tmpKeyStr[x + 1] <= 'f')
							{
								tmpInt = ((tmpKeyStr[x + 1] - 'a') + 0xA);
							}

							tmpByte[x/2] = (byte)((byteInt * 16) + tmpInt);
						}

						string publicKeyFormatted = System.Convert.ToBase64String(tmpByte, 0, keySize);

						// Only the first ticket whose key matches is used. The break after the
						// trusted-key loop ends the search whether or not a key was exported, and
						// that case ends in the "not migrated" exception.
						for (int i = 0; i < ticketCount; i++)
						{
							migrTicket = ticketEnum.Next();
							string migTickPubKey = migrTicket.PublicKey;
							// Ticket keys may contain line breaks, but ToBase64String produces
							// none, so CR and LF are removed before the exact comparison.
							migTickPubKey = migTickPubKey.Replace("\r", "");
							migTickPubKey = migTickPubKey.Replace("\n", "");
							if (migTickPubKey.Equals(publicKeyFormatted))
							{
								// The export below runs under this ticket, and the trusted key
								// collection is read only after it is set.
								migrMgr.SetMigrationTicket(migrTicket);
								MigrationManager.ITrustedKeyCollection kList = migrMgr.GetTrustedKeyCollection();
								MigrationManager.ITrustedKeyEnum kpEnum = kList.Enum();
								for (int y = 0; y < kList.Count; y++)
								{
									MigrationManager.CTrustedKey k = kpEnum.Next();
									// A trusted key is exported only if its container name equals
									// csp.Name and its UUID text equals csp.UUID in upper case.
									// The comparison is exact, so a lower-case UUID from the
									// manager would not match.
									if (csp.Name == k.ContainerName)
									{
										string targetUUID = csp.UUID.ToString().ToUpper();
										if (targetUUID == k.UUID)
										{
											k.MigratePassword = "12345678";
											// The package name is container name plus key number,
											// the same form that the duplicate check and the
											// Import methods look for.
											string tmpMigKeyName = k.ContainerName + csp.KeyNumber.ToString();
											migrPkg = migrMgr.ExportMigrationPackage2(k, tmpMigKeyName, 0);
											try
											{
												// Upload errors are reported with a fixed message.
												// The break leaves only the trusted-key loop, and
												// the ticket loop's own break follows.
												ktmInst.Upload(migrPkg.XmlBlob);
												migrated = true;
												break;
											}
											catch
											{
												throw new System.Exception("ktmRemote.Upload failed");
											}

										}
									}
								}

								break;
							}
						}
					}
					catch(System.Net.WebException mae)
					{
						// Catches WebException from any service call. A TLS trust failure keeps
						// its message; every other web failure gets a fixed message.
						if (mae.Status == WebExceptionStatus.TrustFailure)
						{
							throw new System.Exception(mae.Message);
						}

						throw new System.Exception("Not SSL certificate error!");
					}
					catch
					{
						// Other exceptions, including the SecurityException for an invalid
						// certificate, go unchanged to the outer handler.
						throw;
					}
					
					

				}
				else
				{
					// Local archive: KeyTransferManager reads and writes the archive at
					// migrationPath and supplies the public key used as the migration key.
					KeyTransferManager.CKeyTransfererClass locKtm = new KeyTransferManager.CKeyTransfererClass();
					locKtm.URI = migrationPath;
					string output;

					// The package list comes back as XML. Each /MigrationPackageList/package
					// element holds friendlyName, description, parentUUID and pkgID children.
					locKtm.QueryMP(50, out output);
				
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(output);
					XmlNodeList nodeList = doc.SelectNodes("/MigrationPackageList/package");
				
					foreach (XmlNode cInfo in nodeList)
					{
						XmlNode fName = cInfo.SelectSingleNode("friendlyName");
						// A local duplicate needs two matches: friendlyName equals csp.Name, and
						// description equals name plus key number.
						if (fName.InnerText == csp.Name)
						{
							XmlNode description = cInfo.SelectSingleNode("description");
							if (description.InnerText == csp.Name + csp.KeyNumber.ToString())
							{
								throw new System.Exception("Key already exist in the archive");
							}
						}
					}
					
					migrMgr.OwnerPassword = null;
					// Registers the local archive's modulus string as a key-pair migration key;
					// the ticket loop below then looks for exactly that string.
					migrMgr.SetMigrationKeyWithURL(MigrationManager.MIGRATION_KEY_TYPE.MIGRATION_KEY_TYPE_KEYPAIR, locKtm.PUBKEYMODULUS, migrationPath);

				
					MigrationManager.IMigrationTicketCollection ticketCol = migrMgr.GetMigrationTicketCollection();
					MigrationManager.IMigrationTicketEnum ticketEnum = ticketCol.Enum();
					int ticketCount = ticketCol.Count;

					
					for (int i = 0; i < ticketCount; i++)
					{
						migrTicket = ticketEnum.Next();

						// Compared as is, without the line-break removal used for the remote
						// certificate key.
						if (migrTicket.PublicKey.Equals(locKtm.PUBKEYMODULUS))
						{
							migrMgr.SetMigrationTicket(migrTicket);
							MigrationManager.ITrustedKeyCollection kList = migrMgr.GetTrustedKeyCollection();
							MigrationManager.ITrustedKeyEnum kpEnum = kList.Enum();
							for (int y = 0; y < kList.Count; y++)
							{
								MigrationManager.CTrustedKey k = kpEnum.Next();
								if (csp.Name == k.ContainerName)
								{
									string targetUUID = csp.UUID.ToString().ToUpper();
									if (targetUUID == k.UUID)
									{
										k.MigratePassword = "12345678";
										string tmpMigKeyName = k.ContainerName + csp.KeyNumber.ToString();
										migrPkg = migrMgr.ExportMigrationPackage2(k, tmpMigKeyName, 0);
										locKtm.UploadMP(migrPkg.XmlBlob);
										migrated = true;
										break;
									}
								}
							}

							break;
						}
					}
				}

				if (!migrated)
				{
					throw new System.Exception("Key not migrated: no migration ticket or trusted key matches it");
				}
			}
			catch(Exception e)
			{
				// Everything raised above, including SecurityException and a cancelled dialog, is
				// logged in full and rethrown as a plain Exception. If the message contains "Code:
				// ", only the text from its last occurrence is kept: "Export failed. Code: 12"
				// becomes "Code: 12".
				log.SetError("TcgMigrationProvider(Migrate): Caught exception" + e.ToString());
				string trouble = "Code: ";
				int indexOfCode = e.Message.LastIndexOf(trouble);
				string dispMessage = indexOfCode >= 0 ? e.Message.Substring(indexOfCode) : e.Message;
				throw new System.Exception(dispMessage);
			}
		}

		/// <summary>
		/// Loads the key named keyName with number keyNumber into a new crypto provider and exports
		/// it through Migrate(csp).
		/// </summary>
		public void Migrate(string keyName, int keyNumber)
		{
			try
			{
				TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();

				csp.LoadKey(keyName, keyNumber);

				this.Migrate(csp);
			}
			catch(CryptographicException ce)
			{
				// Migrate(csp) rethrows only plain Exceptions, so a CryptographicException here
				// comes from creating or loading the provider. It is logged and rethrown
				// unchanged.
				log.SetError("TcgMigrationProvider(Migrate): CryptographicException: " + ce.ToString());
				throw ce;
			}
			catch(Exception e)
			{
				log.SetError("TcgMigrationProvider(Migrate): Caught unexpected exception: " + e.ToString());
				string trouble = "Code: ";
				int indexOfCode = e.Message.LastIndexOf(trouble);
				string dispMessage = indexOfCode >= 0 ? e.Message.Substring(indexOfCode) : e.Message;
				throw new System.Exception(dispMessage);
			}
			catch
			{
				log.SetError("TcgMigrationProvider(Migrate): Caught unknown exception");
				throw;
			}
		}

		public void Migrate(Guid uuid)
		{
			throw new System.NotImplementedException("TcgMigrationProvider::Migrate(Guid): Not implemented");
		}

		/// <summary>
		/// Imports the archived key with this name, trying key numbers 1 and 2. Throws "Key not
		/// found in the package" when neither number is found.
		/// </summary>
		public void Import(string keyName)
		{
			bool found = false;

			try
			{
				if(localArchive == false)
				{
					// Remote: each number is tried in a separate call, and each call shows its own
					// credential prompt. Only the exact not-found message is swallowed, so a key
					// under either number counts as found, and any other error stops the import.
					try
					{
						Import(keyName, 1);
						found = true;
					}
					catch(Exception e)
					{
						if (e.Message != "Key not found in the package") throw;
					}
					try
					{
						Import(keyName, 2);
						found = true;
					}
					catch(Exception e)
					{
						if (e.Message != "Key not found in the package") throw;
					}
				}
				else
				{
					KeyTransferManager.CKeyTransfererClass locKtm = new KeyTransferManager.CKeyTransfererClass();
					locKtm.URI = migrationPath;
					string output;

					locKtm.QueryMP(50, out output);
				
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(output);
					XmlNodeList nodeList = doc.SelectNodes("/MigrationPackageList/package");
				
					// Local: found is set as soon as a friendly name matches, but an import runs
					// only when the description is the name plus 1 or plus 2.
					foreach (XmlNode cInfo in nodeList)
					{
						XmlNode fName = cInfo.SelectSingleNode("friendlyName");
						if (fName.InnerText == keyName)
						{
							found = true;
							XmlNode description = cInfo.SelectSingleNode("description");
							int tryMe = 1;

							if(description.InnerText == keyName + tryMe.ToString())
							{
								// Each call queries the archive again and imports the package
								// whose description matches.
								Import(keyName, tryMe);
							}

							tryMe = 2;

							if(description.InnerText == keyName + tryMe.ToString())
							{
								Import(keyName, tryMe);
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				log.SetError("TcgMigrationProvider(Import): Caught exception" + e.ToString());
				string trouble = "Code: ";
				int indexOfCode = e.Message.LastIndexOf(trouble);
				string dispMessage = indexOfCode >= 0 ? e.Message.Substring(indexOfCode) : e.Message;
				throw new System.Exception(dispMessage);
			}

			// Checked outside the try, so this exact message reaches the caller without the "Code:
			// " trimming.
			if(!found)
			{
				throw new System.Exception("Key not found in the package");
			}
		}

		/// <summary>
		/// Counterpart of Import(string) that imports through ImportMigrationPackageMakeNewUUID.
		/// For each package whose friendly name matches, it tries key numbers 1 and 2 by
		/// description.
		/// </summary>
		public void ImportWithNewGuid(string keyName)
		{
			bool found = false;
				

			try
			{
				if(localArchive == false)
				{
					throw new System.NotImplementedException("KTM remote migration is not functional in this version.");
				}
				else
				{

					KeyTransferManager.CKeyTransfererClass locKtm = new KeyTransferManager.CKeyTransfererClass();
					locKtm.URI = migrationPath;
					string output;

					locKtm.QueryMP(50, out output);
				
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(output);
					XmlNodeList nodeList = doc.SelectNodes("/MigrationPackageList/package");
				
					foreach (XmlNode cInfo in nodeList)
					{
						XmlNode fName = cInfo.SelectSingleNode("friendlyName");
						if (fName.InnerText == keyName)
						{
							found = true;
							XmlNode description = cInfo.SelectSingleNode("description");
							int tryMe = 1;

							if(description.InnerText == keyName + tryMe.ToString())
							{
								ImportWithNewGuid(keyName, tryMe);
							}

							tryMe = 2;

							if(description.InnerText == keyName + tryMe.ToString())
							{
								ImportWithNewGuid(keyName, tryMe);
							}
						}
					}
					

				}
			}
			catch(Exception e)
			{
				log.SetError("TcgMigrationProvider(ImportWithNewGuid): Caught exception" + e.ToString());
				string trouble = "Code: ";
				int indexOfCode = e.Message.LastIndexOf(trouble);
				string dispMessage = indexOfCode >= 0 ? e.Message.Substring(indexOfCode) : e.Message;
				throw new System.Exception(dispMessage);
			}

			if(!found)
			{
				throw new System.Exception("Key not found in the package");
			}
			
			return;
		}
				
		/// <summary>
		/// Imports every local package whose description equals keyName plus keyNumber, with the
		/// manager giving the key a new UUID. Unlike Import(string, int), the loop does not stop at
		/// the first match and no COM error codes are handled, so a manager failure goes straight
		/// to the catch below.
		/// </summary>
		public void ImportWithNewGuid(string keyName, int keyNumber)
		{
			bool found = false;
				

			try
			{

				if(localArchive == false)
				{
					throw new System.NotImplementedException("KTM remote migration is not functional in this version.");
				}
				else
				{
					KeyTransferManager.CKeyTransfererClass locKtm = new KeyTransferManager.CKeyTransfererClass();
					locKtm.URI = migrationPath;
					string output;

					locKtm.QueryMP(50, out output);
				
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(output);
					XmlNodeList nodeList = doc.SelectNodes("/MigrationPackageList/package");
				
					foreach (XmlNode cInfo in nodeList)
					{
						XmlNode description = cInfo.SelectSingleNode("description");


						// The description must match exactly; "Enc" with number 1 matches only
						// "Enc1".
						if(description.InnerText == (keyName + keyNumber.ToString()))
						{
							found = true;
							XmlNode tmpUUID = cInfo.SelectSingleNode("parentUUID");
							// The package's parentUUID identifies the trusted key it was made for.
							// That key's base64 ASN.1 public key is passed to DowloadMP to fetch
							// the package.
							MigrationManager.ITrustedKeyCollection trustedKeys = migrMgr.GetTrustedKeyCollection();
							MigrationManager.CTrustedKey trustKey = trustedKeys.Find(tmpUUID.InnerText);
							XmlNode pkgID = cInfo.SelectSingleNode("pkgID");
							string ASNKey = trustKey.B64ASN1EncodedPublicKey;
							string Blob = String.Empty;
							locKtm.DowloadMP(pkgID.InnerText, null, null, null, ASNKey, null, out Blob);
							MigrationManager.CMigrationPackageClass migPkg = new MigrationManager.CMigrationPackageClass();

							StringReader stringReader = new StringReader(Blob);
							XmlTextReader tReader = new XmlTextReader(stringReader);
							// The downloaded XML is parsed with MigrationPackageReader and copied
							// field by field into a MigrationManager package object.
							MigrationPackageReader migPackReader = new MigrationPackageReader(tReader, false);
							migPackReader.Read();

							migPkg.Blob = migPackReader.MigrationBlobB64;
							// The EncryptedXorKey bytes are decoded as UTF-16 text to fill the
							// Random field.
							migPkg.Random = Encoding.Unicode.GetString(migPackReader.EncryptedXorKey);
							migPkg.FriendlyName = migPackReader.MigratingKey.FriendlyName;
							migPkg.ApplicationData = migPackReader.ApplicationDataB64;
							migPkg.KeyAttributes = migPackReader.KeyAttributesB64;

							ArrayList certList = migPackReader.GetCertificates();
							// Only the first certificate is attached. If reading it fails, the
							// package is imported without one.
							if (certList.Count > 0)
							{
								try
								{
									X509Certificate cert = (X509Certificate) certList[0];
									migPkg.Certificate = Convert.ToBase64String(cert.GetRawCertData());
								}
								catch
								{
								}
							}

							migPkg.UUID = migPackReader.MigratingKey.UUID.ToString();
							// Storage type strings other than exactly "System" or "User" map to
							// the unknown type.
							if (migPackReader.StorageType == "System")
							{
								migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_SYSTEM;
							}
							else if (migPackReader.StorageType == "User")
							{
								migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_USER;
							}
							else 
							{
								migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_UNKNOWN;
							}


							

							
							migrMgr.ImportMigrationPackageMakeNewUUID(trustKey, migPkg);
						}
					}
				

				}
			}
			catch(Exception e)
			{
				log.SetError("TcgMigrationProvider(ImportWithNewGuid): Caught exception" + e.ToString());
				string trouble = "Code: ";
				int indexOfCode = e.Message.LastIndexOf(trouble);
				string dispMessage = indexOfCode >= 0 ? e.Message.Substring(indexOfCode) : e.Message;
				throw new System.Exception(dispMessage);
			}

			if(!found)
			{
				throw new System.Exception("Key not found in the package");
			}
			
			return;
		}



		public void Import(Guid uuid)
		{
			throw new System.NotImplementedException("TcgMigrationProvider::Import(Guid): Not implemented");
		}

		/// <summary>
		/// Imports the archived package whose description is keyName followed by keyNumber, so
		/// ("Enc", 1) looks for "Enc1". The first match is imported and the search stops there.
		/// Both branches rebuild and import the package in the same way; they differ in how the
		/// list is fetched and the package downloaded.
		/// </summary>
		public void Import(string keyName, int keyNumber)
		{
			bool found = false;

			try
			{
				if(localArchive == false)
				{
					string cName = "";
					string cPass = "";
					string cDom = "";
					string appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
					// grab saved user/domain

					try
					{
						// Same credential prefill as Migrate: missing or unreadable files leave
						// the fields empty.
						string userFile = appDataPath + "\\Fabrikam Labs\\TcgClientServices";
						System.IO.Directory.CreateDirectory(userFile);
						userFile = userFile + "\\username.txt";
						if (System.IO.File.Exists(userFile))
						{
							using (FileStream fs = File.OpenRead(userFile))
							{
								byte[] b = new byte[1024];
								UTF8Encoding temp = new UTF8Encoding(true);
								if (fs.Read(b, 0, b.Length) > 0)
								{
									cName = temp.GetString(b);
								}
							}
						}
					}
					catch { }
					try
					{
						string domFile = appDataPath + "\\Fabrikam Labs\\TcgClientServices";
						System.IO.Directory.CreateDirectory(domFile);
						domFile = domFile + "\\domain.txt";
						if (System.IO.File.Exists(domFile))
						{
							using (FileStream fs = File.OpenRead(domFile))
							{
								byte[] b = new byte[1024];
								UTF8Encoding temp = new UTF8Encoding(true);
								if (fs.Read(b, 0, b.Length) > 0)
								{
									cDom = temp.GetString(b);
								}
							}
						}
					}
					catch { }

					// show dialog
					CredDlg dlg = new CredDlg(cName, cDom);
					if (dlg.ShowDialog() == DialogResult.OK)
					{
						cName = dlg.username;
						cPass = dlg.password;
						cDom = dlg.domain;
					}
					else
					{
						throw new Exception("User cancelled");
					}

					try
					{
						NetworkCredential netCred = new NetworkCredential(cName, cPass, cDom);
						ktm_2.ETSKTMService ktmInst = new ktm_2.ETSKTMService();
						ktmInst.PreAuthenticate = true;
						ktmInst.Url = migrationPath;
						ktmInst.Credentials = netCred;					
						ktm_2.MpListItem[] remoteList;

						// Scans the remote package list for a description equal to name plus key
						// number.
						ktmInst.Query(100, out remoteList);
						if (remoteList != null)
						{
							string tmpKeyName = keyName + keyNumber.ToString();
							foreach (ktm_2.MpListItem item in remoteList)
							{
								try
								{
									
									string tmpDesc = item.description;
									string tmpParentUUID = item.parentUUID;
									string tmpPckUUID = item.pkgID;
									if (tmpDesc == tmpKeyName )
									{
										
									    found = true;
									    MigrationManager.ITrustedKeyCollection trustedKeys = migrMgr.GetTrustedKeyCollection();
									    // The package is downloaded for the trusted key named by
									    // its parentUUID. The web service takes that key's public
									    // key as raw bytes, so the base64 text is decoded first.
									    MigrationManager.CTrustedKey trustKey = trustedKeys.Find(tmpParentUUID);
										string ASNKey = trustKey.B64ASN1EncodedPublicKey;
										string Blob = String.Empty;
										ktmInst.Download(tmpPckUUID, null, null, null, Convert.FromBase64String(ASNKey), null, out Blob);

										MigrationManager.CMigrationPackageClass migPkg = new MigrationManager.CMigrationPackageClass();

										StringReader stringReader = new StringReader(Blob);
										XmlTextReader tReader = new XmlTextReader(stringReader);
										MigrationPackageReader migPackReader = new MigrationPackageReader(tReader, false);
										migPackReader.Read();

										migPkg.Blob = migPackReader.MigrationBlobB64;
										migPkg.Random = Encoding.Unicode.GetString(migPackReader.EncryptedXorKey);
										migPkg.FriendlyName = migPackReader.MigratingKey.FriendlyName;
										migPkg.ApplicationData = migPackReader.ApplicationDataB64;
										migPkg.KeyAttributes = migPackReader.KeyAttributesB64;

										ArrayList certList = migPackReader.GetCertificates();
										if (certList.Count > 0)
										{
											try
											{
												X509Certificate cert = (X509Certificate) certList[0];
												migPkg.Certificate = Convert.ToBase64String(cert.GetRawCertData());
											}
											catch
											{
											}
										}

										migPkg.UUID = migPackReader.MigratingKey.UUID.ToString();
										if (migPackReader.StorageType == "System")
										{
											migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_SYSTEM;
										}
										else if (migPackReader.StorageType == "User")
										{
											migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_USER;
										}
										else 
										{
											migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_UNKNOWN;
										}

										// Import with one recovery path. On a UUID clash, the
										// existing trusted key with the package's UUID is removed
										// and the import is retried once. The other two known
										// codes and any unknown code end with a fixed message.
										try
										{
											migrMgr.ImportMigrationPackage(trustKey, migPkg);
										}
										catch(System.Runtime.InteropServices.COMException ce)
										{
											if(ce.ErrorCode == MI_CANT_SET_TICKET_TWICE)
											{
												throw new System.Exception("TcgMigrationProvider has not been initialized since TPM ownership was established.  Please login as a machine administrator and establish a new TcgMigrationProvider service");
											}
											else if(ce.ErrorCode  == MIG_CAN_RESTORE_ONLY_KEYS_NOT_BELONGING_TO_PLATFORM)
											{
												throw new System.Exception("Importing is skipped because the key exists on TPM.  On this platform, you can only restore keys that are not on your platform (You may want to remove the key and try again).");
											}
											else if(ce.ErrorCode  == MI_KEY_HAS_SAME_UUID_AS_OTHER_KEY)
											{
												// If no trusted key has that UUID, nothing is
												// removed and the retry still runs.
												MigrationManager.CTrustedKey t = trustedKeys.Find(migPkg.UUID);
												if(t != null)
												{
													try
													{
														trustedKeys.Remove(t);
													}
													catch
													{
														throw new System.Exception("Failed to remove Key<" + migPkg.UUID + ">");
													}
												}
											}
											else
											{
												throw new System.Exception("Generic error!");
											}

											try
											{
												migrMgr.ImportMigrationPackage(trustKey, migPkg);
											}
											catch
											{
												throw new System.Exception("IFX/NTRU Clean import fails");
											}
										}

										

										// Stops after the first matching package.
										break;
									}
								}
								catch
								{
									throw;
								}
							}
						}

						// User name and domain are saved only after the query and import succeed,
						// because the catch below rethrows before this point.
						try
						{
							string appDataPath2 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
							string userFile = appDataPath2 + "\\Fabrikam Labs\\TcgClientServices\\username.txt";
							string domFile = appDataPath2 + "\\Fabrikam Labs\\TcgClientServices\\domain.txt";

							using (FileStream fs = File.Create(userFile))
							{
								byte[] b = new UTF8Encoding(true).GetBytes(cName);
								fs.Write(b, 0, b.Length);
							}

							using (FileStream fs1 = File.Create(domFile))
							{
								byte[] b = new UTF8Encoding(true).GetBytes(cDom);
								fs1.Write(b, 0, b.Length);
							}
						}
						catch { }


					}
					catch
					{
						throw;
					}
				}
				else
				{

					// Local branch: the same rebuild and import steps, but KeyTransferManager
					// supplies the list and download and takes the ASN.1 key as a base64 string.
					KeyTransferManager.CKeyTransfererClass locKtm = new KeyTransferManager.CKeyTransfererClass();
					locKtm.URI = migrationPath;
					string output;

					locKtm.QueryMP(50, out output);
				
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(output);
					XmlNodeList nodeList = doc.SelectNodes("/MigrationPackageList/package");
				
					foreach (XmlNode cInfo in nodeList)
					{
						XmlNode description = cInfo.SelectSingleNode("description");


						if(description.InnerText == (keyName + keyNumber.ToString()))
						{
							found = true;
							XmlNode tmpUUID = cInfo.SelectSingleNode("parentUUID");
							MigrationManager.ITrustedKeyCollection trustedKeys = migrMgr.GetTrustedKeyCollection();
							MigrationManager.CTrustedKey trustKey = trustedKeys.Find(tmpUUID.InnerText);
							XmlNode pkgID = cInfo.SelectSingleNode("pkgID");
							string ASNKey = trustKey.B64ASN1EncodedPublicKey;
							string Blob = String.Empty;
							locKtm.DowloadMP(pkgID.InnerText, null, null, null, ASNKey, null, out Blob);

							MigrationManager.CMigrationPackageClass migPkg = new MigrationManager.CMigrationPackageClass();

							StringReader stringReader = new StringReader(Blob);
							XmlTextReader tReader = new XmlTextReader(stringReader);
							MigrationPackageReader migPackReader = new MigrationPackageReader(tReader, false);
							migPackReader.Read();

							migPkg.Blob = migPackReader.MigrationBlobB64;
							migPkg.Random = Encoding.Unicode.GetString(migPackReader.EncryptedXorKey);
							migPkg.FriendlyName = migPackReader.MigratingKey.FriendlyName;
							migPkg.ApplicationData = migPackReader.ApplicationDataB64;
							migPkg.KeyAttributes = migPackReader.KeyAttributesB64;

							ArrayList certList = migPackReader.GetCertificates();
							if (certList.Count > 0)
							{
								try
								{
									X509Certificate cert = (X509Certificate) certList[0];
									migPkg.Certificate = Convert.ToBase64String(cert.GetRawCertData());
								}
								catch
								{
								}
							}

							migPkg.UUID = migPackReader.MigratingKey.UUID.ToString();
							if (migPackReader.StorageType == "System")
							{
								migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_SYSTEM;
							}
							else if (migPackReader.StorageType == "User")
							{
								migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_USER;
							}
							else 
							{
								migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_UNKNOWN;
							}

							try
							{
								migrMgr.ImportMigrationPackage(trustKey, migPkg);
							}
							catch(System.Runtime.InteropServices.COMException ce)
							{
								if(ce.ErrorCode == MI_CANT_SET_TICKET_TWICE)
								{
									throw new System.Exception("TcgMigrationProvider has not been initialized since TPM ownership was established.  Please login as a machine administrator and establish a new TcgMigrationProvider service");
								}
								else if(ce.ErrorCode  == MIG_CAN_RESTORE_ONLY_KEYS_NOT_BELONGING_TO_PLATFORM)
								{
									throw new System.Exception("Importing is skipped because the key exists on TPM.  On this platform, you can only restore keys that are not on your platform (You may want to remove the key and try again).");
								}
								else if(ce.ErrorCode  == MI_KEY_HAS_SAME_UUID_AS_OTHER_KEY)
								{
									MigrationManager.CTrustedKey t = trustedKeys.Find(migPkg.UUID);
									if(t != null)
									{
										try
										{
											trustedKeys.Remove(t);
										}
										catch
										{
											throw new System.Exception("Failed to remove Key<" + migPkg.UUID + ">");
										}
									}
								}
								else
								{
									throw new System.Exception("Generic error!");
								}

								try
								{
									migrMgr.ImportMigrationPackage(trustKey, migPkg);
								}
								catch
								{
									throw new System.Exception("IFX/NTRU Clean import fails");
								}
							}

							// Stops after the first matching package.
							break;
						}
					}
				}
			}
			catch(Exception e)
			{
				// Same handling as Migrate: log the full exception, then rethrow with the message
				// cut to its last "Code: ".
				log.SetError("TcgMigrationProvider(Import): Caught exception" + e.ToString());
				string trouble = "Code: ";
				int indexOfCode = e.Message.LastIndexOf(trouble);
				string dispMessage = indexOfCode >= 0 ? e.Message.Substring(indexOfCode) : e.Message;
				throw new System.Exception(dispMessage);
			}

			// Thrown outside the try so the message stays exact; Import(string) depends on this
			// text to tell a missing number from a real failure.
			if(!found)
			{
				throw new System.Exception("Key not found in the package");
			}
			
			return;
		}

		public void ImportFromXml(string xml)
		{
			throw new System.NotImplementedException("TcgMigrationProvider(ImportFromXml): not implemented.");
		}        

		public void QueryAvailableMigrationPackages(out System.Guid[] UUIDs, int count)
		{
			UUIDs  = null;
			throw new System.NotImplementedException("TcgMigrationProvider(QueryAvailableMigrationPackages): not implemented");
		}        

		public void QueryAvailableMigrationPackages(out System.String[] keyNames, int count)
		{
			keyNames = null;
			throw new System.NotImplementedException("TcgMigrationProvider(QueryAvailableMigrationPackages): not implemented");
		}

		/// <summary>
		/// Setting the URL requires the policy entry "Override Configuration" to parse as true. A
		/// missing or empty entry leaves migrationPath unchanged with no error. False logs the
		/// caller's Windows account name and throws SecurityException, and a value
		/// Convert.ToBoolean cannot parse throws FormatException.
		/// </summary>
		public string MigrationAuthorityUrl
		{
			get
			{
				return migrationPath;
			}
			set
			{
				if(TcgPolicyStore.PolicyTable["Override Configuration"] != null && TcgPolicyStore.PolicyTable["Override Configuration"] != String.Empty)
				{
					bool overRide = Convert.ToBoolean(TcgPolicyStore.PolicyTable["Override Configuration"]);
					if(overRide == true)
					{
						migrationPath = value;
					
						// Same http test as the constructor, except Trim also removes trailing
						// whitespace.
						if(migrationPath.ToLower().Trim().StartsWith("http"))
						{
							localArchive = false;
						}
						else
						{
							localArchive = true;
						}
					}
					else
					{
						WindowsPrincipal wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());

						log.SetError("User: " + wp.Identity.Name + " has attempted to override the Migration Authority URL.");
						throw new SecurityException("Caller does not have permission to override existing configuration.");
					}
				}

			}
		}

		public byte[] MigrationAuthorityCertificate
		{
			set
			{	
				throw new System.NotImplementedException("KTM remote migration is not functional in this version.");
			}
		}

		public string MigrationAuthorityCN
		{
			set
			{
				migrationAuthorityCN = value;
			}

			get
			{
				return migrationAuthorityCN;
			}
		}
		/// <summary>
		/// Returns the common name from the certificate's name string. It splits on commas into at
		/// most 25 parts and takes the first part that starts with "CN=" after trimming, so "C=US,
		/// CN=Archive" gives "Archive". Returns null when no part starts with "CN="; a comma inside
		/// a value splits that value into separate parts.
		/// </summary>
		private string GetCommonName(X509Certificate cert)
		{
			string certName = cert.GetName();
			string[] RDNs = certName.Split(",".ToCharArray(),25);
			foreach (string RDN in RDNs)
			{
				if (RDN.Trim().StartsWith("CN="))
				{
					return RDN.Replace("CN=","").TrimStart(null);
				}
			}

			return null;
		}
	}
}
