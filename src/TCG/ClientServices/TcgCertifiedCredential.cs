/*
 * Keeps a CCertKeyEnrollClass enrollment object and the certification authority address taken from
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
	[Guid("8C15D220-1008-4469-A3D0-09D9841F714A")]
	public class TcgCertifiedCredential : ITcgCredential
	{
        private CCertKeyEnrollClass certKeyEnrollObj;
        private TcgEventLog log;
        private TcgConfiguration tcgCfg;
        private string caPath;

        public TcgCertifiedCredential()
        {
            log = new TcgEventLog();
            tcgCfg = new TcgConfiguration();
            certKeyEnrollObj = new CertKeyManager.CCertKeyEnrollClass();
            // Read once here; since the setter throws, the getter returns this value for the
            // object's whole life.
            caPath = tcgCfg.AcmUrl;
        }

        public void Request()
        {
            throw new NotImplementedException("TcgCertifiedCredential::Request not implemented");
        }

        public string CertificationAuthorityUrl
        {
            get { return caPath; }
            set { throw new NotImplementedException("TcgCertifiedCredential::CertificationAuthorityUrl not implemented"); }
        }
	}
}
