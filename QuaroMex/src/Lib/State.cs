/*
 * Persists and reads the agent's state under the HKLM SOFTWARE\ValnoRio registry key. Many values
 * live in one encrypted JSON blob stored as the "Settings" value. Getters read that blob, decrypt
 * it with a delegate supplied by the caller, deserialize it into Settings, and return one field or
 * a fixed default when there is no record. Setters decrypt and deserialize the same way, change
 * one field, then serialize, encrypt and write the whole blob back. The auto-blocker configuration
 * sits in its own encrypted value and is saved under a system-wide named mutex, with an MD5
 * verifier rejecting stale writes; a few other values (active users, technician session,
 * diagnostic flags) are read directly.
 */
using ValnoRio.Util;
using ValnoRio.Util.Sandboxing;
using QuaroMex.Entities;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace QuaroMex.Lib
{
    /// <summary>
    /// Every member is static and nothing is cached, so each accessor reopens the registry and sees
    /// the value as it is at call time.
    /// </summary>
    public class State
    {
        public static string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// Audit is enum value 0, so it is what Dictionary.TryGetValue leaves in the out parameter
        /// when a stored string has no match.
        /// </summary>
        public enum ELEVATION_MODE
        {
            Audit,
            Policy,
            Live,
            TechnicianBypass
        }
        /// <summary>
        /// SetElevationMode and SetPreviousElevationMode use this map to produce the stored string.
        /// It must stay the exact inverse of the map below, or a mode written here would read back
        /// as Audit.
        /// </summary>
        public static Dictionary<ELEVATION_MODE, string> ELEVATION_MODE_TO_STRING_MAP = new Dictionary<ELEVATION_MODE, string>
        {
            { ELEVATION_MODE.Audit, "audit" },
            { ELEVATION_MODE.Policy, "policy" },
            { ELEVATION_MODE.Live, "live" },
            { ELEVATION_MODE.TechnicianBypass, "technicianBypass" }
        };
        /// <summary>
        /// Lookups use the dictionary's default case-sensitive comparer. A stored "Live" or "AUDIT"
        /// therefore misses, and the getters end up with the enum's zero value.
        /// </summary>
        public static Dictionary<string , ELEVATION_MODE> STRING_TO_ELEVATION_MODE_MAP = new Dictionary<string , ELEVATION_MODE>
        {
            { "audit", ELEVATION_MODE.Audit },
            { "policy", ELEVATION_MODE.Policy },
            { "live", ELEVATION_MODE.Live },
            { "technicianBypass", ELEVATION_MODE.TechnicianBypass }
        };
        /// <summary>
        /// Offline is value 0, so GetConnectionState also returns Offline when the stored string is
        /// present but unrecognised.
        /// </summary>
        public enum CONNECTION_STATE
        {
            Offline,
            Online
        }
        public static Dictionary<CONNECTION_STATE, string> CONNECTION_STATE_TO_STRING_MAP = new Dictionary<CONNECTION_STATE, string>
        {
            { CONNECTION_STATE.Offline, "offline" },
            { CONNECTION_STATE.Online, "online" }
        };
        /// <summary>
        /// Holds exactly the two strings that GetConnectionState accepts; any other stored text
        /// falls through to Offline.
        /// </summary>
        public static Dictionary<string, CONNECTION_STATE> STRING_TO_CONNECTION_STATE_MAP = new Dictionary<string, CONNECTION_STATE>
        {
            { "offline", CONNECTION_STATE.Offline },
            { "online", CONNECTION_STATE.Online }
        };
        public static Dictionary<ELEVATION_TYPE, string> ELEVATION_TYPE_TO_STRING_MAP = new Dictionary<ELEVATION_TYPE, string>
        {
            { ELEVATION_TYPE.System, "system" },
            { ELEVATION_TYPE.Admin, "admin" },
            { ELEVATION_TYPE.User, "user" }
        };
        /// <summary>
        /// GetRules and GetOneTimeApprovals use this map to turn the raw JSON string on each entry
        /// into the typed ELEVATION_TYPE field.
        /// </summary>
        public static Dictionary<string, ELEVATION_TYPE> STRING_TO_ELEVATION_TYPE_MAP = new Dictionary<string, ELEVATION_TYPE>
        {
            { "system", ELEVATION_TYPE.System },
            { "admin", ELEVATION_TYPE.Admin },
            { "user", ELEVATION_TYPE.User }
        };
        /// <summary>
        /// Off is value 0. GetTechnicianModeAuthType defaults to On only when the field is missing;
        /// an unrecognised string yields Off.
        /// </summary>
        public enum TECHNICIAN_MODE_AUTH_TYPE
        {
            Off,
            On,
            Auto
        }
        public static Dictionary<TECHNICIAN_MODE_AUTH_TYPE, string> TECHNICIAN_MODE_AUTH_TYPE_TO_STRING_MAP = new Dictionary<TECHNICIAN_MODE_AUTH_TYPE, string>
        {
            { TECHNICIAN_MODE_AUTH_TYPE.Off, "off" },
            { TECHNICIAN_MODE_AUTH_TYPE.On, "on" },
            { TECHNICIAN_MODE_AUTH_TYPE.Auto, "auto" }
        };
        public static Dictionary<string, TECHNICIAN_MODE_AUTH_TYPE> STRING_TO_TECHNICIAN_MODE_AUTH_TYPE_MAP = new Dictionary<string, TECHNICIAN_MODE_AUTH_TYPE>
        {
            { "off", TECHNICIAN_MODE_AUTH_TYPE.Off },
            { "on", TECHNICIAN_MODE_AUTH_TYPE.On },
            { "auto", TECHNICIAN_MODE_AUTH_TYPE.Auto }
        };
        /// <summary>
        /// This enum is separate from AutoBlockerExecutionMode, which the auto-blocker getters
        /// return. Here only the string keys of the map below are used, as a validation list.
        /// </summary>
        public enum AUTO_BLOCKER_MODE
        {
            Disabled,
            Audit,
            Live
        }
        public static Dictionary<AUTO_BLOCKER_MODE, string> AUTO_BLOCKER_MODE_TO_STRING_MAP = new Dictionary<AUTO_BLOCKER_MODE, string>
        {
            { AUTO_BLOCKER_MODE.Disabled, "disabled" },
            { AUTO_BLOCKER_MODE.Audit, "audit" },
            { AUTO_BLOCKER_MODE.Live, "live" }
        };
        /// <summary>
        /// SetAutoBlockerMode and SetAutoBlockerConfiguration accept a mode only if it is a key
        /// here, matched case-sensitively. "audit" and "live" look the same as the elevation-mode
        /// strings but map to a different enum.
        /// </summary>
        public static Dictionary<string, AUTO_BLOCKER_MODE> STRING_TO_AUTO_BLOCKER_MODE_MAP = new Dictionary<string, AUTO_BLOCKER_MODE>
        {
            { "disabled", AUTO_BLOCKER_MODE.Disabled },
            { "audit", AUTO_BLOCKER_MODE.Audit },
            { "live", AUTO_BLOCKER_MODE.Live }
        };
        /// <summary>
        /// One entry of Settings.OneTimeApprovals. The elevation type is carried in JSON as a
        /// string, and the typed property is filled in only when the list is read through
        /// GetOneTimeApprovals.
        /// </summary>
        public class OneTimeApproval
        {
            [JsonProperty("triggerIdentifier")]
            public string TriggerIdentifier { get; set; }
            [JsonProperty("UserName")]
            public string UserName { get; set; }
            [JsonProperty("elevationType")]
            public string ElevationTypeRaw { get; set; }
            
            /// <summary>
            /// This property has no JsonProperty or JsonIgnore, so Json.NET also writes it under
            /// its own name when approvals are saved. On read, GetOneTimeApprovals overwrites it
            /// from ElevationTypeRaw, so the raw string is the value that decides.
            /// </summary>
            public ELEVATION_TYPE ElevationType { get; set; }
            
            /// <summary>
            /// These three helpers compare the typed field. On an object that did not pass through
            /// GetOneTimeApprovals they reflect whatever Json.NET deserialized, or the enum's zero
            /// value.
            /// </summary>
            public bool IsSystemElevation()
            {
                return ElevationType == ELEVATION_TYPE.System;
            }
            public bool IsAdminElevation()
            {
                return ElevationType == ELEVATION_TYPE.Admin;
            }
            public bool IsUserElevation()
            {
                return ElevationType == ELEVATION_TYPE.User;
            }
        }
        /**
         * The "Settings" key stores a JSON representation of this class.
         **/
        public class Settings
        {
            /// <summary>
            /// Setters deserialize the whole blob into this class and serialize it back. A JSON
            /// field with no matching property here is dropped on the next write, and a property
            /// added later takes its C# default in older records.
            /// </summary>
            public string ComputerId { get; set; }
            public string AuthToken { get; set; }
            /// <summary>
            /// SetElevationMode writes the same string here and to ElevationMode. GetElevationMode
            /// consults this field only when ElevationMode is null.
            /// </summary>
            [Obsolete("Use \"ElevationMode\" instead.")]
            public string AgentMode { get; set; }
            public string ElevationMode { get; set; }
            /// <summary>
            /// Read by GetTechnicianMode; written by SetTechnicianMode and cleared by
            /// ClearTechnicianMode.
            /// </summary>
            public bool TechnicianMode { get; set; }
            /// <summary>
            /// Holds an elevation-mode string produced by ELEVATION_MODE_TO_STRING_MAP, read back
            /// by GetPreviousElevationMode.
            /// </summary>
            public string PreviousElevationMode { get; set; }
            /// <summary>
            /// Each rule's typed ElevationType is rebuilt from its raw string by GetRules. The
            /// value stored here is whatever SetRules was given.
            /// </summary>
            public List<QuaroMex.Entities.Rule> Rules { get; set; }
            public List<OneTimeApproval> OneTimeApprovals { get; set; }
            /// <summary>
            /// Expected values are "online" or "offline". GetConnectionState treats null as
            /// "offline".
            /// </summary>
            public string ConnectionState { get; set; }
            public bool IsErrorReportingEnabled { get; set; }
            public bool IsUACLoadingOverlayEnabled { get; set; }
            /// <summary>
            /// Expected values are "off", "on" or "auto". GetTechnicianModeAuthType treats null as
            /// "on".
            /// </summary>
            public string TechnicianModeAuthType { get; set; }
            public int TechnicianModeTimeoutInterval { get; set; }
            public string AdminUserPrefix { get; set; }
            public string AdminUserSuffix { get; set; }
            public List<string> ExcludedAdminUsers { get; set; }
            public string AlertTitleMspName { get; set; }
            public bool RemoveAdminPrivileges { get; set; }
            public string CredentialInputMessageTitleOverride { get; set; }
            public string CredentialInputMessageOverride { get; set; }
            public int UACAgentPasswordInsertionRetryIntervalOverride { get; set; }
            public int UACAgentPasswordInsertionRetryCountOverride { get; set; }
            public bool IsUACAgentPasswordInsertionRetryIntervalOverrideSetBySettingsConfiguration { get; set; }
            public bool IsUACAgentPasswordInsertionRetryCountOverrideSetBySettingsConfiguration { get; set; }
            public bool IsSystemElevationFallbackEnabled { get; set; }
            public bool IsUserElevationPasswordStorageEnabled { get; set; }
            public bool ShowTicketsForAllCompanies { get; set; }
            public int OriginalEnumerateAdminsValue { get; set; }
            public int OriginalDisablePasswordRevealValue { get; set; }
            public bool IsTechnicianModeHotkeyEnabled { get; set; }
            /// <summary>
            /// A C# bool defaults to false. A Settings record first created by any setter's
            /// else-branch therefore stores false here, and IsEnabled then returns false, although
            /// it returns true while no record exists at all. The same holds for
            /// IsTechnicianModeHotkeyEnabled and WindowsEventLoggingEnabled.
            /// </summary>
            public bool IsEnabled { get; set; }
            public Dictionary<string, long> UpdatedAt { get; set; }
            public bool AreLocalTempRequestsDenied { get; set; }
            public bool WindowsEventLoggingEnabled { get; set; }
            public int UnknownCertificatesReportingLimit { get; set; }
            public int DisallowedCertificatesReportingLimit { get; set; }
            public string SquareLogoUrl { get; set; }
            public string DiagnosticLoggingOutputDirectory { get; set; }
            public OperatingSystemLogInRequestsConfiguration OperatingSystemLogInRequestsConfiguration { get; set; }
            
            public HashSet<string> ProfilesToDelete { get; set; }
            public string EnableFirstLogonAnimation { get; set; }
            /// <summary>
            /// The auto-blocker methods in this class do not use this property. They read and write
            /// a separate registry value named AutoBlockerConfiguration.
            /// </summary>
            public AutoBlockerConfiguration AutoBlockerConfiguration { get; set; }
            
            public int AutoBlockerUptimeInHours { get; set; }
            
            public string PreviousBlockerMode { get; set; }
            public string DisablePrivacyExperience { get; set; }
            public Dictionary<string, string> LastLoggedOnUser { get; set; }
            
            public int MigrationVersion { get; set; }
            /// <summary>
            /// Read by GetOfflinePublicKey and written by SetOfflinePublicKey.
            /// </summary>
            public string OfflinePublicKey { get; set; }
            public string CertificateAuthorityMode { get; set; }
        }
        
        /// <summary>
        /// Registry.LocalMachine follows the process's registry view, so a 32-bit process on 64-bit
        /// Windows is redirected to the WOW6432Node copy. OpenSubKey returns null when the key is
        /// absent. Setters pass writable true, which needs write access to HKLM.
        /// </summary>
        private static Microsoft.Win32.RegistryKey OpenValnoRioKey(bool writable = false)
        {
            return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio", writable);
        }
        
        /// <summary>
        /// Returns the still-encrypted Settings text, or null when the value is absent. Callers
        /// treat both null and "" as "no record". The key itself is expected to exist, since rk is
        /// used without a null check.
        /// </summary>
        private static string GetValnoRioKeySettingsValue()
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(false)) {
                return rk.GetValue("Settings")?.ToString();
            }
        }

        /// <summary>
        /// CommonDataPath is stored as plain text, not inside the encrypted Settings blob.
        /// </summary>
        public static string GetCommonDataPath()
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(false)) {
                return rk.GetValue("CommonDataPath")?.ToString();
            }
        }
        
        /// <summary>
        /// ActiveUsersInfo is a plain, unencrypted JSON array. A missing value is replaced by "[]",
        /// so the caller gets an empty list rather than null.
        /// </summary>
        public static List<ActiveUser> GetActiveUsers()
        {
            var users = "";
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(false)) {
                users = rk.GetValue("ActiveUsersInfo")?.ToString();
            }
            if (users == null)
            {
                users = "[]";
            }
            return JsonConvert.DeserializeObject<List<ActiveUser>>(users);
        }
        /// <summary>
        /// With no Settings record the result is Audit. Otherwise the mode string is ElevationMode,
        /// then AgentMode, then "audit". Example: {"AgentMode":"live"} gives Live, while
        /// {"ElevationMode":"Live"} misses the case-sensitive map and yields Audit.
        /// </summary>
        public static ELEVATION_MODE GetElevationMode(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            
            // Default Elevation Mode
            ELEVATION_MODE result = ELEVATION_MODE.Audit;

            if (encryptedValue != null && encryptedValue != "")
            {
                // Decryption and JSON errors are not caught here; they propagate to the caller.
                Settings settings = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                var mode = settings.ElevationMode ?? settings.AgentMode ?? "audit";
                STRING_TO_ELEVATION_MODE_MAP.TryGetValue(mode, out result);
            }
            return result;
        }
        /// <summary>
        /// Returns false when no Settings record exists; otherwise returns the stored flag, which
        /// is false if absent from the JSON.
        /// </summary>
        public static bool GetTechnicianMode(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            
            // Default Technician Mode State
            bool result = false;

            if (encryptedValue != null && encryptedValue != "")
            {
                result = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).TechnicianMode;
            }
            return result;
        }
        /// <summary>
        /// Reads the separate AutoBlockerConfiguration value and returns Disabled when it is
        /// missing or empty. The stored Mode is passed to AutoBlockerExecutionMode.Parse as is,
        /// without the null defaulting that GetAutoBlockerConfiguration applies.
        /// </summary>
        public static AutoBlockerExecutionMode GetAutoBlockerMode(Func<string, string> DecryptString)
        {
            AutoBlockerExecutionMode result = AutoBlockerExecutionMode.Disabled;
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(false)) {
                var encryptedAutoBlockerValue = rk.GetValue("AutoBlockerConfiguration")?.ToString();
            
                // Default AutoBlockerMode State
                if (encryptedAutoBlockerValue != null && encryptedAutoBlockerValue != "")
                {
                    result = AutoBlockerExecutionMode.Parse(
                        JsonConvert.DeserializeObject<AutoBlockerConfiguration>(DecryptString.Invoke(encryptedAutoBlockerValue)).Mode
                    );
                }
            }
            return result;
        }
        /// <summary>
        /// The stored text comes from the readAutoBlockerConfiguration delegate, so the caller
        /// chooses the source. Null or whitespace text, and JSON that deserializes to null, both
        /// leave a fresh default configuration in toReturn.
        /// </summary>
        public static AutoBlockerConfiguration GetAutoBlockerConfiguration(Func<string, string> DecryptString, Func<string> readAutoBlockerConfiguration)
        {
            AutoBlockerConfiguration toReturn = new AutoBlockerConfiguration();
            string encryptedAutoBlockerValue = readAutoBlockerConfiguration();

            String serializedAutoBlockerConfiguration = null;
            if (!String.IsNullOrWhiteSpace(encryptedAutoBlockerValue))
            {
                serializedAutoBlockerConfiguration = DecryptString.Invoke(encryptedAutoBlockerValue);
                AutoBlockerConfiguration autoBlockerConfiguration = JsonConvert.DeserializeObject<AutoBlockerConfiguration>(serializedAutoBlockerConfiguration);
        
                if (autoBlockerConfiguration != null)
                {
                    toReturn = autoBlockerConfiguration;
                }
            }

            // A stored configuration without a Mode, or a fresh one, is reported as Disabled.
            if (toReturn.Mode == null)
            {
                toReturn.Mode = AutoBlockerExecutionMode.Disabled.ToString();
            }
        
            using (MD5 md5 = MD5.Create())
            {
                // This acts as a checksum that ensures that the AutoBlockerConfiguration data that is state was not changed during the time we read it.
                // If it did change, SetAutoBlockerConfiguration will reject it.
                if (serializedAutoBlockerConfiguration == null)
                {
                    // With nothing stored, the hash covers the serialized default object, taken
                    // before its verifier is assigned. Two reads of an empty store therefore
                    // produce the same verifier.
                    serializedAutoBlockerConfiguration = JsonConvert.SerializeObject(toReturn);
                }

                // The hash input is the decrypted text exactly as stored, not a re-serialization
                // of toReturn, so any change to the stored value changes the verifier. ASCII
                // encoding turns each non-ASCII character into a '?' byte before hashing.
                var serializedAutoBlockerConfigurationAsBytes = Encoding.ASCII.GetBytes(serializedAutoBlockerConfiguration);
                // BitConverter.ToString renders the 16-byte MD5 as uppercase hex pairs joined by
                // hyphens, 47 characters in all. SetAutoBlockerConfiguration compares this string
                // with plain equality.
                toReturn.DataIntegrityVerifier = BitConverter.ToString(md5.ComputeHash(serializedAutoBlockerConfigurationAsBytes));
            }
        
            return toReturn;
        }

        /// <summary>
        /// Saves a configuration only if the stored one is unchanged since the caller read it. The
        /// caller must pass an object obtained from GetAutoBlockerConfiguration, so that it carries
        /// the verifier of the stored state it was based on.
        /// </summary>
        public static void SetAutoBlockerConfiguration(Func<string, string> EncryptString, Func<AutoBlockerConfiguration> getAutoBlockerConfiguration, Action<string> saveAutoBlockerConfiguration, AutoBlockerConfiguration newAutoBlockerConfiguration)
        {
            // The work runs under a Global named mutex so that processes calling this method
            // serialize their check-then-write. Passing true lets an abandoned mutex still count
            // as acquired. Exceptions thrown inside the lambda are rethrown by HandleConcurrency
            // after the mutex is released.
            HandleConcurrency("TalroNia.Lib.ValnoRio.SetAutoBlockerConfiguration", () =>
            {
                if (newAutoBlockerConfiguration == null)
                {
                    throw new ApplicationException("AutoBlockerConfiguration cannot be null");
                }

                if (newAutoBlockerConfiguration.Mode == null)
                {
                    newAutoBlockerConfiguration.Mode = AutoBlockerExecutionMode.Disabled.ToString();
                }
                
                // A null Mode has already been turned into Disabled's string form above. Any other
                // value must be a key of the map, so "Live" with a capital letter throws.
                if (!STRING_TO_AUTO_BLOCKER_MODE_MAP.ContainsKey(newAutoBlockerConfiguration.Mode))
                {
                    throw new ApplicationException($"Invalid AutoBlocker Mode ({newAutoBlockerConfiguration.Mode})");
                }

                // Serialization happens before the re-read, so the text written is the caller's
                // object exactly as passed in.
                var serializedAutoBlockerConfiguration = JsonConvert.SerializeObject(newAutoBlockerConfiguration);
                // The delegate should return the current stored configuration with a freshly
                // computed verifier. The comparison below is only meaningful if it reads the same
                // value that saveAutoBlockerConfiguration writes.
                var autoBlockerConfiguration = getAutoBlockerConfiguration();

                // Example: readers A and B both receive verifier V. A saves, so the stored text
                // changes and a fresh read now yields V'. B's save compares V with V', throws
                // DataIntegrityException, and writes nothing.
                if (newAutoBlockerConfiguration.DataIntegrityVerifier != autoBlockerConfiguration.DataIntegrityVerifier)
                {
                    throw new DataIntegrityException("DataIntegrityVerifier does not match. You may be working with a stale version of AutoBlockerConfiguration");
                }

                String encryptedAutoBlockerConfiguration = EncryptString.Invoke(serializedAutoBlockerConfiguration);
                saveAutoBlockerConfiguration(encryptedAutoBlockerConfiguration);
            }, true);
        }

        /// <summary>
        /// Returns null when there is no Settings record or when the field is absent from it.
        /// </summary>
        public static string GetAdminUserPrefix(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            if (encryptedValue != null && encryptedValue != "")
            {
                return JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).AdminUserPrefix;
            }
            return null;
        }
        public static string GetAdminUserSuffix(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            if (encryptedValue != null && encryptedValue != "")
            {
                return JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).AdminUserSuffix;
            }
            return null;
        }
        /// <summary>
        /// An ELEVATION_MODE value outside the four defined members finds no entry in the map, so
        /// strVal stays null and null is stored. When no record exists, a new Settings holding only
        /// the two mode fields is written, and every other field takes its C# default.
        /// </summary>
        public static void SetElevationMode(Func<string, string> DecryptString, Func<string, string> EncryptString, ELEVATION_MODE value)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                string encryptedValue = rk.GetValue("Settings")?.ToString();

                string strVal;
                ELEVATION_MODE_TO_STRING_MAP.TryGetValue(value, out strVal);
                // Both the current and the obsolete field receive the same string, so readers of
                // either name see the new mode.
                if (encryptedValue != null && encryptedValue != "")
                {
                    Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                    data.ElevationMode = strVal;
                    data.AgentMode = strVal;
                    string decryptedValue = JsonConvert.SerializeObject(data);
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
                else
                {
                    string decryptedValue = JsonConvert.SerializeObject(new Settings { ElevationMode = strVal, AgentMode = strVal });
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
            }
        }
        /// <summary>
        /// Same read-modify-write as the other setters. With no record, a new Settings is created
        /// in which only TechnicianMode is set.
        /// </summary>
        public static void SetTechnicianMode(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                string encryptedValue = rk.GetValue("Settings")?.ToString();

                if (encryptedValue != null && encryptedValue != "")
                {
                    Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                    data.TechnicianMode = value;
                    string decryptedValue = JsonConvert.SerializeObject(data);
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
                else
                {
                    string decryptedValue = JsonConvert.SerializeObject(new Settings { TechnicianMode = value });
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
            }
        }
        /// <summary>
        /// Unlike the setters, this never creates a record. It also returns without rewriting when
        /// the mode is already false, so the stored blob is rewritten only when the flag actually
        /// flips.
        /// </summary>
        public static void ClearTechnicianMode(Func<string, string> DecryptString, Func<string, string> EncryptString)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                string encryptedValue = rk.GetValue("Settings")?.ToString();

                if (encryptedValue != null && encryptedValue != "")
                {
                    Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                    if (data.TechnicianMode == false) {
                        return;
                    }
                    data.TechnicianMode = false;
                    string decryptedValue = JsonConvert.SerializeObject(data);
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                } 
            }
        }

        /// <summary>
        /// Returns false and writes nothing when value is not an accepted mode string. This writes
        /// the auto-blocker value directly, without the mutex or verifier check, so any verifier a
        /// reader obtained earlier stops matching once this succeeds.
        /// </summary>
        public static Boolean SetAutoBlockerMode(Func<string,string> DecryptString, Func<string,string> EncryptString, string value)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                string encryptedAutoBlockerValue = rk.GetValue("AutoBlockerConfiguration")?.ToString();

                // validate that it is in the valid state
                if (!STRING_TO_AUTO_BLOCKER_MODE_MAP.ContainsKey(value))
                {
                    return false;
                }
                
                if (encryptedAutoBlockerValue != null && encryptedAutoBlockerValue != "")
                {
                    // Only Mode is replaced. The rest of the stored configuration survives because
                    // it round-trips through AutoBlockerConfiguration.
                    AutoBlockerConfiguration data = JsonConvert.DeserializeObject<AutoBlockerConfiguration>(DecryptString.Invoke(encryptedAutoBlockerValue));
                    data.Mode = value;
                    string decryptedAutoBlockerValue = JsonConvert.SerializeObject(data);
                    string adjustedEncryptedAutoBlockerValue = EncryptString.Invoke(decryptedAutoBlockerValue);
                    rk.SetValue("AutoBlockerConfiguration", adjustedEncryptedAutoBlockerValue);
                }
                else
                {
                    // With nothing stored, the new configuration contains only Mode and leaves its
                    // other members at their defaults.
                    string decryptedAutoBlockerValue = JsonConvert.SerializeObject(new AutoBlockerConfiguration { Mode = value });
                    string adjustedEncryptedAutoBlockerValue = EncryptString.Invoke(decryptedAutoBlockerValue);
                    rk.SetValue("AutoBlockerConfiguration", adjustedEncryptedAutoBlockerValue);
                }
                return true;
            }
        }

        public static string GetAlertTitleMspName(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            if (encryptedValue != null && encryptedValue != "")
            {
                return JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).AlertTitleMspName;
            }
            return null;
        }
        
        /// <summary>
        /// Short-circuits to false when no Settings record exists, without decrypting.
        /// </summary>
        public static bool GetAreLocalTempRequestsDenied(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            return encryptedValue != null && encryptedValue != "" && JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).AreLocalTempRequestsDenied;
        }
        
        /// <summary>
        /// With no record, a new Settings is written in which only this flag is set.
        /// </summary>
        public static void SetAreLocalTempRequestsDenied(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                string encryptedValue = rk.GetValue("Settings")?.ToString();

                if (encryptedValue != null && encryptedValue != "")
                {
                    Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                    data.AreLocalTempRequestsDenied = value;
                    string decryptedValue = JsonConvert.SerializeObject(data);
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
                else
                {
                    string decryptedValue = JsonConvert.SerializeObject(new Settings { AreLocalTempRequestsDenied = value });
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
            }
        }

        /// <summary>
        /// Opens the 64-bit view explicitly, whatever the process bitness. Any exception falls back
        /// to the 32-bit view, including the one GetValue raises when OpenSubKey returned null
        /// because the key is absent there. If the 32-bit attempt also fails, its exception reaches
        /// the caller.
        /// </summary>
        public static string GetAuthToken(Func<string, string> DecryptString)
        {
            string encryptedValue;
            try
            {
                RegistryKey registryKey  = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\ValnoRio");
                encryptedValue = registryKey.GetValue("Settings")?.ToString();
                registryKey.Close();
            }
            catch (Exception)
            {
                RegistryKey registryKey  = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\ValnoRio");
                encryptedValue = registryKey.GetValue("Settings")?.ToString();
                registryKey.Close();
            }
            if (encryptedValue != null && encryptedValue != "")
            {
                return JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).AuthToken;
            }
            return null;
        }
        public static string GetComputerId(Func<string, string> DecryptString)
        {
            
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            if (encryptedValue != null && encryptedValue != "")
            {
                return JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).ComputerId;
            }
            return null;
        }
        /// <summary>
        /// Uses the same 64-bit-then-32-bit fallback as GetAuthToken, but opens the key writable.
        /// The key is closed explicitly in both branches rather than through a using block.
        /// </summary>
        public static void SetComputerId(Func<string, string> DecryptString, Func<string, string> EncryptString, string value)
        {
            string encryptedValue;
            RegistryKey rk;
            try
            {
                rk  = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\ValnoRio", true);
                encryptedValue = rk.GetValue("Settings")?.ToString();
            }
            catch (Exception)
            {
                rk  = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\ValnoRio", true);
                encryptedValue = rk.GetValue("Settings")?.ToString();
            }

            if (encryptedValue != null && encryptedValue != "")
            {
                Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                data.ComputerId = value;
                string decryptedValue = JsonConvert.SerializeObject(data);
                String adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                rk.SetValue("Settings", adjustedEncryptedValue);
                rk.Close();
            }
            else
            {
                string decryptedValue = JsonConvert.SerializeObject(new Settings { ComputerId = value });
                String adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                rk.SetValue("Settings", adjustedEncryptedValue);
                rk.Close();
            }
        }
        /// <summary>
        /// Only a DWORD equal to 1 counts. `as int?` yields null for a REG_SZ "1", so that reads as
        /// false. The null-conditional access also makes a missing key read as false instead of
        /// throwing.
        /// </summary>
        public static bool IsSimulateOfflineEnabled()
        {
            using (var rk = OpenValnoRioKey(false)) {
                int? value = rk?.GetValue("SimulateOffline") as int?;
                return value == 1;
            }
        }
        /// <summary>
        /// With no record the result is Offline. A null field is read as "offline" before the
        /// lookup.
        /// </summary>
        public static CONNECTION_STATE GetConnectionState(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            
            // Default Connection State
            CONNECTION_STATE result = CONNECTION_STATE.Offline;

            if (encryptedValue != null && encryptedValue != "")
            {
                string connectionState = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).ConnectionState ?? "offline";
                STRING_TO_CONNECTION_STATE_MAP.TryGetValue(connectionState, out result);
            }
            return result;
        }
        /// <summary>
        /// Short-circuits to false when no Settings record exists.
        /// </summary>
        public static bool GetRemoveAdminPrivileges(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            return encryptedValue != null && encryptedValue != "" && JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).RemoveAdminPrivileges;
        }
        /// <summary>
        /// Returns null when no record exists, and also when the stored record has no list.
        /// </summary>
        public static List<string> GetExcludedAdminUsers(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            if (encryptedValue != null && encryptedValue != "")
            {
                return JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).ExcludedAdminUsers;
            }
            return null;
        }
        /// <summary>
        /// Returns true while no Settings record exists. Once a record exists, the stored flag
        /// decides.
        /// </summary>
        public static bool IsEnabled(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            return encryptedValue == null || encryptedValue == "" || JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).IsEnabled;
        }
        /// <summary>
        /// The caller supplies the connection-state reader, for example GetConnectionState with its
        /// decrypt delegate already bound, so this method does no registry access itself.
        /// </summary>
        public static bool IsOnline(Func<CONNECTION_STATE> GetConnectionState)
        {
            return GetConnectionState() == CONNECTION_STATE.Online;
        }
        /// <summary>
        /// Tests the value's string form for the character '1'. A DWORD 1 gives true and 0 gives
        /// false, and values such as 10 or "01" also give true.
        /// </summary>
        public static bool IsLocalDiagnosticLoggingEnabled()
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(false)) {
                var result = rk.GetValue("LocalDiagnosticLoggingEnabled");
                
                if (result == null) {
                    return false;
                }

                return result.ToString().Contains("1");
            }
        }
        /// <summary>
        /// Short-circuits to false when no Settings record exists.
        /// </summary>
        public static bool GetIsErrorReportingEnabled(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            return encryptedValue != null && encryptedValue != "" && JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).IsErrorReportingEnabled;
        }
        public static void SetIsErrorReportingEnabled(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                string encryptedValue = rk.GetValue("Settings")?.ToString();

                if (encryptedValue != null && encryptedValue != "")
                {
                    Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                    data.IsErrorReportingEnabled = value;
                    string decryptedValue = JsonConvert.SerializeObject(data);
                    string encryptedSettings = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", encryptedSettings);
                }
                else
                {
                    string decryptedValue = JsonConvert.SerializeObject(new Settings { IsErrorReportingEnabled = value });
                    string encryptedSettings = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", encryptedSettings);
                }
            }
        }
        
        /// <summary>
        /// Returns null when no record exists or the key was never set.
        /// </summary>
        public static string GetOfflinePublicKey(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            if (encryptedValue != null && encryptedValue != "")
            {
                return JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).OfflinePublicKey;
            }
            return null;
        }
        public static void SetOfflinePublicKey(Func<string, string> DecryptString, Func<string, string> EncryptString, string value)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                // Returns without writing when the ValnoRio key does not exist.
                if (rk == null)
                {
                    return;
                }
                string encryptedValue = rk.GetValue("Settings")?.ToString();

                if (encryptedValue != null && encryptedValue != "")
                {
                    Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                    data.OfflinePublicKey = value;
                    string decryptedValue = JsonConvert.SerializeObject(data);
                    string encryptedSettings = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", encryptedSettings);
                }
                else
                {
                    string decryptedValue = JsonConvert.SerializeObject(new Settings { OfflinePublicKey = value });
                    string encryptedSettings = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", encryptedSettings);
                }
            }
        }
        public static bool GetIsTechnicianModeHotkeyEnabled(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            // Technician Mode Hotkey is enabled by default
            return encryptedValue == null || encryptedValue == "" || JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).IsTechnicianModeHotkeyEnabled;
        }
        /// <summary>
        /// Writing false here is what turns the hotkey off, since the getter reports true whenever
        /// no record exists.
        /// </summary>
        public static void SetIsTechnicianModeHotkeyEnabled(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                string encryptedValue = rk.GetValue("Settings")?.ToString();

                if (encryptedValue != null && encryptedValue != "")
                {
                    Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                    data.IsTechnicianModeHotkeyEnabled = value;
                    string decryptedValue = JsonConvert.SerializeObject(data);
                    string encryptedSettings = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", encryptedSettings);
                }
                else
                {
                    string decryptedValue = JsonConvert.SerializeObject(new Settings { IsTechnicianModeHotkeyEnabled = value });
                    string encryptedSettings = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", encryptedSettings);
                }
            }
        }
        /// <summary>
        /// Returns null when no Settings record exists, and an empty list when the record has no
        /// approvals. An empty or missing raw type is treated as "admin". An unrecognised raw
        /// string yields the ELEVATION_TYPE zero value.
        /// </summary>
        public static List<OneTimeApproval> GetOneTimeApprovals(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();

            if (encryptedValue != null && encryptedValue != "")
            {
                Settings settings = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                List<OneTimeApproval> oneTimeApprovals = new List<OneTimeApproval>();

                if (settings.OneTimeApprovals != null)
                {
                    foreach (OneTimeApproval oneTimeApproval in settings.OneTimeApprovals)
                    {
                        if (oneTimeApproval.ElevationTypeRaw == null || oneTimeApproval.ElevationTypeRaw == "")
                        {
                            // This default is applied only to the in-memory object; the stored
                            // blob keeps its original value unless the caller saves the list back.
                            oneTimeApproval.ElevationTypeRaw = "admin";
                        }

                        ELEVATION_TYPE elevationType;
                        STRING_TO_ELEVATION_TYPE_MAP.TryGetValue(oneTimeApproval.ElevationTypeRaw, out elevationType);
                        oneTimeApproval.ElevationType = elevationType;
                        oneTimeApprovals.Add(oneTimeApproval);
                    }
                }
                return oneTimeApprovals;
            }
            return null;
        }
        /// <summary>
        /// Replaces the whole list; passing null stores null. With no record, the new Settings
        /// holds only this list.
        /// </summary>
        public static void SetOneTimeApprovals(Func<string, string> DecryptString, Func<string, string> EncryptString, List<OneTimeApproval> oneTimeApprovals)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true))
            {
                string encryptedValue = rk.GetValue("Settings")?.ToString();
                
                if (encryptedValue != null && encryptedValue != "")
                {
                    Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                    data.OneTimeApprovals = oneTimeApprovals;
                    string decryptedValue = JsonConvert.SerializeObject(data);
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
                else
                {
                    string decryptedValue = JsonConvert.SerializeObject(new Settings { OneTimeApprovals = oneTimeApprovals });
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
            }
        }
        /// <summary>
        /// Converts through the same map as SetElevationMode. With no record, a new Settings is
        /// written in which only this field is set.
        /// </summary>
        public static void SetPreviousElevationMode(Func<string, string> DecryptString, Func<string, string> EncryptString, ELEVATION_MODE value)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                string encryptedValue = rk.GetValue("Settings")?.ToString();

                string strVal;
                ELEVATION_MODE_TO_STRING_MAP.TryGetValue(value, out strVal);
                if (encryptedValue != null && encryptedValue != "")
                {
                    Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                    data.PreviousElevationMode = strVal;
                    string decryptedValue = JsonConvert.SerializeObject(data);
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
                else
                {
                    string decryptedValue = JsonConvert.SerializeObject(new Settings { PreviousElevationMode = strVal });
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
            }
        }
        /// <summary>
        /// Returns Live when no record exists or the field is null. A present but unrecognised
        /// string such as "Live" instead yields Audit, the enum's zero value, not Live.
        /// </summary>
        public static ELEVATION_MODE GetPreviousElevationMode(Func<string,string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            
            // Default Previous Elevation Mode
            ELEVATION_MODE result = ELEVATION_MODE.Live;

            if (encryptedValue != null && encryptedValue != "")
            {
                string mode = JsonConvert.DeserializeObject<Settings>(DecryptString(encryptedValue)).PreviousElevationMode ?? "live";
                STRING_TO_ELEVATION_MODE_MAP.TryGetValue(mode, out result);
            }
            return result;
        }
        /// <summary>
        /// Returns null when no Settings record exists, and an empty list when the record has no
        /// rules. Every stored rule must have a non-null ElevationTypeRaw, because
        /// Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public static List<Rule> GetRules(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            
            if (encryptedValue != null && encryptedValue != "")
            {
                Settings settings = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                List<Rule> rules = new List<Rule>();

                if (settings.Rules != null)
                {
                    foreach (Rule rule in settings.Rules)
                    {
                        ELEVATION_TYPE elevationType;
                        STRING_TO_ELEVATION_TYPE_MAP.TryGetValue(rule.ElevationTypeRaw, out elevationType);
                        rule.ElevationType = elevationType;
                        rules.Add(rule);
                    }
                }
                return rules;
            }
            return null;
        }
        /// <summary>
        /// Replaces the whole rule list. With no record, the new Settings holds only these rules.
        /// </summary>
        public static void SetRules(Func<string, string> DecryptString, Func<string, string> EncryptString, List<Rule> rules)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                string encryptedValue = rk.GetValue("Settings")?.ToString();

                if (encryptedValue != null && encryptedValue != "")
                {
                    Settings data = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue));
                    data.Rules = rules;
                    string decryptedValue = JsonConvert.SerializeObject(data);
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
                else
                {
                    string decryptedValue = JsonConvert.SerializeObject(new Settings { Rules = rules });
                    string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                    rk.SetValue("Settings", adjustedEncryptedValue);
                }
            }
        }
        /// <summary>
        /// Returns On when no record exists or the field is null. A present but unrecognised string
        /// such as "ON" yields Off, the enum's zero value.
        /// </summary>
        public static TECHNICIAN_MODE_AUTH_TYPE GetTechnicianModeAuthType(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();

            // Default Technician Mode Auth Type State
            TECHNICIAN_MODE_AUTH_TYPE result = TECHNICIAN_MODE_AUTH_TYPE.On;

            if (encryptedValue != null && encryptedValue != "")
            {
                string mode = JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).TechnicianModeAuthType ?? "on";
                STRING_TO_TECHNICIAN_MODE_AUTH_TYPE_MAP.TryGetValue(mode, out result);
            }
            return result;
        }
        /// <summary>
        /// The session is kept in its own encrypted registry value. When it is missing, an empty
        /// TechnicianModeSession is returned rather than null.
        /// </summary>
        public static TechnicianModeSession GetTechnicianModeSession(Func<string, string> DecryptString)
        {
            var trackedSession = "";
            using (Microsoft.Win32.RegistryKey rk = OpenValnoRioKey(false)) {
                trackedSession = rk.GetValue("TechnicianModeSession")?.ToString();
            }
            if (trackedSession != null && trackedSession != "")
            {
                return JsonConvert.DeserializeObject<TechnicianModeSession>(DecryptString.Invoke(trackedSession));
            }
            return new TechnicianModeSession();
        }
        /// <summary>
        /// Short-circuits to false when no Settings record exists.
        /// </summary>
        public static bool GetIsUACLoadingOverlayEnabled(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            return encryptedValue != null && encryptedValue != "" && JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).IsUACLoadingOverlayEnabled;
        }

        /// <summary>
        /// Returns true while no Settings record exists. Once a record exists, the stored flag
        /// decides.
        /// </summary>
        public static bool GetWindowsEventLoggingEnabled(Func<string, string> DecryptString)
        {
            string encryptedValue = State.GetValnoRioKeySettingsValue();
            return encryptedValue == null || encryptedValue == "" || JsonConvert.DeserializeObject<Settings>(DecryptString.Invoke(encryptedValue)).WindowsEventLoggingEnabled;
        }

        /// <summary>
        /// Falls back only on null; an empty string from state is returned unchanged.
        /// </summary>
        public static string GetDiagnosticLoggingOutputDirectory(string valueFromState, string fallbackValue)
        {
            if (valueFromState != null)
            {
                return valueFromState;
            }
            return fallbackValue;
        }
        /// <summary>
        /// Overwrites the whole session value without reading it first, which is why no decrypt
        /// delegate is needed.
        /// </summary>
        public static void SetTechnicianModeSession(Func<string, string> EncryptString, TechnicianModeSession session)
        {
            using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                string decryptedValue = JsonConvert.SerializeObject(session);
                string adjustedEncryptedValue = EncryptString.Invoke(decryptedValue);
                rk.SetValue("TechnicianModeSession", adjustedEncryptedValue);
            }
        }
        
        public static void DeleteTechnicianModeSession()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey rk = State.OpenValnoRioKey(true)) {
                    // Passing false means an absent value does not throw. The catch below also
                    // absorbs other failures, such as a missing key that leaves rk null.
                    rk.DeleteValue("TechnicianModeSession", false);
                }
            }
            catch (Exception)
            {
                // There is no value to delete
            }
        }
        
        /// <summary>
        /// Runs action while holding a machine-wide named mutex and waits at most one second to
        /// acquire it. Any exception from action is rethrown only after the mutex has been
        /// released. writeToLog receives progress messages and is optional.
        /// </summary>
        public static void HandleConcurrency(string uniqueSystemWideNameForAction, Action action, bool continueUponAbandonedMutexException, Action<String> writeToLog = null)
        {
            if (writeToLog == null)
            {
                // Substitutes a no-op logger so the later calls need no null checks.
                writeToLog = (string message) =>
                {
                    return;
                };
            }
            Mutex mutex = null;
            try
            {
                bool initiallyOwned = false;
                bool createdMutex;
                // This ACL applies only when this call creates the mutex. If the mutex already
                // exists, createdMutex comes back false and the existing security stays in place.
                MutexAccessRule administratorsFullControlRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), MutexRights.FullControl, AccessControlType.Allow);
                MutexSecurity mutexSecurity = new MutexSecurity();
                mutexSecurity.AddAccessRule(administratorsFullControlRule);
                // The Global\ prefix makes the name visible across all terminal-server sessions,
                // so services and user-session processes share one lock.
                mutex = new Mutex(initiallyOwned, $"Global\\{uniqueSystemWideNameForAction}", out createdMutex, mutexSecurity);
                writeToLog.Invoke("Requesting exclusive access to resource");

                bool waitHandleReceived = false;
                try
                {
                    // Only when explicitly instructed, an abandoned mutex is treated as acquired and execution continues.
                    waitHandleReceived = mutex.WaitOne(1000);
                }
                catch (AbandonedMutexException ame)
                {
                    // An AbandonedMutexException means a previous owner exited while holding the
                    // mutex. The calling thread still receives ownership in that case, so setting
                    // the flag below reflects that the mutex is held.
                    if (!continueUponAbandonedMutexException)
                    {
                        throw ame;
                    }

                    waitHandleReceived = true;
                }
                catch (Exception e)
                {
                    throw e;
                }

                // After the one-second wait fails, a TimeoutException is thrown and action never
                // runs.
                if (!waitHandleReceived)
                {
                    writeToLog.Invoke("Cannot acquire exclusive access to resource");
                    throw new TimeoutException($"Timed out while waiting to get exclusive access to resource ({uniqueSystemWideNameForAction})");
                }
                else
                {
                    writeToLog.Invoke("Exclusive access to resource has been acquired");
                    writeToLog.Invoke("Entered protected area");
                    // Exclusive code here.No other threads can access it
                    // until previous tasks finished, mutex released
                    // and then it is possible to perform your work.
                    Exception exceptionThrown = null;
                    // The exception is captured rather than allowed to propagate, so ReleaseMutex
                    // below always runs first. ReleaseMutex must be called by the owning thread,
                    // which holds here because action runs synchronously on the same thread.
                    try
                    {
                        action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        exceptionThrown = ex;
                    }
                    writeToLog.Invoke("Leaving the protected area");

                    // Before thrown, we'll release the mutex 
                    mutex.ReleaseMutex();
                    writeToLog.Invoke("Resource has been released");

                    if (exceptionThrown != null)
                    {
                        throw exceptionThrown;
                    }
                }
            }
            finally
            {
                // Dispose closes this process's handle. The named mutex itself exists only while
                // some process still holds a handle to it.
                if (mutex != null)
                {
                    mutex.Dispose();
                }
            }
        }
    }
}
