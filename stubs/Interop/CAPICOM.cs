// STAND-IN for the CAPICOM COM library: a certificate imported from, and exported to, base64.
using System;

namespace CAPICOM
{
	public enum CAPICOM_ENCODING_TYPE { CAPICOM_ENCODE_BASE64 = 0 }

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
	}
}
