namespace QuaroMex.Adapters.Encryption
{
    public interface IPort
    {
        string EncryptString(string toEncrypt);
        string DecryptString(string encryptedString);
    }
}
