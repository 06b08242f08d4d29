// STAND-IN for the CertKeyManager COM library: the enrollment objects for certified keys and for
// attestation identity keys. The credential classes only create them.
namespace CertKeyManager
{
	public class CCertKeyEnrollClass
	{
	}

	public class CAIKCEnrollClass
	{
	}
}
