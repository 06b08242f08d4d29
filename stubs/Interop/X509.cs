// STAND-IN for WSE's Microsoft.Web.Services.Security.X509: a certificate with its RSA public key,
// and the current user's certificate store.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Web.Services.Security.X509
{
	public class X509Certificate : System.Security.Cryptography.X509Certificates.X509Certificate
	{
		public X509Certificate(byte[] rawData)
			: base(rawData)
		{
		}

		public RSA PublicKey
		{
			get { return (RSA)new X509Certificate2(GetRawCertData()).PublicKey.Key; }
		}
	}

	public class X509CertificateStore
	{
		private X509CertificateStore()
		{
		}

		public static X509CertificateStore CurrentUserStore(string storeName)
		{
			return new X509CertificateStore();
		}
	}
}
