/*
 * Manages one RSA key in a named container of the CSP given in the constructor, reached through an
 * internal provider, a .NET RSACryptoServiceProvider and a COM key manager. GenerateKey or LoadKey
 * must run first: each fills tcgKeyParams from the provider and opens rsaCsp over that container.
 * Bind, UnBind, SignHash and VerifyHash use rsaCsp. Seal, UnSeal and Quote instead find the key in
 * the trusted key collection by the UUID in tcgKeyParams, and Seal and Quote use the PCR list set
 * through PCRs. Most methods log failures to the event log and rethrow them.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using CryptoManagerLib;
using MigrationManager;

namespace Wave.TCG.ClientServices
{
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("A7211B34-4225-4b6b-A1F3-2E175E365E73")]
	public class TcgCryptoServiceProvider : ITcgCryptoServiceProvider
	{
		#region Constructors

		public TcgCryptoServiceProvider()
		{
			log = new TcgEventLog();
			icsp = new InternalCryptoServiceProvider();			
			tcgKeyParams = new TcgKeyParameters();
			cspParams = new CspParameters(1, "Wave TCG Enabled CSP");
		}

		#endregion
		
		#region Methods

		/// <summary>
		/// Builds CryptoAPI flags and TCG key parameters from the usage, creates a new container
		/// named keyName, generates the pair in it and reads back the resulting parameters, then
		/// reopens the key through rsaCsp. A failure deletes the container only if this call
		/// created it, then rethrows.
		/// </summary>
		public void GenerateKey(string keyName, int keySize, int keyUsage, int storageType, bool migratory, bool passwordProtect)
		{
			bool created = false;
			try
			{
				#region Validate and Set Usage Parameters
			
				int createFlags = 0;
				int keyNumber	= 0;
				// Shifts by KEY_FLAGS_MIGRATORY, which is 16, so the size lands in the upper 16
				// bits: 2048 << 16 gives 0x08000000, and the export and user-protect bits fill the
				// low bits.
				createFlags   |= (keySize << KEY_FLAGS_MIGRATORY);
				createFlags   |= (migratory)			? CRYPT_EXPORTABLE : 0;
				createFlags   |= (passwordProtect)		? CRYPT_USER_PROTECTED : 0;				
				switch(keyUsage)
				{
					// A quote key is stored as a signing key with the KEY_SS_RSA_PKCS1V15_SHA
					// scheme instead of the DER scheme, and keyUsage is rewritten so the stored
					// usage reads KEY_USAGE_SIGNING.
					case KEY_USAGE_QUOTE: 
						keyNumber						= KEY_SIGNATURE;
						tcgKeyParams.ProvParams.keyParams.encScheme		= KEY_ES_NONE;
						tcgKeyParams.ProvParams.keyParams.sigScheme		= KEY_SS_RSA_PKCS1V15_SHA;
						keyUsage						= KEY_USAGE_SIGNING;
						break;
					case KEY_USAGE_SIGNING: 
						keyNumber						= KEY_SIGNATURE;
						tcgKeyParams.ProvParams.keyParams.encScheme		= KEY_ES_NONE;
						tcgKeyParams.ProvParams.keyParams.sigScheme		= KEY_SS_RSA_PKCS1V15_DER;
						break;						
					case KEY_USAGE_BIND:
						keyNumber						= KEY_EXCHANGE;
						tcgKeyParams.ProvParams.keyParams.encScheme		= KEY_ES_RSA_PKCSV15;
						tcgKeyParams.ProvParams.keyParams.sigScheme		= KEY_SS_NONE;
						break;					
					// Storage and seal keys share the OAEP scheme and accept only 2048 bits; any
					// other size throws before a container exists, so nothing is deleted.
					case KEY_USAGE_STORAGE:						
					case KEY_USAGE_SEAL:
						keyNumber						= KEY_EXCHANGE;
						tcgKeyParams.ProvParams.keyParams.encScheme		= KEY_ES_RSA_OAEP;
						tcgKeyParams.ProvParams.keyParams.sigScheme		= KEY_SS_NONE;
						if(keySize != 2048)
						{
							//storage keys must be 2048 bits
							throw new CryptographicException("Can only 2048 bit storage keys.");
						}
						break;
					case KEY_USAGE_LEGACY: 
						keyNumber						= KEY_EXCHANGE;
						tcgKeyParams.ProvParams.keyParams.encScheme		= KEY_ES_RSA_PKCSV15;
						tcgKeyParams.ProvParams.keyParams.sigScheme		= KEY_SS_RSA_PKCS1V15_DER;
						break;
					// KEY_USAGE_IDENTITY, KEY_USAGE_AUTHCHANGE and any unknown value end up here.
					default: 
						throw new CryptographicException("Can only generate signing, binding, storage, or legacy keys");
				}

				tcgKeyParams.ProvParams.keyParams.keyUsage	= keyUsage;
				tcgKeyParams.ProvParams.keyParams.storageType=	storageType;	

				#endregion

				// CRYPT_NEWKEYSET fails if the container already exists; created then stays false,
				// so the catch blocks leave that existing container alone.
				icsp.AcquireContext(keyName, CRYPT_NEWKEYSET);
				created = true;
				icsp.SetProvParam(tcgKeyParams, keyNumber);
				icsp.GenKey(keyNumber, createFlags);

				// Reads back the provider's view of the key, including the UUID and length that
				// the properties and the Seal, UnSeal and Quote lookups use.
				tcgKeyParams		= icsp.GetProvParam(keyNumber);
				icsp.DestroyKey();
				icsp.ReleaseContext();

				// Reopens the new key through the .NET provider so Bind, UnBind, SignHash and
				// VerifyHash work on it.
				cspParams.KeyContainerName	= keyName;
				cspParams.KeyNumber			= keyNumber;
				rsaCsp						= new RSACryptoServiceProvider(cspParams);

				log.SetInformation("Generated Key Pair: " + keyName + "\nkeySize= " + keySize.ToString());
			}
			catch(CryptographicException e)
			{
				// LastError is written to the log in hexadecimal.
				log.SetError("TcgCryptoServiceProvider(GenerateKey): CryptographicException code(" + 
					icsp.LastError.ToString("X2") + 
					"): " + e.ToString());
				try
				{
					//delete the key container this call created
					if(created)
						icsp.AcquireContext(keyName, CRYPT_DELETEKEYSET);
				}
				catch{}
				throw e;
			}
			catch(Exception e)
			{
				log.SetError("TcgCryptoServiceProvider(GenerateKey): Caught unexpected exception: " + e.ToString());
				try
				{
					if (created)
						icsp.AcquireContext(keyName, CRYPT_DELETEKEYSET);
				}
				catch{}
				throw e;
			}
			finally
			{
				// Runs on every path: after the success path's own release and after any delete
				// attempt.
				icsp.ReleaseContext();
			}
		}

		/// <summary>
		/// Opens an existing container, first in the user key set and then in the machine key set;
		/// if both fail, the second error is logged and rethrown.
		/// </summary>
		public void LoadKey(string keyName, int keyNumber)
		{// By keyName
			try
			{
				//First try user store
				try
				{
					icsp.AcquireContext(keyName, 0);
				}
				catch
				{
					//The key is not in the user store, try machine storage
					icsp.AcquireContext(keyName, CRYPT_MACHINE_KEYSET);
				}
				// Refreshes tcgKeyParams so the properties and the UUID lookups describe the
				// loaded key.
				tcgKeyParams	= icsp.GetProvParam(keyNumber);
				icsp.ReleaseContext();

				cspParams.KeyContainerName		= keyName;
				cspParams.KeyNumber				= keyNumber;
				rsaCsp							= new RSACryptoServiceProvider(cspParams);
				log.SetInformation("TcgCryptoServiceProvider(LoadKey): <" + keyName + "> successfully loaded.");
			}
			catch(CryptographicException e)
			{
				log.SetError("TcgCryptoServiceProvider(LoadKey): CryptographicException: " + e.ToString());
				throw e;
			}
			catch(Exception e)
			{
				log.SetError("TcgCryptoServiceProvider(LoadKey): Caught unexpected exception: " + e.ToString());
				throw e;
			}
			finally
			{
				icsp.ReleaseContext();
			}
		}

		/// <summary>
		/// Resolves the UUID to a friendly name through the trusted key collection and loads the
		/// container with that name.
		/// </summary>
		public void LoadKey(Guid  uuid, int keyNumber)
		{// By UUID
			CManager			manager				= new CManagerClass();
			ITrustedKeyCollection	keyCollection	= manager.GetTrustedKeyCollection();
			CTrustedKey				theKey			= keyCollection.Find(uuid.ToString());

			LoadKey(theKey.FriendlyName, keyNumber);
		}

		/// <summary>
		/// Encrypts with PKCS#1 v1.5 padding, since the false argument turns OAEP off; a null
		/// rsaCsp means neither GenerateKey nor LoadKey has succeeded.
		/// </summary>
		public byte[] Bind(byte[] data)
		{
			try
			{
				if(this.rsaCsp == null)
				{
					throw new CryptographicException("No key has been loaded");
				}

				return rsaCsp.Encrypt(data, false);
			}
			catch(CryptographicException e)
			{
				log.SetError("TcgCryptoServiceProvider(Bind): CryptographicException: " + e.ToString());
				throw e;
			}
			catch(Exception e)
			{
				log.SetError("TcgCryptoServiceProvider(Bind): Unknown Exception: " + e.ToString());
				throw e;
			}
		}

		public byte[] UnBind(byte[] data)
		{
			try
			{
				if(this.rsaCsp == null)
				{
					throw new CryptographicException("No key has been loaded");
				}

				// Decrypts with the same PKCS#1 v1.5 padding that Bind uses.
				return rsaCsp.Decrypt(data, false);
			}
			catch(CryptographicException e)
			{
				log.SetError("TcgCryptoServiceProvider(UnBind): CryptographicException: " + e.ToString());
				throw e;
			}
			catch(Exception e)
			{
				log.SetError("TcgCryptoServiceProvider(UnBind): Unknown Exception: " + e.ToString());
				throw e;
			}
		}

		/// <summary>
		/// MapNameToOID turns a name such as "SHA1" into the OID the provider needs. With no key
		/// loaded, the null rsaCsp fails here and is logged as an unknown exception.
		/// </summary>
		public byte[] SignHash(byte[] hash, string hashAlgorithmName)
		{
			try
			{	
				return rsaCsp.SignHash(hash, CryptoConfig.MapNameToOID(hashAlgorithmName));
			}
			catch(CryptographicException e)
			{
				log.SetError("TcgCryptoServiceProvider(SignHash): CryptographicException: " + e.ToString());
				throw e;
			}
			catch(Exception e)
			{
				log.SetError("TcgCryptoServiceProvider(SignHash): Unknown Exception: " + e.ToString());
				throw e;
			}
		}

		public bool VerifyHash(byte[] hash, string hashAlgorithmName, byte[] signature)
		{
			try
			{	
				// A signature that does not match returns false rather than throwing.
				return rsaCsp.VerifyHash(hash, CryptoConfig.MapNameToOID(hashAlgorithmName), signature);
			}
			catch(CryptographicException e)
			{
				log.SetError("TcgCryptoServiceProvider(VerifyHash): CryptographicException: " + e.ToString());
				throw e;
			}
			catch(Exception e)
			{
				log.SetError("TcgCryptoServiceProvider(VerifyHash): Unknown Exception: " + e.ToString());
				throw e;
			}
		}

		/// <summary>
		/// Seals to the current values of the PCRs listed in pcrs, using sealingSecret. The key is
		/// found by the UUID that GenerateKey or LoadKey read back. Failures here are neither
		/// logged nor wrapped.
		/// </summary>
		public byte[] Seal(byte[] plainText)
		{
			CManager			manager				= new CManagerClass();
			ITrustedKeyCollection	keyCollection	= manager.GetTrustedKeyCollection();
			CTrustedKey				key				= keyCollection.Find(this.UUID.ToString());
			CryptoMgrClass			crypt			= new CryptoMgrClass();
			// The COM call takes the key by reference as an object, so a local object copy is
			// passed.
			object					keyObject		= key;
			byte[]					cryptText		= (byte[])crypt.SealWithKeyUsingCurrentPcrs(ref keyObject, 
				plainText, pcrs, this.sealingSecret);
		
			return cryptText;
		}

		public byte[] UnSeal(byte[] cryptText)
		{
			CManager			manager				= new CManagerClass();
			ITrustedKeyCollection	keyCollection	= manager.GetTrustedKeyCollection();
			CTrustedKey				key				= keyCollection.Find(this.UUID.ToString());
			CryptoMgrClass			crypt			= new CryptoMgrClass();
			object					keyObject		= key;
			// Unsealing passes no PCR list, only the key, sealingSecret and the sealed bytes.
			byte[]					plainText		= (byte[])crypt.UnsealWithKey(ref keyObject, 
				this.sealingSecret, cryptText);

			return plainText;
		}
		
		public byte[] GenerateRandom(uint len)
		{
			try
			{	
				// The random generator gets parameters of its own, with no key container, so the
				// loaded key stays as it is.
				rngCsp						= new RNGCryptoServiceProvider(new CspParameters(1, "Wave TCG Enabled CSP"));
				// A len of 0 gives an empty array.
				byte[] result				= new byte[len];
				
				//generate random bytes
				rngCsp.GetBytes(result);

				return result;
			}
			catch(CryptographicException e)
			{
				log.SetError("TcgCryptoServiceProvider(GenerateRandom): CryptographicException: " + e.ToString());
				throw e;
			}
			catch(Exception e)
			{
				log.SetError("TcgCryptoServiceProvider(GenerateRandom): Caught unexpected exception: " + e.ToString());
				throw e;
			}
		}

		/// <summary>
		/// Quotes the PCRs in pcrs over xData with the looked-up key. The first output array is
		/// returned through tbqData and the second as the result.
		/// </summary>
		public byte[] Quote(byte[] xData, out byte[] tbqData)
		{
			CManager			manager				= new CManagerClass();
			ITrustedKeyCollection	keyCollection	= manager.GetTrustedKeyCollection();
			CTrustedKey				key				= keyCollection.Find(this.UUID.ToString());
			CryptoMgrClass			crypt			= new CryptoMgrClass();
			object					keyObject		= key;
			Array					tbqArray;
			Array					quoteArray;
			crypt.QuoteWithKeyEx(ref keyObject, xData, pcrs, out tbqArray, out quoteArray);

			// The COM outputs arrive as Array and are cast to byte[]; any other element type
			// throws InvalidCastException.
			tbqData									= (byte[])tbqArray;
			byte[]					quote			= (byte[])quoteArray;

			return quote;
		}

		#endregion
		
		#region Properties

		/// <summary>
		/// Name and KeyNumber come from cspParams, which GenerateKey and LoadKey set; the other
		/// properties read tcgKeyParams as last read back from the provider.
		/// </summary>
		public string Name
		{
			get	{return cspParams.KeyContainerName;}
		}
		
		public Guid UUID
		{
			get	{return tcgKeyParams.UUID;}
		}
		
		public int Length
		{
			get	{return tcgKeyParams.ProvParams.keyParams.keyLength;}
		}
		
		public int StorageType
		{
			get	{return tcgKeyParams.ProvParams.keyParams.storageType;}
		}
		
		public int KeyNumber
		{
			get	{return cspParams.KeyNumber;}
		}
		
		public int Usage
		{
			get	{return tcgKeyParams.ProvParams.keyParams.keyUsage;}
		}
		
		public bool Migratory
		{
			// Tests the 0x10 bit, the value of KEY_FLAGS_MIGRATORY, in the flags the provider
			// reported.
			get	{return ((this.tcgKeyParams.ProvParams.keyParams.keyFlags & KEY_FLAGS_MIGRATORY) != 0);}
		}

		public uint[] PCRs
		{
			// Returns a copy so callers cannot change the list that Seal and Quote use; throws
			// NullReferenceException until the setter has run.
			get
			{
				return (uint[])pcrs.Clone();
			}
			set
			{
				// Stores the caller's array itself, so later changes to it reach Seal and Quote.
				pcrs = value;
			}
		}

		#endregion
				
		#region Constants

		//==========CspProviderFlags==========		
		public const int KEY_USAGE_SIGNING		= 0x20;
		public const int KEY_USAGE_STORAGE		= 0x40;
		private	const int KEY_USAGE_IDENTITY	= 0x80;
		private	const int KEY_USAGE_AUTHCHANGE	= 0x100;
		private	const int KEY_USAGE_BIND		= 0x200;
		public const int KEY_USAGE_LEGACY		= 0x400;
		public const int KEY_USAGE_QUOTE		= 0x800;
		public const int KEY_USAGE_SEAL			= 0x1000;
		
		/// <summary>
		/// Serves both as the shift count for keySize in GenerateKey and as the flag bit tested by
		/// Migratory.
		/// </summary>
		public const int KEY_FLAGS_MIGRATORY	= 16;
		public const int KEY_STORE_USER			= 1;
		public const int KEY_STORE_SYSTEM		= 2;
		public const int KEY_EXCHANGE			= 0x1;
		public const int KEY_SIGNATURE			= 0x2;

		private const int KEY_FLAGS_VOLATILE	= 0x80000;
		private const int KEY_FLAGS_PROTECTED	= 0x4;
		private const int KEY_FLAGS_NOTPROTECTED= 0x2;
		private const int KEY_ES_NONE			= 0x1;
		private const int KEY_ES_RSA_PKCSV15	= 0x2;
		private const int KEY_ES_RSA_OAEP		= 0x3;
		private const int KEY_SS_NONE			= 0x1;
		private const int KEY_SS_RSA_PKCS1V15_SHA = 0x2;
		private const int KEY_SS_RSA_PKCS1V15_DER = 0x3;
		private	const int KEY_AUTH_MODE_NONE	= 0x800;
		private	const int KEY_AUTH_MODE_SHA1	= 0x1000;
		private	const int KEY_AUTH_MODE_PLAIN	= 0x1800;
		private	const int KEY_AUTH_MODE_POPUP	= 0x2000;
		private	const int KEY_AUTH_MODE_CALLBACK= 0x2800;
		private	const int KEY_AUTH_MODE_AUTO	= 0x10000;

		private const int CRYPT_EXPORTABLE		= 0x1;
		private const int CRYPT_USER_PROTECTED	= 0x2;
		private const int CRYPT_NEWKEYSET		= 0x8;
		private const int CRYPT_DELETEKEYSET	= 0x10;
		private const int CRYPT_MACHINE_KEYSET	= 0x20;
		/// <summary>
		/// This is the error code for a key container that already exists.
		/// </summary>
		private const int NTE_EXIST				= unchecked((int)0x8009000F);

		#endregion

		#region Private Members

		/// <summary>
		/// icsp handles container creation, deletion and parameter exchange.
		/// </summary>
		private InternalCryptoServiceProvider	icsp		= null;
		/// <summary>
		/// Replaced on each GenerateRandom call.
		/// </summary>
		private RNGCryptoServiceProvider		rngCsp		= null;
		/// <summary>
		/// Stays null until GenerateKey or LoadKey succeeds.
		/// </summary>
		private RSACryptoServiceProvider		rsaCsp		= null;
		/// <summary>
		/// Shared by every load; KeyContainerName and KeyNumber are overwritten each time.
		/// </summary>
		private CspParameters					cspParams	= null;
		private TcgKeyParameters				tcgKeyParams= null;
		private TcgEventLog						log			= null;

		#endregion

		#region Protected Members

		/// <summary>
		/// pcrs feeds Seal and Quote; sealingSecret feeds Seal and UnSeal.
		/// </summary>
		protected uint[]	pcrs;
		protected byte[]	sealingSecret;

		#endregion
	}
}
