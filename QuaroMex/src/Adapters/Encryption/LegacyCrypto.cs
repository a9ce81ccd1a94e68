/*
 * Decrypts values written by an AES scheme whose 32-byte key comes from PBKDF2 over a passphrase
 * and a fixed salt, with the IV stored as the first 16 bytes of the decoded Base64 input.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaroMex.Adapters.Encryption
{
    /// <summary>
    /// Decrypt-only compatibility path for values written with the older AES-CBC scheme,
    /// whose key is derived from a passphrase.
    /// </summary>
    public class LegacyCrypto : IPort
    {
        private string key;
        public LegacyCrypto(string key)
        {
            this.key = key;
        }
        public string DecryptString(string encryptedString)
        {
            // A missing passphrase is rejected before any key derivation happens.
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentException("encryptionKey");
            }
            Rfc2898DeriveBytes keyDerivation = new Rfc2898DeriveBytes(key, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
            using (var aesCryptoServiceProvider = new AesCryptoServiceProvider())
            {
                // Each call builds a fresh derivation object, so the first 32 bytes, and therefore
                // the key, are the same for a given passphrase every time.
                aesCryptoServiceProvider.Key = keyDerivation.GetBytes(32);
                using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(encryptedString)))
                {
                    byte[] iv = new byte[16];
                    // The first 16 bytes become the IV, and the stream is left positioned after
                    // them, so the CryptoStream reads only the ciphertext.
                    memoryStream.Read(iv, 0, 16);
                    aesCryptoServiceProvider.IV = iv;
                    using (ICryptoTransform transform = aesCryptoServiceProvider.CreateDecryptor())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Read))
                        {
                            using (StreamReader streamReader = new StreamReader(cryptoStream))
                            {
                                // StreamReader decodes the plaintext as UTF-8 unless a byte order
                                // mark indicates another encoding.
                                return streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Encryption is refused, so new values have to be written by DpapiCrypto.
        /// </summary>
        public string EncryptString(string toEncrypt) => throw new NotSupportedException("LegacyCrypto is decrypt-only; use DpapiCrypto to encrypt.");
    }
}
