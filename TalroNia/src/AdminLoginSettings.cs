using QuaroMex.Lib;
using System;

namespace TalroNia
{
    /// <summary>
    /// The admin log-in values (original logon policies, LastLoggedOn* snapshot, profiles to
    /// delete) kept as the encrypted "AdminLoginSettings" value under HKLM\SOFTWARE\ValnoRio, the
    /// value State.MigrateCredentialProviderSettings creates.
    /// </summary>
    public class AdminLoginSettings
    {
        public Func<string, object> Get;
        public Action<string, object> Set;

        public AdminLoginSettings()
        {
            var cryptoProvider = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);

            var Store = new QuaroMex.Adapters.Storage.EncryptedRegistrySettings(Microsoft.Win32.Registry.LocalMachine,
                @"SOFTWARE\ValnoRio", "AdminLoginSettings",
                cryptoProvider.DecryptString,
                cryptoProvider.EncryptString,
                ObjectOperations.ObjectGetValue,
                ObjectOperations.ObjectSetValue,
                ObjectOperations.ObjectToString);

            Get = key => Store.Get(key);

            Set = (key, value) => Store.Set(key, value);
        }
    }
}
