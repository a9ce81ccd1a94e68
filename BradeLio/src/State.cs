/*
 * Exposes settings from an encrypted registry value under HKLM as delegates, and each delegate
 * calls store.Get only when it is invoked, not at construction. Because they are public fields,
 * callers can replace any delegate.
 */
using System;
using QuaroMex.Adapters.Encryption;
using QuaroMex.Adapters.Storage;
using QuaroMex.Lib;

namespace BradeLio
{
    public class State
    {
        public Func<string> GetComputerId;
        public Func<string> GetDiagnosticLoggingOutputDirectory;
        public Func<bool> GetWindowsEventLoggingEnabled;
        public Func<bool> IsLocalDiagnosticLoggingEnabled;

        /// <summary>
        /// This is a plain int with no locking, and it starts at zero.
        /// </summary>
        public int CredentialProviderFailedCount;

        public State()
        {
            // The settings are the encrypted "Settings" value the agent writes; the key must match
            // the writer's, or every read fails.
            QuaroMex.Adapters.Encryption.IPort encryption = new DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            var store = new EncryptedRegistrySettings(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\ValnoRio", "Settings",
                encryption.DecryptString, encryption.EncryptString,
                ObjectOperations.ObjectGetValue, ObjectOperations.ObjectSetValue, ObjectOperations.ObjectToString);

            // The as cast yields null when the entry is missing or is not a string.
            GetComputerId = () => store.Get("ComputerId") as string;
            // The application's base directory is passed alongside the stored value.
            GetDiagnosticLoggingOutputDirectory = () =>
                QuaroMex.Lib.State.GetDiagnosticLoggingOutputDirectory(
                    ObjectOperations.ObjectToString(store.Get("DiagnosticLoggingOutputDirectory")),
                    AppDomain.CurrentDomain.BaseDirectory);
            GetWindowsEventLoggingEnabled = () =>
                ObjectOperations.ObjectToBool(store.Get("WindowsEventLoggingEnabled"));
            // This delegate never reads the registry store.
            IsLocalDiagnosticLoggingEnabled = () => QuaroMex.Lib.State.IsLocalDiagnosticLoggingEnabled();

            CredentialProviderFailedCount = 0;
        }
    }
}
