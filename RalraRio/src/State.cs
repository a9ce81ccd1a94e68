/*
 * Builds delegates that read and write agent settings under the HKLM ValnoRio registry key. Each
 * getter calls the library again when invoked, so it returns the stored value at that moment
 * rather than a cached one. Encrypted values go through one shared crypto object. The blocker
 * configuration is read and written as a whole registry value. IsAgentEnabled is a plain field
 * that the constructor leaves at false.
 */
using System;
using QuaroMex.Entities;
using QuaroMex.Lib;
using Newtonsoft.Json;
using Microsoft.Win32;
using QuaroMex.Adapters.Storage;
using QuaroMex.Adapters.Encryption;

namespace RalraRio
{
    public class State
    {
        public Func<string> GetAuthToken;
        public Func<AutoBlockerConfiguration> GetAutoBlockerConfiguration;
        public Action<AutoBlockerConfiguration> SetAutoBlockerConfiguration;
        public Func<string> GetComputerId;
        public Func<string> GetDiagnosticLoggingOutputDirectory;
        public bool IsAgentEnabled;
        public Func<bool> IsLocalDiagnosticLoggingEnabled;
        public Func<bool> GetTechnicianMode;
        public Func<TechnicianModeSession> GetTechnicianModeSession;
        public Func<bool> GetWindowsEventLoggingEnabled;

        public State()
        {
            // One crypto instance serves every delegate: its decryptor feeds each getter and its
            // encryptor feeds the configuration setter.
            var encryption = new DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            // The encrypted settings store is used only by GetDiagnosticLoggingOutputDirectory.
            var store = new EncryptedRegistrySettings(Registry.LocalMachine, @"SOFTWARE\ValnoRio", "Settings",
                encryption.DecryptString, encryption.EncryptString,
                ObjectOperations.ObjectGetValue, ObjectOperations.ObjectSetValue, ObjectOperations.ObjectToString);

            // The blocker configuration is its own encrypted value, read and written whole.
            Func<string> readAutoBlockerConfiguration = () =>
            {
                // OpenSubKey opens the key read-only and returns null when it is missing.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio"))
                {
                    // The null-conditionals make a missing key or value yield null instead of
                    // throwing.
                    return key?.GetValue("AutoBlockerConfiguration")?.ToString();
                }
            };
            Action<string> saveAutoBlockerConfiguration = value =>
            {
                // CreateSubKey opens the key for writing, or creates it, so a first save succeeds.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
                {
                    key.SetValue("AutoBlockerConfiguration", value);
                }
            };

            GetAuthToken = () => QuaroMex.Lib.State.GetAuthToken(encryption.DecryptString);
            GetAutoBlockerConfiguration = () => QuaroMex.Lib.State.GetAutoBlockerConfiguration(encryption.DecryptString, readAutoBlockerConfiguration);
            // The setter also receives the getter, along with the encryptor and the raw registry
            // saver.
            SetAutoBlockerConfiguration = configuration => QuaroMex.Lib.State.SetAutoBlockerConfiguration(encryption.EncryptString, GetAutoBlockerConfiguration, saveAutoBlockerConfiguration, configuration);
            GetComputerId = () => QuaroMex.Lib.State.GetComputerId(encryption.DecryptString);
            // The stored directory string and the application's base directory are both handed to
            // the library.
            GetDiagnosticLoggingOutputDirectory = () =>
                QuaroMex.Lib.State.GetDiagnosticLoggingOutputDirectory(
                    ObjectOperations.ObjectToString(store.Get("DiagnosticLoggingOutputDirectory")),
                    AppDomain.CurrentDomain.BaseDirectory);
            // This is a direct method group: it gets no decryptor and reads no registry value
            // here.
            IsLocalDiagnosticLoggingEnabled = QuaroMex.Lib.State.IsLocalDiagnosticLoggingEnabled;
            GetTechnicianMode = () => QuaroMex.Lib.State.GetTechnicianMode(encryption.DecryptString);
            GetTechnicianModeSession = () => QuaroMex.Lib.State.GetTechnicianModeSession(encryption.DecryptString);
            GetWindowsEventLoggingEnabled = () => QuaroMex.Lib.State.GetWindowsEventLoggingEnabled(encryption.DecryptString);
        }
    }
}
