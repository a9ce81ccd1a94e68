/*
 * Builds the agent's settings accessors as delegates that read their values only when invoked. The
 * constructor creates one encryption adapter and one encrypted registry store, and the lambdas
 * capture both. Each call to a getter runs Store.Get or the library call again, because this class
 * caches nothing.
 */
using System;
using AEDomainControllerAgent.Adapters.AsymmetricEncryption;
using AEDomainControllerAgent.Adapters.CertificateAuthorityStore;
using AEDomainControllerAgent.Adapters.DomainController;
using QuaroMex;
using QuaroMex.Lib;
using QuaroMex.Adapters.Encryption;
using QuaroMex.Adapters.Logging;
using QuaroMex.Adapters.Storage;

namespace AEDomainControllerAgent
{
    public class State
    {
        public Func<string> GetAuthToken;
        public Func<string> GetCertificateAuthorityMode;
        public Func<string> GetComputerId;

        public Func<string> GetDiagnosticLoggingOutputDirectory;

        public Func<bool> GetWindowsEventLoggingEnabled;

        public Func<bool> IsLocalDiagnosticLoggingEnabled;

        /// <summary>
        /// Starts at zero, and nothing in this class changes it.
        /// </summary>
        public int CredentialProviderFailedCount;

        public State()
        {
            // One adapter serves two uses: the store uses it to encrypt and decrypt values, and
            // GetComputerId uses its decrypt function.
            QuaroMex.Adapters.Encryption.IPort encryption = new DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);

            var Store = new EncryptedRegistrySettings(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\ValnoRio", "Settings",
                encryption.DecryptString, encryption.EncryptString,
                ObjectOperations.ObjectGetValue, ObjectOperations.ObjectSetValue, ObjectOperations.ObjectToString);

            // The as-cast gives null when the stored value is missing or is not a string, instead
            // of throwing.
            GetAuthToken = () => Store.Get("AuthToken") as string;

            // This goes through ObjectToString rather than an as-cast, so a non-string stored
            // value is converted instead of coming back null.
            GetCertificateAuthorityMode = () => ObjectOperations.ObjectToString(Store.Get("CertificateAuthorityMode"));

            // The computer ID is read through the library's state, not from Store, and only the
            // decrypt function is handed over.
            GetComputerId = () => QuaroMex.Lib.State.GetComputerId(encryption.DecryptString);

            GetDiagnosticLoggingOutputDirectory = () =>
            {
                var DiagnosticLoggingOutputDirectory = ObjectOperations.ObjectToString(
                    Store.Get("DiagnosticLoggingOutputDirectory"));

                // The registry value and the application base directory are both passed in, and
                // the library call decides which one is returned.
                return QuaroMex.Lib.State.GetDiagnosticLoggingOutputDirectory(
                    valueFromState: DiagnosticLoggingOutputDirectory,
                    fallbackValue: AppDomain.CurrentDomain.BaseDirectory);
            };

            GetWindowsEventLoggingEnabled = () =>
            {
                // Always returns false, and no setting is consulted.
                return false;
            };

            IsLocalDiagnosticLoggingEnabled = () =>
            {
                return QuaroMex.Lib.State.IsLocalDiagnosticLoggingEnabled();
            };
        }
    }
}
