/*
 * Declares two ways to check a message signature against a public key, taking DER-encoded or
 * P1363-encoded signatures.
 */
namespace AEDomainControllerAgent.Adapters.AsymmetricEncryption
{
    public interface IPort
    {
        bool VerifySignatureDer(
            string message,
            string signature,
            string publickKey);

        bool VerifySignatureP1363(
            string message,
            string signature,
            string publickKey);
    }
}
