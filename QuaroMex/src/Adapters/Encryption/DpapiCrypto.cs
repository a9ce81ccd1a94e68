/*
 * Turns strings into Base64 DPAPI ciphertext and back, encoding the text as UTF-8 and using the
 * scope chosen at construction.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace QuaroMex.Adapters.Encryption
{
    /// <summary>
    /// Encrypts with Windows DPAPI (entropy-free), so the ciphertext is bound to the Windows
    /// identity that wrote it. Default scope is <see cref="DataProtectionScope.CurrentUser"/>.
    /// </summary>
    public class DpapiCrypto : IPort
    {
        private readonly DataProtectionScope scope;
        public DpapiCrypto(DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            this.scope = scope;
        }
        public string EncryptString(string toEncrypt)
        {
            // Null or empty input is rejected in both directions instead of producing empty
            // ciphertext.
            if (String.IsNullOrEmpty(toEncrypt))
            {
                throw new ArgumentException("toEncrypt");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(toEncrypt);
            // No extra entropy is passed, so decryption needs only the same user or machine for
            // the chosen scope.
            return Convert.ToBase64String(ProtectedData.Protect(bytes, null, scope));
        }
        public string DecryptString(string encryptedString)
        {
            if (String.IsNullOrEmpty(encryptedString))
            {
                throw new ArgumentException("encryptedString");
            }
            var bytes = Convert.FromBase64String(encryptedString);
            // Unprotect throws CryptographicException when the data was written under another
            // identity or scope.
            var plaintext = ProtectedData.Unprotect(bytes, null, scope);
            return Encoding.UTF8.GetString(plaintext);
        }
    }
}
