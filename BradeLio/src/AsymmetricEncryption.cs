/*
 * Wraps one AesRsa adapter, created per instance, in two delegates. CreateKeyPair returns the
 * public and private key strings as a tuple, and Decrypt takes the encrypted text first and the
 * private key second.
 */
using QuaroMex.Entities;
using System;

namespace BradeLio
{
    public class AsymmetricEncryption
    {
        public Func<(string publicKey, string privateKey)> CreateKeyPair;
        public Func<string, string, string> Decrypt;

        public AsymmetricEncryption()
        {
            QuaroMex.Adapters.AsymmetricEncryption.IPort asymmetricEncryption = new QuaroMex.Adapters.AsymmetricEncryption.AesRsa();

            CreateKeyPair = () =>
            {
                return asymmetricEncryption.CreateKeyPair();
            };

            Decrypt = (encryptedString, privateKey) => {
                return asymmetricEncryption.Decrypt(encryptedString, privateKey);
            };
        }
    }
}
