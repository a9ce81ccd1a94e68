/*
 * Keeps the whole Settings object as one encrypted JSON string in a single registry value and
 * exposes it one property at a time. Get opens the subkey read-only, decrypts and deserializes the
 * string, and asks ObjectGetValue for the named property. Set does a read-modify-write: it loads
 * the current object or a fresh one, changes one property through ObjectSetValue, then
 * re-serializes, re-encrypts and overwrites the value. EncryptString and DecryptString must be
 * inverses of each other.
 */
using QuaroMex.Entities;
using static QuaroMex.Lib.State;
using QuaroMex.Security;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Dynamic;

namespace QuaroMex.Adapters.Storage
{
    public class EncryptedRegistrySettings : IPort
    {
        public Func<string, string> DecryptString;
        public Func<string, string> EncryptString;
        public string KeyName;

        /// <summary>
        /// The three object delegates receive a Settings instance and a property name, and their
        /// behaviour decides which property a key string maps to.
        /// </summary>
        public Func<object, string, object> ObjectGetValue;
        public Action<object, string, object> ObjectSetValue;
        public Func<object, string> ObjectToString;
        public RegistryKey RootNode;
        public string SubKeyPath;

        public EncryptedRegistrySettings(RegistryKey rootNode, string subKeyPath, string keyName, Func<string, string> decryptString, Func<string, string> encryptString, Func<object, string, object> objectGetValue, Action<object, string, object> objectSetValue, Func<object, string> objectToString)
        {
            RootNode = rootNode;
            SubKeyPath = subKeyPath;
            KeyName = keyName;
            DecryptString = decryptString;
            EncryptString = encryptString;

            ObjectGetValue = objectGetValue;
            ObjectSetValue = objectSetValue;
            ObjectToString = objectToString;
        }

        public object Get(string key)
        {
            RegistryKey registryKey = OpenSubKey(RootNode, SubKeyPath, false);
            var registryValue = ObjectToString(RegistryGetValue(registryKey, KeyName));
            RegistryClose(registryKey);
            // A null or empty stored string means nothing has been saved, and Get then returns
            // null for every key.
            if (registryValue != null && registryValue != "")
            {
                Settings settings = JsonConvert.DeserializeObject<Settings>(DecryptString(registryValue));
                return ObjectGetValue(settings, key);
            }
            return null;
        }

        private RegistryKey OpenSubKey(RegistryKey key, string name, bool writable)
        {
            return key.OpenSubKey(name, writable);
        }

        private void RegistryClose(RegistryKey registryKey)
        {
            registryKey.Close();
        }

        private object RegistryGetValue(RegistryKey registryKey, string keyName)
        {
            return registryKey.GetValue(keyName);
        }

        private void RegistrySetValue(RegistryKey registryKey, string keyName, string value)
        {
            registryKey.SetValue(keyName, value);
        }

        public void Set(string key, object value)
        {
            RegistryKey registryKey = OpenSubKey(RootNode, SubKeyPath, true);
            var registryValue = ObjectToString(RegistryGetValue(registryKey, KeyName));
            Settings settings;
            // When nothing is stored yet, the write starts from a new Settings, so the first Set
            // saves that property plus whatever defaults Settings has.
            if (registryValue != null && registryValue != "")
            {
                settings = JsonConvert.DeserializeObject<Settings>(DecryptString(registryValue));
            }
            else
            {
                settings = new Settings();
            }

            ObjectSetValue(settings, key, value);
            // The full object is serialized, so every property other than key keeps the value just
            // decrypted.
            string jsonStr = JsonConvert.SerializeObject(settings);
            var encryptedString = EncryptString(jsonStr);
            RegistrySetValue(registryKey, KeyName, encryptedString);
            RegistryClose(registryKey);
        }
    }
}
