using System;
using QuaroMex.Adapters.Encryption;
using QuaroMex.Adapters.Storage;
using QuaroMex.Lib;

namespace BradeLio
{
    /// <summary>
    /// Settings are read lazily through these delegates, so each call sees the current registry
    /// value rather than a snapshot taken at construction.
    /// </summary>
    public class State
    {
        public Func<string> GetComputerId;
        public Func<string> GetDiagnosticLoggingOutputDirectory;
        public Func<bool> GetWindowsEventLoggingEnabled;
        public Func<bool> IsLocalDiagnosticLoggingEnabled;

        public int CredentialProviderFailedCount;

        public State()
        {
            // The three entropy values feed the key protection. They must match the writer of
            // these settings, or every read fails.
            var memory = new GuardedMemory(GlobalOperations.Entropy1, GlobalOperations.Entropy2, GlobalOperations.Entropy3);
            IPort encryption = new EncryptionAdapter(memory);
            var store = new EncryptedRegistrySettings(encryption);

            GetComputerId = () => store.Get(SettingsOperations.ComputerId) as string;
            // The shared helper combines the stored directory with the assembly's base directory,
            // presumably as a fallback when no directory is stored.
            GetDiagnosticLoggingOutputDirectory = () =>
                QuaroMex.Lib.State.GetDiagnosticLoggingOutputDirectory(
                    ObjectOperations.ObjectToString(store.Get("DiagnosticLoggingOutputDirectory")),
                    AppDomain.CurrentDomain.BaseDirectory);
            GetWindowsEventLoggingEnabled = () =>
                ObjectOperations.ObjectToBool(store.Get(SettingsOperations.WindowsEventLoggingEnabled));
            IsLocalDiagnosticLoggingEnabled = () => QuaroMex.Lib.State.IsLocalDiagnosticLoggingEnabled();

            CredentialProviderFailedCount = 0;
        }
    }
}
