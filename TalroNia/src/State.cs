/*
 * Holds this program's persisted settings as delegate fields that the constructor wires to the
 * shared QuaroMex.Lib.State functions or to the program's own Lib.State, most of them given the
 * same encryption object's DecryptString and EncryptString so values are stored encrypted. A few
 * settings go instead through an EncryptedRegistrySettings store over the Settings value under the
 * program's HKLM key, and the update-time dictionary lives in that same value, read and rewritten
 * whole by the UpdatedAt methods. The auto-blocker configuration has its own registry value,
 * technician mode is routed through a TechnicianModeAuthority that mirrors it to the registry, and
 * the realtime events key is kept only in memory behind a lock.
 */
using System;
using QuaroMex.Lib;
using System.Collections.Generic;
using QuaroMex.Entities;
using QuaroMex.Adapters.Storage;

namespace TalroNia
{
    public partial class State
    {
        public Action<string> SetCommonDataPath;
        public Func<List<ActiveUser>> GetActiveUsers;
        public Action<List<ActiveUser>> SetActiveUsers;
        public Func<QuaroMex.Lib.State.ELEVATION_MODE> GetElevationMode;
        public Action<QuaroMex.Lib.State.ELEVATION_MODE> SetElevationMode;
        public TalroNia.Lib.TechnicianModeAuthority TechnicianMode;
        public Func<bool> GetTechnicianMode ;
        public Action<bool, string> SetTechnicianMode ;
        public Action ClearTechnicianModeCopy ;
        public Func<AutoBlockerExecutionMode> GetAutoBlockerMode;
        public Func<string, bool> SetAutoBlockerMode;
        public Action<string> SetAdminUserPrefix;
        public Action<string> SetAdminUserSuffix;
        public Func<string> GetAdminUserPrefix;
        public Func<string> GetAdminUserSuffix;
        public Action<string> SetAlertTitleMspName;
        public Func<bool> GetAreLocalTempRequestsDenied;
        public Action<bool> SetAreLocalTempRequestsDenied;
        public Func<string> GetAuthToken;
        public Action<string> SetAuthToken;
        public Func<string> GetComputerId;
        public Action<string> SetComputerId;
        public Func<QuaroMex.Lib.State.CONNECTION_STATE> GetConnectionState;
        public Func<bool> IsOnline ;
        public Action<QuaroMex.Lib.State.CONNECTION_STATE> SetConnectionState ;
        public Action SetConnectionStateOffline ;
        public Action SetConnectionStateOnline ;
        public Action<string> SetCredentialInputMessageTitleOverride ;
        public Action<string> SetCredentialInputMessageOverride ;
        public Func<bool> GetRemoveAdminPrivileges ;
        public Action<bool> SetRemoveAdminPrivileges ;
        public Action<List<string>> SetExcludedAdminUsers ;
        public Func<bool> IsLocalDiagnosticLoggingEnabled ;
        public Func<bool> GetIsUACLoadingOverlayEnabled ;
        public Action<bool> SetIsUACLoadingOverlayEnabled ;
        public Func<bool> GetIsErrorReportingEnabled ;
        public Action<bool> SetIsErrorReportingEnabled ;
        public Action<bool> SetIsSystemElevationFallbackEnabled ;
        public Action<bool> SetIsUserElevationPasswordStorageEnabled ;
        public Action<bool> SetIsTechnicianModeHotkeyEnabled ;
        public Func<List<QuaroMex.Lib.State.OneTimeApproval>> GetOneTimeApprovals ;
        public Action<List<QuaroMex.Lib.State.OneTimeApproval>> SetOneTimeApprovals ;
        public Func<List<QuaroMex.Entities.Rule>> GetRules ;
        public Action<List<QuaroMex.Entities.Rule>> SetRules ;
        public Func<QuaroMex.Lib.State.TECHNICIAN_MODE_AUTH_TYPE> GetTechnicianModeAuthType ;
        public Action<string> SetTechnicianModeAuthType ;
        public Action<int> SetUACAgentPasswordInsertionRetryIntervalOverride ;
        public Action<int> SetUACAgentPasswordInsertionRetryCountOverride ;
        public Action<int> SetTechnicianModeTimeoutInterval ;
        public Func<int> GetOriginalDisablePasswordRevealValue ;
        public Action<int> SetOriginalDisablePasswordRevealValue ;
        public Func<int> GetOriginalEnumerateAdminsValue ;
        public Action<int> SetOriginalEnumerateAdminsValue ;
        public Action<bool> SetIsEnabled ;
        public Func<bool> IsEnabled ;
        public Action<string> SetOfflinePublicKey ;
        public Func<int> GetUnknownCertificatesReportingLimit;
        public Action<int> SetUnknownCertificatesReportingLimit;
        public Func<int> GetDisallowedCertificatesReportingLimit;
        public Action<int> SetDisallowedCertificatesReportingLimit;
        public Func<bool> GetWindowsEventLoggingEnabled ;
        public Action<bool> SetWindowsEventLoggingEnabled ;
        public Func<string> GetSquareLogoUrl ;
        public Action<string> SetSquareLogoUrl ;
        public Func<string> GetDiagnosticLoggingOutputDirectory ;
        public Action<string> SetDiagnosticLoggingOutputDirectory ;
        public Func<AutoBlockerConfiguration> GetAutoBlockerConfiguration ;
        public Action<AutoBlockerConfiguration> SetAutoBlockerConfiguration ;
        public Action<OperatingSystemLogInRequestsConfiguration> SetOperatingSystemLogInRequestsConfiguration ;
        /// <summary>
        /// Guards only encryptedRealtimeEventsApiKey; it is created in the constructor before the
        /// two delegates that lock on it.
        /// </summary>
        private readonly object _encryptedRealtimeEventsApiKeyLock;
        /// <summary>
        /// Held in memory only; null until SetEncryptedRealtimeEventsApiKey is called, and this
        /// class never writes it to the registry.
        /// </summary>
        private string encryptedRealtimeEventsApiKey;
        /// <summary>
        /// One instance shared by every delegate and by the UpdatedAt methods, so each stored value
        /// is read back with the same decrypt function it was written with.
        /// </summary>
        private readonly QuaroMex.Adapters.Encryption.IPort encryption;

