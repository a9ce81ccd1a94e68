using System;
using Microsoft.Win32;
using QuaroMex.Adapters.Storage;
using QuaroMex.Lib;

namespace AEOperatingSystemLogInRequestLauncher
{
    /// <summary>
    /// Settings are read through these delegates on every call, from the agent's encrypted
    /// settings under HKLM\SOFTWARE\ValnoRio.
    /// </summary>
    public class State
    {
        public Func<string> GetAuthToken;
        public Func<string> GetComputerId;
        public Func<string> GetOfflinePublicKey;
        public Func<string> GetDiagnosticLoggingOutputDirectory;
        public Func<bool> IsLocalDiagnosticLoggingEnabled;

        public State()
        {
            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            var store = new EncryptedRegistrySettings(Registry.LocalMachine, @"SOFTWARE\ValnoRio", "Settings",
                encryption.DecryptString, encryption.EncryptString,
                ObjectOperations.ObjectGetValue, ObjectOperations.ObjectSetValue, ObjectOperations.ObjectToString);

            GetAuthToken = () => QuaroMex.Lib.State.GetAuthToken(encryption.DecryptString);
            GetComputerId = () => QuaroMex.Lib.State.GetComputerId(encryption.DecryptString);
            GetOfflinePublicKey = () => QuaroMex.Lib.State.GetOfflinePublicKey(encryption.DecryptString);
            GetDiagnosticLoggingOutputDirectory = () =>
                QuaroMex.Lib.State.GetDiagnosticLoggingOutputDirectory(
                    ObjectOperations.ObjectToString(store.Get("DiagnosticLoggingOutputDirectory")),
                    AppDomain.CurrentDomain.BaseDirectory);
            IsLocalDiagnosticLoggingEnabled = QuaroMex.Lib.State.IsLocalDiagnosticLoggingEnabled;
        }
    }
}
