/*
 * Keeps a CAIKCEnrollClass enrollment object and the certification authority address taken from
 * the configuration's AcmUrl at construction. Request and the address setter both throw
 * NotImplementedException, so reading the stored address is the only member that works.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web;

using System.Runtime.InteropServices;
using CertKeyManager;

namespace Wave.TCG.ClientServices
{
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("AA8F22EE-B845-4601-853C-E5263958C1E9")]
	public class TcgIdentityCredential : ITcgCredential
	{
        private CAIKCEnrollClass aikEnrollObj;
        private TcgEventLog log;
        private TcgConfiguration tcgCfg;
        private string caPath;

        public TcgIdentityCredential()
        {
            log = new TcgEventLog();
            tcgCfg = new TcgConfiguration();
            aikEnrollObj = new CertKeyManager.CAIKCEnrollClass();
            // Read once here; since the setter throws, the getter returns this value for the
            // object's whole life.
            caPath = tcgCfg.AcmUrl;
        }

        public void Request()
        {
            throw new NotImplementedException("TcgIdentityCredential::Request not implemented");
        }

        public string CertificationAuthorityUrl
        {
            get { return caPath; }
            set { throw new NotImplementedException("TcgIdentityCredential::CertificationAuthorityUrl not implemented"); }
        }
    }
}
