/*
 * Declares the public contracts of the client services as interfaces, each carrying a fixed Guid
 * attribute so its interface identity stays constant when exposed through interop. It also
 * declares internal structs whose field order and MarshalAs attributes define a sequential layout
 * for passing key parameters to native code. The interfaces group administration, configuration,
 * credential, crypto and migration operations. The structs nest by value: RSA_KEY_PARAMS holds a
 * KEY_PARAMS, which in turn holds three KEY_AUTH_POLICY values.
 */
namespace Wave.TCG.ClientServices {
	using System;
	[System.Runtime.InteropServices.Guid("F5D101B1-7A2C-4285-8624-DA6284784AB0")]
	public interface ITcgAdministration {
		string TpmManufacturer {get; }

		string TpmVersion {get; }

		bool TpmEnabled {get; }

		bool TpmOwned {get; }

		bool TpmActivated {get; }

		void TakeOwnership(string ownerPassword);

		void ChangeOwnership(string old_pwd, string new_pwd);

		byte[] BackupTpm();
		bool RestoreTpm(byte[] data);
	}

	/// <summary>
	/// Extends ITcgAdministration with parameterless overloads of TakeOwnership and
	/// ChangeOwnership, so an implementer must supply both the password-taking and the
	/// parameterless forms.
	/// </summary>
	[System.Runtime.InteropServices.Guid("D2BAFAB6-F723-492d-864C-C909C6A74E9C")]
	public interface ITcgAdministration2 : ITcgAdministration {
		void TakeOwnership();
		void ChangeOwnership();
	}

	[System.Runtime.InteropServices.Guid("21F7943C-511D-4b75-8029-48ABA212F581")]
	public interface ITcgConfiguration {
		string KtmUrl {set; get; }
		string AcmUrl {set; get; }
		string KtmClientCertificateHash {get; set;}
	}

	[System.Runtime.InteropServices.Guid("B567B9C5-61B5-4860-B26D-3BF28EC13505")]
	public interface ITcgCredential {
		void Request();

		string CertificationAuthorityUrl {get; set; }
	}

	/// <summary>
	/// Fields are laid out in declaration order, so reordering or retyping any field changes the
	/// native layout this struct is marshaled into.
	/// </summary>
	internal struct KEY_AUTH_POLICY {
		internal int secretMode;
		internal int ulSecretLength;
		/// <summary>
		/// Marshaled as an array of SizeConst elements stored inline in the struct rather than as a
		/// pointer; here that is 20 elements.
		/// </summary>
		[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=20, ArraySubType=System.Runtime.InteropServices.UnmanagedType.U8)]
		internal byte[] rgbSecret;
	}

	internal struct KEY_PARAMS {
		internal int ulVersion;
		/// <summary>
		/// IntPtr makes this field pointer-sized, so the struct's size and the offsets of every
		/// later field differ between 32-bit and 64-bit processes.
		/// </summary>
		internal IntPtr pszParentKey;
		internal int keyUsage;
		internal int keyFlags;
		internal int encScheme;
		internal int sigScheme;
		internal int keyLength;
		internal int storageType;
		[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=16, ArraySubType=System.Runtime.InteropServices.UnmanagedType.U8)]
		internal byte[] rgbParentKeyUuid;
		[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=16, ArraySubType=System.Runtime.InteropServices.UnmanagedType.U8)]
		internal byte[] rgbKeyUuid;
		[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=20, ArraySubType=System.Runtime.InteropServices.UnmanagedType.U8)]
		internal byte[] rgbDigestAtCreation;
		[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=20, ArraySubType=System.Runtime.InteropServices.UnmanagedType.U8)]
		internal byte[] rgbDigestAtRelease;
		/// <summary>
		/// The three auth policies are embedded by value, each adding its two ints and its
		/// 20-element inline array to the layout at this point.
		/// </summary>
		internal KEY_AUTH_POLICY keyUsageAuth;
		internal KEY_AUTH_POLICY keyMigrationAuth;
		internal KEY_AUTH_POLICY parentKeyUsageAuth;
		internal int ulPcrCount;
		internal int pPcrSelection;
		internal int ulKeyParmsLen;
		internal int rgbKeyParms;
	}

	internal struct PCR_INFO {
		internal int ulPcrIndex;
		internal int rgbPcrValue;
	}

	/// <summary>
	/// Wraps a whole KEY_PARAMS by value, followed by two 32-bit handle fields, so its layout
	/// depends on every field of KEY_PARAMS and KEY_AUTH_POLICY.
	/// </summary>
	internal struct RSA_KEY_PARAMS {
		internal KEY_PARAMS keyParams;
		internal int hKey;
		internal uint hParentKey;
	}

	[System.Runtime.InteropServices.Guid("756A0867-AD1B-43af-9EA5-82B5EDDB390F")]
	public interface ITcgCryptoServiceProvider {
		void GenerateKey(String keyName, int keySize, int keyUsage,
			int storageType, bool migratory, bool passwordProtect);

		void LoadKey(String keyName, int keyNumber);

		void LoadKey(Guid uuid, int keyNumber);

		byte[] Bind(byte[] data);

		byte[] UnBind(byte[] data);

		byte[] SignHash(byte[] hash, string hashAlgorithmName);

		bool VerifyHash(byte[] hash, string hashAlgorithmName,
			byte[] signature);

		byte[] Seal(byte[] xData);

		byte[] UnSeal(byte[] xData);

		byte[] GenerateRandom(uint len);

		/// <summary>
		/// Returns one byte array and hands a second back through the out parameter tbqData, so a
		/// caller gets two results from one call.
		/// </summary>
		byte[] Quote(byte[] xData, out byte[] tbqData);

		string Name { get; }

		System.Guid UUID { get; }

		int Length { get; }

		int StorageType { get; }

		int KeyNumber { get; }

		int Usage { get; }

		bool Migratory { get; }

		uint[] PCRs { get; set; }
	}

	[System.Runtime.InteropServices.Guid("74CC3992-B204-4a74-9E54-3D59834A2DEE")]
	public interface ITcgMigrationProvider {
		void Migrate(String keyName, int keyNumber);
		void Migrate(Guid uuid);

		/// <summary>
		/// This overload takes the concrete TcgCryptoServiceProvider class rather than
		/// ITcgCryptoServiceProvider, so only instances of that class can be passed.
		/// </summary>
		void Migrate(TcgCryptoServiceProvider csp);

		void ImportWithNewGuid(String keyName);
		void ImportWithNewGuid(String keyName, int keyNumber);

		void Import(String keyName);
		void Import(Guid uuid);
		void Import(String keyName, int keyNumber);

		void ImportFromXml(String xml);

		/// <summary>
		/// Both overloads return their results through an out array and take a count; they differ
		/// only in whether the caller receives Guids or key names.
		/// </summary>
		void QueryAvailableMigrationPackages(out Guid[] UUIDs, int count);
		void QueryAvailableMigrationPackages(out String[] keyNames, int count);

		string MigrationAuthorityUrl { get; set; }

		/// <summary>
		/// Setter only: the certificate can be supplied but not read back through this interface.
		/// </summary>
		byte[] MigrationAuthorityCertificate { set; }

		string MigrationAuthorityCN { get; set; }
	}
}
