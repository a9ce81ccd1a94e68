/*
 * Gives callers Get and Set delegates over one encrypted registry store under the local machine
 * hive, built once per instance. Values pass through AES string encryption, using the key from
 * QuaroMex.Lib.State, and through the object conversion helpers on the way in and out.
 */
using QuaroMex.Adapters.Encryption;
using QuaroMex.Adapters.Storage;
using System;

namespace BradeLio
{
    public class AdminLoginSettings
    {
        public Func<string, object> Get;
        public Action<string, object> Set;

        public AdminLoginSettings()
        {
            IPort cry = new AesCrypto(QuaroMex.Lib.State.EncryptionKey);

            EncryptedRegistrySettings Store = new EncryptedRegistrySettings(
                Microsoft.Win32.Registry.LocalMachine,
                "SOFTWARE\\Valnorio",
                "AdminLoginSettings",
                cry.DecryptString,
                cry.EncryptString,
                QuaroMex.Lib.ObjectOperations.ObjectGetValue,
                QuaroMex.Lib.ObjectOperations.ObjectSetValue,
                QuaroMex.Lib.ObjectOperations.ObjectToString
            );

            Get = (key) => Store.Get(key);

            Set = (key, value) => Store.Set(key, value);
        }
    }
}
