/*
 * Persists an agent's configuration and status in the HKLM registry under SOFTWARE\ValnoRio, using
 * static methods that open the key, make one change and close it again. Most setters share one
 * read-modify-write cycle: read the encrypted "Settings" string, decrypt it with a caller-supplied
 * delegate, deserialize it into a Settings object (or start from a fresh one when the value is
 * missing or empty), change one property, then serialize, encrypt and write back the whole blob.
 * Getters read the same blob without write access and fall back to fixed defaults when it is
 * empty. Status values go unencrypted into the AgentStatus subkey. The auto-blocker and
 * admin-login data go into their own encrypted values. The two Migrate methods are guarded, so
 * rerunning them changes nothing once they have done their work.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json;
using TalroNia.Lib;
using Newtonsoft.Json.Linq;
using QuaroMex.Entities;
using static QuaroMex.Lib.State;

namespace TalroNia.Lib
{
    using Settings = QuaroMex.Lib.State.Settings;

    /// <summary>
    /// Keeps the agent's configuration and status under HKLM\SOFTWARE\ValnoRio. Most settings live
    /// in one encrypted JSON value, "Settings", and each setter rewrites that whole value.
    /// </summary>
    public class State
    {
        /// <summary>
        /// Stores the path as a plain, unencrypted string value. OpenSubKey does not create keys,
        /// so SOFTWARE\ValnoRio must already exist, and a null path makes RegistryKey.SetValue
        /// throw ArgumentNullException.
        /// </summary>
        public static void SetCommonDataPath(string path)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            OurKey.SetValue("CommonDataPath", path);
            OurKey.Close();
        }
        /// <summary>
        /// Writes the list as plain JSON, unencrypted and outside the Settings blob, replacing any
        /// earlier ActiveUsersInfo value in full. An empty list is stored as "[]".
        /// </summary>
        public static void SetActiveUsers(List<ActiveUser> activeUsers)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string json = JsonConvert.SerializeObject(activeUsers);
            OurKey.SetValue("ActiveUsersInfo", json);
            OurKey.Close();
        }
        // Mark the timestamp of agent's most recent check in with the Service. 
        //  Written to SOFTWARE\ValnoRio\AgentStatus\LastCheckedInAt.
        public static void SetLastCheckedInAt()
        {
            // CreateSubKey opens AgentStatus or creates it if it is missing, so this works even
            // before the subkey exists. The using block disposes the key even if SetValue throws.
            using (var agentStatusKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ValnoRio\\AgentStatus", true))
            {
                // The time comes from UtcNow, so the literal trailing Z matches the clock used. It
                // is stored as a string value, not as a registry date or number.
                agentStatusKey.SetValue("LastCheckedInAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            }
        }
        /// <summary>
        /// Records a full status snapshot in the AgentStatus subkey, overwriting every field on
        /// each call, and stamps LastStateReportedAt in the same UTC format as SetLastCheckedInAt.
        /// </summary>
        public static void WriteAgentStatusToRegistry(string elevationMode, bool uacEnabled, bool removeAdminPrivilegesEnabled,
            bool technicianModeEnabled, string blockerMode, string agentVersion, bool isEnabled)
        {
            using (var agentStatusKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ValnoRio\\AgentStatus", true))
            {
                // Null strings are written as empty strings, because RegistryKey.SetValue throws
                // on a null value.
                agentStatusKey.SetValue("ElevationMode", elevationMode ?? "");
                // Booleans go in as DWORD 1 or 0 rather than as "True"/"False" text.
                agentStatusKey.SetValue("UACEnabled", uacEnabled ? 1 : 0, RegistryValueKind.DWord);
                agentStatusKey.SetValue("RemoveAdminPrivilegesEnabled", removeAdminPrivilegesEnabled ? 1 : 0, RegistryValueKind.DWord);
                agentStatusKey.SetValue("TechnicianModeEnabled", technicianModeEnabled ? 1 : 0, RegistryValueKind.DWord);
                agentStatusKey.SetValue("BlockerMode", blockerMode ?? "");
                agentStatusKey.SetValue("AgentVersion", agentVersion ?? "");
                agentStatusKey.SetValue("IsEnabled", isEnabled ? 1 : 0, RegistryValueKind.DWord);
                agentStatusKey.SetValue("LastStateReportedAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            }
        }
        /// <summary>
        /// First of the blob setters, all of which follow this same pattern. EncryptString and
        /// DecryptString must be inverses of each other, or the next reader will fail to parse the
        /// blob. Every other field keeps the value that was read. JSON members that Settings does
        /// not declare are dropped, because deserialization ignores them by default and the whole
        /// blob is rewritten.
        /// </summary>
        public static void SetAdminUserPrefix(Func<string, string> DecryptString, Func<string, string> EncryptString, string value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            // GetValue returns null when the value is absent, and ?. carries that null through, so
            // both a missing and an empty value take the new Settings() path.
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            // A blob that fails to decrypt or parse throws here, before anything is written, so
            // the stored value stays as it was.
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.AdminUserPrefix = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        public static void SetAdminUserSuffix(Func<string, string> DecryptString, Func<string, string> EncryptString, string value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.AdminUserSuffix = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        public static void SetAlertTitleMspName(Func<string, string> DecryptString, Func<string, string> EncryptString, string value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.AlertTitleMspName = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// The token is kept inside the encrypted blob, like any other field, not as a separate
        /// registry value.
        /// </summary>
        public static void SetAuthToken(Func<string, string> DecryptString, Func<string, string> EncryptString, string value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.AuthToken = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// Stores the connection state as its mapped string, not as the enum number.
        /// </summary>
        public static void SetConnectionState(Func<string, string> DecryptString, Func<string, string> EncryptString, CONNECTION_STATE value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            string connectionState;
            // If the enum value has no entry in CONNECTION_STATE_TO_STRING_MAP, TryGetValue leaves
            // connectionState null, and null is what ConnectionState receives; the lookup result
            // is not checked.
            CONNECTION_STATE_TO_STRING_MAP.TryGetValue(value, out connectionState);
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.ConnectionState = connectionState;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// Calls the supplied delegate with Offline. The parameter shadows the static
        /// SetConnectionState of the same name, so this method reaches the registry only through
        /// whatever delegate the caller passes.
        /// </summary>
        public static void SetConnectionStateOffline(Action<CONNECTION_STATE> SetConnectionState)
        {
            SetConnectionState(CONNECTION_STATE.Offline);
        }
        /// <summary>
        /// Mirror of SetConnectionStateOffline, passing Online.
        /// </summary>
        public static void SetConnectionStateOnline(Action<CONNECTION_STATE> SetConnectionState)
        {
            SetConnectionState(CONNECTION_STATE.Online);
        }
        public static void SetCredentialInputMessageTitleOverride(Func<string, string> DecryptString, Func<string, string> EncryptString, string value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.CredentialInputMessageTitleOverride = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        public static void SetCredentialInputMessageOverride(Func<string, string> DecryptString, Func<string, string> EncryptString, string value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.CredentialInputMessageOverride = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// Boolean settings are stored as JSON booleans inside the encrypted blob, unlike the DWORD
        /// flags in AgentStatus.
        /// </summary>
        public static void SetIsUACLoadingOverlayEnabled(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.IsUACLoadingOverlayEnabled = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        public static void SetIsSystemElevationFallbackEnabled(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.IsSystemElevationFallbackEnabled = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        public static void SetIsUserElevationPasswordStorageEnabled(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.IsUserElevationPasswordStorageEnabled = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        public static void SetRemoveAdminPrivileges(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.RemoveAdminPrivileges = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// The list is serialized immediately, so later changes to the caller's list are not
        /// persisted. It replaces the stored list rather than merging with it.
        /// </summary>
        public static void SetExcludedAdminUsers(Func<string, string> DecryptString, Func<string, string> EncryptString, List<string> value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.ExcludedAdminUsers = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        public static void SetTechnicianModeAuthType(Func<string, string> DecryptString, Func<string, string> EncryptString, string value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.TechnicianModeAuthType = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// No range check is made; any int, including zero or a negative number, is stored as
        /// given. The same holds for the other int setters.
        /// </summary>
        public static void SetUACAgentPasswordInsertionRetryIntervalOverride(Func<string, string> DecryptString, Func<string, string> EncryptString, int value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.UACAgentPasswordInsertionRetryIntervalOverride = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        public static void SetUACAgentPasswordInsertionRetryCountOverride(Func<string, string> DecryptString, Func<string, string> EncryptString, int value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.UACAgentPasswordInsertionRetryCountOverride = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        public static void SetTechnicianModeTimeoutInterval(Func<string, string> DecryptString, Func<string, string> EncryptString, int value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.TechnicianModeTimeoutInterval = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// The value is read back by GetOriginalDisablePasswordRevealValue.
        /// </summary>
        public static void SetOriginalDisablePasswordRevealValue(Func<string, string> DecryptString, Func<string, string> EncryptString, int value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.OriginalDisablePasswordRevealValue = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// Opens the key read-only and closes it before decrypting. Returns 0 when the blob is
        /// missing or empty. Otherwise it returns the field's deserialized value, even if that
        /// field was never set.
        /// </summary>
        public static int GetOriginalDisablePasswordRevealValue(Func<string, string> DecryptString)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            OurKey.Close();
            if (string.IsNullOrEmpty(settingsValue))
            {
                return 0;
            }
            return JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue)).OriginalDisablePasswordRevealValue;
        }
        public static void SetOriginalEnumerateAdminsValue(Func<string, string> DecryptString, Func<string, string> EncryptString, int value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.OriginalEnumerateAdminsValue = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// Same read path, but the fallback for a missing or empty blob is 1, not 0. An existing
        /// blob that lacks this field still yields whatever Settings deserializes for it, not 1.
        /// </summary>
        public static int GetOriginalEnumerateAdminsValue(Func<string, string> DecryptString)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            OurKey.Close();
            if (string.IsNullOrEmpty(settingsValue))
            {
                return 1;
            }
            return JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue)).OriginalEnumerateAdminsValue;
        }
        public static void SetIsEnabled(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.IsEnabled = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// Works on a Settings string the caller has already read, so it does no registry access.
        /// Returns -1 when the string is null or empty, when the blob has no UpdatedAt map, or when
        /// name is not a key. For example, a map {"AuthToken": 42} gives 42 for "AuthToken" and -1
        /// for "IsEnabled".
        /// </summary>
        public static long GetUpdatedAt(Func<string, string> DecryptString, string settingsValue, string name)
        {
            if (string.IsNullOrEmpty(settingsValue))
            {
                return -1L;
            }
            Settings settings = JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            long updatedAt;
            if (settings.UpdatedAt != null && settings.UpdatedAt.TryGetValue(name, out updatedAt))
            {
                return updatedAt;
            }
            return -1L;
        }
        /// <summary>
        /// Also does no registry access. It decrypts the given string (or starts from new
        /// Settings() when it is empty), lets change edit UpdatedAt in place, and returns the
        /// re-encrypted blob. Nothing is stored unless the caller writes the result back.
        /// </summary>
        public static string ChangeUpdatedAt(Func<string, string> DecryptString, Func<string, string> EncryptString, string settingsValue, Action<Dictionary<string, long>> change)
        {
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            // Creating the map first means change never receives null, even for a blob in which
            // UpdatedAt was never set.
            if (settings.UpdatedAt == null)
            {
                settings.UpdatedAt = new Dictionary<string, long>();
            }
            change(settings.UpdatedAt);
            return EncryptString(JsonConvert.SerializeObject(settings));
        }
        /// <summary>
        /// Validates the configuration and stores it as its own encrypted value, separate from
        /// Settings, so no decrypt delegate is needed.
        /// </summary>
        public static void SetAutoBlockerConfiguration(Func<string, string> EncryptString, AutoBlockerConfiguration newAutoBlockerConfiguration)
        {
            // Null is rejected with an ApplicationException rather than stored.
            if (newAutoBlockerConfiguration == null)
            {
                throw new ApplicationException("AutoBlockerConfiguration cannot be null");
            }
            // A missing Mode defaults to the Disabled name. This assigns to the caller's object,
            // so the caller sees the change too.
            if (newAutoBlockerConfiguration.Mode == null)
            {
                newAutoBlockerConfiguration.Mode = AutoBlockerExecutionMode.Disabled.ToString();
            }
            // Mode must be a key of STRING_TO_AUTO_BLOCKER_MODE_MAP, or the method throws with the
            // offending text. Both checks run before the key is opened, so a rejected
            // configuration leaves the registry untouched.
            if (!STRING_TO_AUTO_BLOCKER_MODE_MAP.ContainsKey(newAutoBlockerConfiguration.Mode))
            {
                throw new ApplicationException("Invalid AutoBlocker Mode (" + newAutoBlockerConfiguration.Mode + ")");
            }
            string encrypted = EncryptString(JsonConvert.SerializeObject(newAutoBlockerConfiguration));
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            OurKey.SetValue("AutoBlockerConfiguration", encrypted);
            OurKey.Close();
        }
        /// <summary>
        /// Copies AgentMode into ElevationMode when only AgentMode is set, and writes only in that
        /// case. A missing or empty blob, a null AgentMode, or an ElevationMode that is already
        /// present leaves the stored value as it is.
        /// </summary>
        public static void MigrateAgentModeToElevationMode(Func<string, string> DecryptString, Func<string, string> EncryptString)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            if (!string.IsNullOrEmpty(settingsValue))
            {
                Settings settings = JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
                if (settings.AgentMode != null && settings.ElevationMode == null)
                {
                    // AgentMode is left in place; only ElevationMode is filled in.
                    settings.ElevationMode = settings.AgentMode;
                    OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
                }
            }
            OurKey.Close();
        }
        /// <summary>
        /// Read-only lookup that returns 0 when the blob is missing or empty.
        /// </summary>
        public static int GetUnknownCertificatesReportingLimit(Func<string, string> DecryptString)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            OurKey.Close();
            if (string.IsNullOrEmpty(settingsValue))
            {
                return 0;
            }
            return JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue)).UnknownCertificatesReportingLimit;
        }
        public static void SetUnknownCertificatesReportingLimit(Func<string, string> DecryptString, Func<string, string> EncryptString, int value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.UnknownCertificatesReportingLimit = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// Same shape as GetUnknownCertificatesReportingLimit, with 0 as the fallback for a missing
        /// or empty blob.
        /// </summary>
        public static int GetDisallowedCertificatesReportingLimit(Func<string, string> DecryptString)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            OurKey.Close();
            if (string.IsNullOrEmpty(settingsValue))
            {
                return 0;
            }
            return JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue)).DisallowedCertificatesReportingLimit;
        }
        public static void SetDisallowedCertificatesReportingLimit(Func<string, string> DecryptString, Func<string, string> EncryptString, int value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.DisallowedCertificatesReportingLimit = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        public static void SetWindowsEventLoggingEnabled(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            Settings settings = string.IsNullOrEmpty(settingsValue) ? new Settings() : JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
            settings.WindowsEventLoggingEnabled = value;
            OurKey.SetValue("Settings", EncryptString(JsonConvert.SerializeObject(settings)));
            OurKey.Close();
        }
        /// <summary>
        /// Seeds a separate AdminLoginSettings value once. It holds a Settings object with only
        /// ProfilesToDelete and EnableFirstLogonAnimation copied from the main blob, and every
        /// other field keeps the Settings defaults. Neither field is removed from the main Settings
        /// blob.
        /// </summary>
        public static void MigrateCredentialProviderSettings(Func<string, string> DecryptString, Func<string, string> EncryptString)
        {
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string settingsValue = OurKey.GetValue("Settings")?.ToString();
            // Once AdminLoginSettings holds any text, this check skips the whole body, so later
            // calls never overwrite it.
            if (string.IsNullOrEmpty(OurKey.GetValue("AdminLoginSettings")?.ToString()))
            {
                Settings adminLoginSettings;
                if (!string.IsNullOrEmpty(settingsValue))
                {
                    Settings settings = JsonConvert.DeserializeObject<Settings>(DecryptString(settingsValue));
                    adminLoginSettings = new Settings
                    {
                        ProfilesToDelete = settings.ProfilesToDelete,
                        EnableFirstLogonAnimation = settings.EnableFirstLogonAnimation
                    };
                }
                else
                {
                    // With no main blob, a default Settings is still written, so the guard above
                    // skips on the next run.
                    adminLoginSettings = new Settings();
                }
                // Encrypted with the same delegate as Settings, so whatever reads it must decrypt
                // it the same way.
                OurKey.SetValue("AdminLoginSettings", EncryptString(JsonConvert.SerializeObject(adminLoginSettings)));
            }
            OurKey.Close();
        }
    }
}