        /// <summary>
        /// A read-modify-write of the whole dictionary: SetUpdatedAt("Rules", 42) sets the entry
        /// for "Rules" to 42, and calling it again with the same name overwrites that entry rather
        /// than adding one.
        /// </summary>
        public void SetUpdatedAt(string name, long value) => 
            ChangeUpdatedAt(updatedAt => updatedAt[name] = value);

        /// <summary>
        /// Empties the dictionary and writes it back, so afterwards GetUpdatedAt finds no name
        /// stored.
        /// </summary>
        public void ClearUpdatedAt() =>
            ChangeUpdatedAt(updatedAt => updatedAt.Clear());

        /// <summary>
        /// -1 when no time is stored for the name.
        /// </summary>
        public long GetUpdatedAt(string name)
        {
            // Opens the key read-only and expects it to exist, since OpenSubKey returns null for a
            // missing key; the Settings value, which may be null, is handed encrypted to the
            // library to decrypt and search.
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio"))
                return Lib.State.GetUpdatedAt(encryption.DecryptString, key.GetValue("Settings")?.ToString(), name);
        }

        /// <summary>
        /// The change runs on the decrypted dictionary inside Lib.State.ChangeUpdatedAt, and the
        /// re-encrypted result replaces the whole Settings value, the same value the Store in the
        /// constructor reads and writes.
        /// </summary>
        private void ChangeUpdatedAt(Action<Dictionary<string, long>> change)
        {
            // Opened writable, so this needs write rights on HKLM; unlike CreateSubKey, OpenSubKey
            // does not create a missing key.
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true))
                key.SetValue("Settings", Lib.State.ChangeUpdatedAt(encryption.DecryptString, encryption.EncryptString, key.GetValue("Settings")?.ToString(), change));
        }

        public Action<string> SetCertificateAuthorityMode;
        public Action<TechnicianModeSession> SetTechnicianModeSession;
        public Func<TechnicianModeSession> GetTechnicianModeSession;
        public Action DeleteTechnicianModeSession;
        public Action MigrateCredentialProviderSettings;
        public Action MigrateAgentModeToElevationMode;
        public Action SetLastCheckedInAt;
        public Action<string, bool, bool, bool, string, string, bool> WriteAgentStatusToRegistry;
        public Func<string> GetEncryptedRealtimeEventsApiKey;
        public Action<string> SetEncryptedRealtimeEventsApiKey;

        /// <summary>
        /// Order matters here: encryption and Store are set first because later delegates use them,
        /// and TechnicianMode is built before the delegates that bind its methods directly.
        /// </summary>
        public State() {
            {
                encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
                // Wraps the Settings registry value with the shared encryptor and the
                // ObjectOperations converters; only the settings below that call Store.Get or
                // Store.Set use it.
                EncryptedRegistrySettings Store = new EncryptedRegistrySettings(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\ValnoRio", "Settings", encryption.DecryptString, encryption.EncryptString, ObjectOperations.ObjectGetValue, ObjectOperations.ObjectSetValue, ObjectOperations.ObjectToString);

                SetCommonDataPath = path => Lib.State.SetCommonDataPath(path);
                GetActiveUsers = () => QuaroMex.Lib.State.GetActiveUsers();
                SetActiveUsers = activeUsers => Lib.State.SetActiveUsers(activeUsers);
                GetElevationMode = () => QuaroMex.Lib.State.GetElevationMode(encryption.DecryptString);
                SetElevationMode = value => QuaroMex.Lib.State.SetElevationMode(encryption.DecryptString, encryption.EncryptString, value);
                // The authority gets a session lookup by id through TechnicianModeSessions, a
                // callback that logs each mode change with who made it, and two writers that
                // mirror the mode and the session into the registry.
                TechnicianMode = new TalroNia.Lib.TechnicianModeAuthority(
                    id => Core.GetCore().TechnicianModeSessions.GetById(id),
                    (technicianMode, changedBy) =>
                    {
                        Core.GetCore().EventLogging.TechnicianModeChanged(technicianMode, changedBy);
                    },
                    // The registry keeps a copy of the mode and the session for the other programs.
                    technicianMode => QuaroMex.Lib.State.SetTechnicianMode(encryption.DecryptString, encryption.EncryptString, technicianMode),
                    session =>
                    {
                        // A null session deletes the stored copy instead of writing an empty one;
                        // a non-null session is encrypted and written.
                        if (session == null) QuaroMex.Lib.State.DeleteTechnicianModeSession();
                        else QuaroMex.Lib.State.SetTechnicianModeSession(encryption.EncryptString, session);
                    }
                );
                // Reads from the authority object, not from the registry copy.
                GetTechnicianMode = () => TechnicianMode.IsEnabled;
                // A method group bound to the TechnicianMode instance that exists at this point;
                // assigning a new object to TechnicianMode later would not change what this
                // delegate calls.
                SetTechnicianMode = TechnicianMode.SetEnabled;
                // Goes straight to the shared library on the registry copy, not through
                // TechnicianMode.
                ClearTechnicianModeCopy = () => QuaroMex.Lib.State.ClearTechnicianMode(encryption.DecryptString, encryption.EncryptString);
                GetConnectionState = () => QuaroMex.Lib.State.GetConnectionState(encryption.DecryptString);
                // Given the GetConnectionState delegate, so each call reads and decrypts the
                // stored state again.
                IsOnline = () => QuaroMex.Lib.State.IsOnline(GetConnectionState);
                SetConnectionState = value => Lib.State.SetConnectionState(encryption.DecryptString, encryption.EncryptString, value);
                // Both shortcuts call through the SetConnectionState field, so they use the same
                // encrypted write.
                SetConnectionStateOffline = () => Lib.State.SetConnectionStateOffline(SetConnectionState);
                SetConnectionStateOnline = () => Lib.State.SetConnectionStateOnline(SetConnectionState);
                SetExcludedAdminUsers = value => Lib.State.SetExcludedAdminUsers(encryption.DecryptString, encryption.EncryptString, value);
                // Bound as a method group with no decrypt function, unlike the getters around it.
                IsLocalDiagnosticLoggingEnabled = QuaroMex.Lib.State.IsLocalDiagnosticLoggingEnabled;
                GetIsUACLoadingOverlayEnabled = () => QuaroMex.Lib.State.GetIsUACLoadingOverlayEnabled(encryption.DecryptString);
                SetIsUACLoadingOverlayEnabled = value => Lib.State.SetIsUACLoadingOverlayEnabled(encryption.DecryptString, encryption.EncryptString, value);
                GetRules = () => QuaroMex.Lib.State.GetRules(encryption.DecryptString);
                SetRules = value => QuaroMex.Lib.State.SetRules(encryption.DecryptString, encryption.EncryptString, value);
                GetTechnicianModeAuthType = () => QuaroMex.Lib.State.GetTechnicianModeAuthType(encryption.DecryptString);
                SetTechnicianModeAuthType = value => Lib.State.SetTechnicianModeAuthType(encryption.DecryptString, encryption.EncryptString, value);
                SetTechnicianModeTimeoutInterval = value => Lib.State.SetTechnicianModeTimeoutInterval(encryption.DecryptString, encryption.EncryptString, value);
                GetOriginalDisablePasswordRevealValue = () => Lib.State.GetOriginalDisablePasswordRevealValue(encryption.DecryptString);
                SetOriginalDisablePasswordRevealValue = value => Lib.State.SetOriginalDisablePasswordRevealValue(encryption.DecryptString, encryption.EncryptString, value);
                GetOriginalEnumerateAdminsValue = () => Lib.State.GetOriginalEnumerateAdminsValue(encryption.DecryptString);
                SetOriginalEnumerateAdminsValue = value => Lib.State.SetOriginalEnumerateAdminsValue(encryption.DecryptString, encryption.EncryptString, value);
                SetIsEnabled = value => Lib.State.SetIsEnabled(encryption.DecryptString, encryption.EncryptString, value);
                IsEnabled = () => QuaroMex.Lib.State.IsEnabled(encryption.DecryptString);
                SetOfflinePublicKey = value => QuaroMex.Lib.State.SetOfflinePublicKey(encryption.DecryptString, encryption.EncryptString, value);
                GetUnknownCertificatesReportingLimit = () => Lib.State.GetUnknownCertificatesReportingLimit(encryption.DecryptString);
                SetUnknownCertificatesReportingLimit = value => Lib.State.SetUnknownCertificatesReportingLimit(encryption.DecryptString, encryption.EncryptString, value);
                GetDisallowedCertificatesReportingLimit = () => Lib.State.GetDisallowedCertificatesReportingLimit(encryption.DecryptString);
                SetDisallowedCertificatesReportingLimit = value => Lib.State.SetDisallowedCertificatesReportingLimit(encryption.DecryptString, encryption.EncryptString, value);
                GetAutoBlockerMode = () => QuaroMex.Lib.State.GetAutoBlockerMode(encryption.DecryptString);
                SetAutoBlockerMode = value => QuaroMex.Lib.State.SetAutoBlockerMode(encryption.DecryptString, encryption.EncryptString, value);
                SetAdminUserPrefix = value => Lib.State.SetAdminUserPrefix(encryption.DecryptString, encryption.EncryptString, value);
                SetAdminUserSuffix = value => Lib.State.SetAdminUserSuffix(encryption.DecryptString, encryption.EncryptString, value);
                GetAdminUserPrefix = () => QuaroMex.Lib.State.GetAdminUserPrefix(encryption.DecryptString);
                GetAdminUserSuffix = () => QuaroMex.Lib.State.GetAdminUserSuffix(encryption.DecryptString);
                SetAlertTitleMspName = value => Lib.State.SetAlertTitleMspName(encryption.DecryptString, encryption.EncryptString, value);
                GetAreLocalTempRequestsDenied = () => QuaroMex.Lib.State.GetAreLocalTempRequestsDenied(encryption.DecryptString);
                SetAreLocalTempRequestsDenied = value => QuaroMex.Lib.State.SetAreLocalTempRequestsDenied(encryption.DecryptString, encryption.EncryptString, value);
                GetAuthToken = () => QuaroMex.Lib.State.GetAuthToken(encryption.DecryptString);
                SetAuthToken = value => Lib.State.SetAuthToken(encryption.DecryptString, encryption.EncryptString, value);
                GetComputerId = () => QuaroMex.Lib.State.GetComputerId(encryption.DecryptString);
                SetComputerId = value => QuaroMex.Lib.State.SetComputerId(encryption.DecryptString, encryption.EncryptString, value);
                SetCredentialInputMessageTitleOverride = value => Lib.State.SetCredentialInputMessageTitleOverride(encryption.DecryptString, encryption.EncryptString, value);
                SetCredentialInputMessageOverride = value => Lib.State.SetCredentialInputMessageOverride(encryption.DecryptString, encryption.EncryptString, value);
                GetRemoveAdminPrivileges = () => QuaroMex.Lib.State.GetRemoveAdminPrivileges(encryption.DecryptString);
                SetRemoveAdminPrivileges = value => Lib.State.SetRemoveAdminPrivileges(encryption.DecryptString, encryption.EncryptString, value);
                SetIsErrorReportingEnabled = value => QuaroMex.Lib.State.SetIsErrorReportingEnabled(encryption.DecryptString, encryption.EncryptString, value);
                GetIsErrorReportingEnabled = () => QuaroMex.Lib.State.GetIsErrorReportingEnabled(encryption.DecryptString);
                SetIsSystemElevationFallbackEnabled = value => Lib.State.SetIsSystemElevationFallbackEnabled(encryption.DecryptString, encryption.EncryptString, value);
                SetIsUserElevationPasswordStorageEnabled = value => Lib.State.SetIsUserElevationPasswordStorageEnabled(encryption.DecryptString, encryption.EncryptString, value);
                SetIsTechnicianModeHotkeyEnabled = value => QuaroMex.Lib.State.SetIsTechnicianModeHotkeyEnabled(encryption.DecryptString, encryption.EncryptString, value);
                GetOneTimeApprovals = () => QuaroMex.Lib.State.GetOneTimeApprovals(encryption.DecryptString);
                SetOneTimeApprovals = value => QuaroMex.Lib.State.SetOneTimeApprovals(encryption.DecryptString, encryption.EncryptString, value);
                SetUACAgentPasswordInsertionRetryIntervalOverride = value => Lib.State.SetUACAgentPasswordInsertionRetryIntervalOverride(encryption.DecryptString, encryption.EncryptString, value);
                SetUACAgentPasswordInsertionRetryCountOverride = value => Lib.State.SetUACAgentPasswordInsertionRetryCountOverride(encryption.DecryptString, encryption.EncryptString, value);
                GetWindowsEventLoggingEnabled = () => QuaroMex.Lib.State.GetWindowsEventLoggingEnabled(encryption.DecryptString);
                SetWindowsEventLoggingEnabled = value => Lib.State.SetWindowsEventLoggingEnabled(encryption.DecryptString, encryption.EncryptString, value);
                // ObjectToString turns the stored object into a string;
                // SettingsConfiguration.HasSquareLogo treats a null or empty result as meaning no
                // logo is expected.
                GetSquareLogoUrl = () => QuaroMex.Lib.ObjectOperations.ObjectToString(Store.Get("SquareLogoUrl"));
                SetSquareLogoUrl = value => Store.Set("SquareLogoUrl", value);
                GetDiagnosticLoggingOutputDirectory = () =>
                {
                    // The stored directory is passed together with the application's base
                    // directory, and the shared library returns the path the diagnostic logs then
                    // use.
                    return QuaroMex.Lib.State.GetDiagnosticLoggingOutputDirectory(QuaroMex.Lib.ObjectOperations.ObjectToString(Store.Get("DiagnosticLoggingOutputDirectory")), System.AppDomain.CurrentDomain.BaseDirectory);
                };
                SetDiagnosticLoggingOutputDirectory = value => Store.Set("DiagnosticLoggingOutputDirectory", value);
                // Reads the stored value from HKLM\SOFTWARE\ValnoRio; OpenSubKey returns null when the key
                // is absent, and Close is skipped if GetValue throws.
                Func<string> readAutoBlockerConfiguration = () =>
                {
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
                    string value = key?.GetValue("AutoBlockerConfiguration")?.ToString();
                    key?.Close();
                    return value;
                };
                Action<string> writeAutoBlockerConfiguration = value =>
                {
                    // Opened writable, which requires rights to HKLM; the key is created here
                    // if it is missing.
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\ValnoRio");
                    key.SetValue("AutoBlockerConfiguration", value);
                    key.Close();
                };
                // Stored encrypted, as 011 and the shared library read it; an absent value reads as
                // a default configuration, and a save must pass back an object read here.
                GetAutoBlockerConfiguration = () => QuaroMex.Lib.State.GetAutoBlockerConfiguration(encryption.DecryptString, readAutoBlockerConfiguration);
                // Only EncryptString is passed, and GetAutoBlockerConfiguration is handed over so
                // the library can read the value currently stored before writing through
                // writeAutoBlockerConfiguration.
                SetAutoBlockerConfiguration = c => QuaroMex.Lib.State.SetAutoBlockerConfiguration(encryption.EncryptString, GetAutoBlockerConfiguration, writeAutoBlockerConfiguration, c);
                // A null mode is stored as an empty string, so the stored value is never null.
                SetCertificateAuthorityMode = mode => Store.Set("CertificateAuthorityMode", mode ?? "");
                SetOperatingSystemLogInRequestsConfiguration = operatingSystemLogInRequestsConfiguration =>
                {
                    // A null configuration is replaced by a new default object, so the Store never
                    // receives null under this name.
                    if (operatingSystemLogInRequestsConfiguration == null)
                        operatingSystemLogInRequestsConfiguration = new OperatingSystemLogInRequestsConfiguration();

                    Store.Set("OperatingSystemLogInRequestsConfiguration", operatingSystemLogInRequestsConfiguration);
                };
                // Bound like SetTechnicianMode, so session changes and mode changes reach the same
                // authority object built above.
                SetTechnicianModeSession = TechnicianMode.SetSession;
                // Never returns null: with no session, callers get a new empty
                // TechnicianModeSession, so a missing session and an empty one look the same to
                // them.
                GetTechnicianModeSession = () => TechnicianMode.Session ?? new TechnicianModeSession();
                // Passes null to the authority, the same value that the session writer given above
                // turns into a registry delete.
                DeleteTechnicianModeSession = () => TechnicianMode.SetSession(null);
                MigrateCredentialProviderSettings = () => Lib.State.MigrateCredentialProviderSettings(encryption.DecryptString, encryption.EncryptString);
                MigrateAgentModeToElevationMode = () => Lib.State.MigrateAgentModeToElevationMode(encryption.DecryptString, encryption.EncryptString);
                SetLastCheckedInAt = () => Lib.State.SetLastCheckedInAt();
                // Bound directly to the library method, so its seven arguments pass through
                // unchanged.
                WriteAgentStatusToRegistry = Lib.State.WriteAgentStatusToRegistry;
                // A readonly field can be set only in a constructor, so the lock is created here,
                // before the two delegates that use it.
                _encryptedRealtimeEventsApiKeyLock = new object();
                // The lock serialises reads and writes of the reference; the value is neither
                // decrypted nor checked here.
                GetEncryptedRealtimeEventsApiKey = () =>
                {
                    lock (_encryptedRealtimeEventsApiKeyLock)
                        return encryptedRealtimeEventsApiKey;
                };
                SetEncryptedRealtimeEventsApiKey = value =>
                {
                    lock (_encryptedRealtimeEventsApiKeyLock)
                        encryptedRealtimeEventsApiKey = value;
                };
            }
        }
    }
}
