/*
 * Declares fingerprint-based lookup of certificate authority public keys, plus an emptiness check.
 */
namespace AEDomainControllerAgent.Adapters.CertificateAuthorityStore
{
    public interface IPort
    {
        bool HasAny();

        string GetPublicKeyByFingerprint(string certificateAuthorityFingerprint);
    }
}
