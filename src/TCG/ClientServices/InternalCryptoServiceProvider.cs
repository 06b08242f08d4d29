using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// CryptoAPI on the TCG provider. One context and one key handle are held at a time. A failing
	/// call keeps its Win32 code in LastError and throws CryptographicException.
	/// </summary>
	internal class InternalCryptoServiceProvider
	{
		#region Methods

		public void AcquireContext(string keyName, int flags)
		{
			IntPtr prov;
			if(!CryptAcquireContext(out prov, keyName, PROVIDER_NAME, PROV_RSA_FULL, flags))
			{
				Fail();
			}
			// Deleting a key set hands back no context.
			if((flags & CRYPT_DELETEKEYSET) == 0)
			{
				hProv			= prov;
				containerName	= keyName;
			}
		}

		public void SetProvParam(TcgKeyParameters keyParams, int keyNumber)
		{
			if(!CryptSetProvParam(hProv, PP_KEY_PARAMS, ref keyParams.ProvParams, keyNumber))
			{
				Fail();
			}
		}

		public void GenKey(int keyNumber, int flags)
		{
			if(!CryptGenKey(hProv, keyNumber, flags, out hKey))
			{
				Fail();
			}
			// The key pair is kept in the runtime's key store, which makes a pair only when it is
			// first used: make it now, of the size asked for, as CryptGenKey does on the provider.
			CspParameters cspParams		= new CspParameters(PROV_RSA_FULL, PROVIDER_NAME);
			cspParams.KeyContainerName	= containerName;
			cspParams.KeyNumber			= keyNumber;
			new RSACryptoServiceProvider(flags >> 16, cspParams).ExportParameters(false);
		}

		public TcgKeyParameters GetProvParam(int keyNumber)
		{
			TcgKeyParameters keyParams = new TcgKeyParameters();
			int length = Marshal.SizeOf(typeof(RSA_KEY_PARAMS));
			if(!CryptGetProvParam(hProv, PP_KEY_PARAMS, ref keyParams.ProvParams, ref length, keyNumber))
			{
				Fail();
			}
			return keyParams;
		}

		public void DestroyKey()
		{
			if(hKey != IntPtr.Zero)
			{
				CryptDestroyKey(hKey);
				hKey = IntPtr.Zero;
			}
		}

		/// <summary>
		/// With no context held this does nothing, so it may be called twice.
		/// </summary>
		public void ReleaseContext()
		{
			if(hProv != IntPtr.Zero)
			{
				CryptReleaseContext(hProv, 0);
				hProv = IntPtr.Zero;
			}
		}

		private void Fail()
		{
			lastError = Marshal.GetLastWin32Error();
			throw new CryptographicException(lastError);
		}

		#endregion

		#region Properties

		public int LastError
		{
			get	{return lastError;}
		}

		#endregion

		#region advapi32

		[DllImport("advapi32.dll", EntryPoint="CryptAcquireContextA", CharSet=CharSet.Ansi, SetLastError=true)]
		private static extern bool CryptAcquireContext(out IntPtr phProv, string container, string provider, int provType, int flags);

		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern bool CryptReleaseContext(IntPtr hProv, int flags);

		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern bool CryptSetProvParam(IntPtr hProv, int param, ref RSA_KEY_PARAMS data, int flags);

		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern bool CryptGetProvParam(IntPtr hProv, int param, ref RSA_KEY_PARAMS data, ref int dataLength, int flags);

		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern bool CryptGenKey(IntPtr hProv, int algId, int flags, out IntPtr phKey);

		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern bool CryptDestroyKey(IntPtr hKey);

		#endregion

		#region Constants

		private const string PROVIDER_NAME		= "Wave TCG Enabled CSP";
		private const int PROV_RSA_FULL			= 1;
		private const int CRYPT_DELETEKEYSET	= 0x10;
		/// <summary>
		/// The provider's own parameter: the RSA_KEY_PARAMS of a key number, given as the flags.
		/// </summary>
		private const int PP_KEY_PARAMS			= 0x8001;

		#endregion

		#region Private Members

		private IntPtr	hProv		= IntPtr.Zero;
		private IntPtr	hKey		= IntPtr.Zero;
		private string	containerName;
		private int		lastError	= 0;

		#endregion
	}
}
