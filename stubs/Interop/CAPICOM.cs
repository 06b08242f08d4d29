// STAND-IN for the CAPICOM COM library: a certificate imported from, and exported to, base64, and
// checked against the user's and the machine's trusted roots.
using System;
using System.Security.Cryptography.X509Certificates;

namespace CAPICOM
{
	public enum CAPICOM_ENCODING_TYPE { CAPICOM_ENCODE_BASE64 = 0 }

	public class CertificateStatus
	{
		public bool Result { get; internal set; }
	}

	public class CertificateClass
	{
		private byte[] encoded;

		public void Import(string encodedCertificate)
		{
			encoded = Convert.FromBase64String(encodedCertificate);
		}

		public string Export(CAPICOM_ENCODING_TYPE encodingType)
		{
			return Convert.ToBase64String(encoded);
		}

		/// <summary>
		/// Result is true when the certificate is in time and chains to a trusted root.
		/// </summary>
		public CertificateStatus IsValid()
		{
			CertificateStatus status = new CertificateStatus();
			status.Result = new X509Chain().Build(new X509Certificate2(encoded));
			return status;
		}
	}
}
