namespace QuaroMex.Adapters.AsymmetricEncryption
{
    public interface IPort
    {
        (string publicKey, string privateKey) CreateKeyPair();
        string Decrypt(string base64EncryptedPayload, string privateKey);
        string Encrypt(string base64Message, string publicKey);
    }
}
