using System;
using System.Security.Cryptography;

namespace QuaroMex.Adapters.Encryption
{
    /// <summary>
    /// Decorator: decrypt with DPAPI first, and fall back to the legacy AES scheme
    /// only when DPAPI fails (<see cref="CryptographicException"/>) or the input is
    /// not valid Base64 (<see cref="FormatException"/>). Other exceptions are not caught.
    /// Encryption always uses DPAPI.
    /// </summary>
    public class DpapiCryptoWithLegacyFallback : IPort
    {
        private readonly DpapiCrypto dpapiCrypto;
        private readonly LegacyCrypto legacyCrypto;
        public DpapiCryptoWithLegacyFallback(string legacyKey)
        {
            // Scope is fixed to CurrentUser, so only values written by the same user decrypt
            // through the DPAPI path.
            dpapiCrypto = new DpapiCrypto(DataProtectionScope.CurrentUser);
            legacyCrypto = new LegacyCrypto(legacyKey);
        }

        public string DecryptString(string encryptedString)
        {
            if (String.IsNullOrEmpty(encryptedString))
            {
                throw new ArgumentException(nameof(encryptedString));
            }

            try
            {
                // Legacy values are Base64 too, so DPAPI is always tried first and the legacy path
                // is reached only by its failure.
                return dpapiCrypto.DecryptString(encryptedString);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                // Errors from the legacy path propagate unchanged, so a value neither scheme can
                // read reports the legacy exception, not the DPAPI one.
                return legacyCrypto.DecryptString(encryptedString);
            }
        }

        public string EncryptString(string toEncrypt) => dpapiCrypto.EncryptString(toEncrypt);
    }
}
