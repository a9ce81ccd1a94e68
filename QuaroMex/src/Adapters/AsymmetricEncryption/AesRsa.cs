/*
 * Encrypts data of any length for the holder of an RSA key by encrypting it with a fresh AES-256
 * key and IV, wrapping that key with RSA-OAEP-SHA256, and packing ciphertext, wrapped key and IV
 * into one Base64 string. Decrypt reverses these steps with the private XML key, so both sides
 * must use the same padding.
 */
using QuaroMex.Entities;
using QuaroMex.Lib;
using System.IO;
using System.Security.Cryptography;

namespace QuaroMex.Adapters.AsymmetricEncryption
{
    /// <summary>
    /// Hybrid envelope: the data is encrypted with a fresh AES-256 key, which is wrapped with
    /// RSA-OAEP-SHA256. Public/private keys are exchanged as .NET XML key strings
    /// (<see cref="RSA.ToXmlString(bool)"/>).
    /// </summary>
    public class AesRsa : IPort
    {
        public (string publicKey, string privateKey) CreateKeyPair()
        {
            string pub, priv;
            using (RSA rsa = ManagedRsa.Create())
            {
                pub = rsa.ToXmlString(false);
                // The private XML string also carries the public parameters, so it alone is enough
                // to decrypt.
                priv = rsa.ToXmlString(true);
            }
            return (pub, priv);
        }
        public string Decrypt(string base64EncryptedPayload, string privateKey)
        {
            var encryptedPayload = StringHelper.Base64ToObject<AesEncryptedPayload>(base64EncryptedPayload);
            byte[] decryptedKey;
            using (var rsa = ManagedRsa.Create())
            {
                rsa.FromXmlString(privateKey);
                // Unwrapping throws when the private key does not match or the wrapped key is
                // altered, before any AES work is done.
                decryptedKey = rsa.Decrypt(encryptedPayload.EncryptedKey, RSAEncryptionPadding.OaepSHA256);
            }
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Key = decryptedKey;
                aes.IV = encryptedPayload.IV;

                using (var memoryStream = new MemoryStream(encryptedPayload.EncryptedData))
                using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var decryptedStream = new MemoryStream())
                {
                    // AES runs in the provider's default CBC mode with PKCS7 padding, the same as
                    // in Encrypt; a wrong key usually shows up as a padding error here.
                    cryptoStream.CopyTo(decryptedStream);
                    return StringHelper.ByteArrayToString(decryptedStream.ToArray());
                }
            }
        }
        public string Encrypt(string base64Message, string publicKey)
        {
            // The message arrives Base64-encoded and is encrypted as its decoded bytes.
            byte[] data = StringHelper.Base64ToByteArray(base64Message);
            using (var aes = new AesCryptoServiceProvider())
            {
                // KeySize is set before GenerateKey so that a 32-byte key is produced; a new key
                // and IV are made on every call, so equal inputs give different outputs.
                aes.KeySize = 256;
                aes.GenerateKey();
                aes.GenerateIV();
                byte[] encryptedData;
                using (var memoryStream = new MemoryStream())
                using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                    // FlushFinalBlock writes the padded last block; reading the buffer before it
                    // would drop the tail of the ciphertext.
                    cryptoStream.FlushFinalBlock();
                    encryptedData = memoryStream.ToArray();
                }
                byte[] encryptedKey;
                using (var rsa = ManagedRsa.Create())
                {
                    rsa.FromXmlString(publicKey);
                    encryptedKey = rsa.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA256);
                }
                // The IV travels in the clear next to the data; only the AES key is protected by
                // RSA.
                var package = new AesEncryptedPayload { EncryptedData = encryptedData, EncryptedKey = encryptedKey, IV = aes.IV };
                return StringHelper.ObjectToBase64(package);
            }
        }

    }
}
