/*
 * Reads and writes settings as encrypted values in a local machine registry key, using a DPAPI
 * crypto adapter built with the library's encryption key. Get and Set pass straight to the
 * registry store, which is also given the ObjectOperations conversions to turn stored values into
 * objects and back.
 */
using QuaroMex.Lib;
using System;

namespace TalroNia
{
    public class Settings
    {
        public Func<string, object> Get;
        public Action<string, object> Set;

        public Settings()
        {
            var cryptoProvider = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);

            var Store = new QuaroMex.Adapters.Storage.EncryptedRegistrySettings(Microsoft.Win32.Registry.LocalMachine,
                @"SOFTWARE\Valnorio", "Settings",
                cryptoProvider.DecryptString,
                cryptoProvider.EncryptString,
                ObjectOperations.ObjectGetValue,
                ObjectOperations.ObjectSetValue,
                ObjectOperations.ObjectToString);

            Get = (key) =>
            {
                return Store.Get(key);
            };

            Set = (key, value) =>
            {
                Store.Set(key, value);
            };
        }
    }
}
