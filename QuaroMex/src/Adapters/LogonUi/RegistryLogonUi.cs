/*
 * Saves and restores the last-logged-on-user values that Windows keeps under the LogonUI key in
 * HKLM. GetLastLoggedOnUser returns a dictionary keyed by the listed value names, and
 * SetLastLoggedOnUser accepts the same shape, so a snapshot taken before a change can be written
 * back later. Registry failures are caught and passed to the injected writeLog callback instead of
 * being thrown.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace QuaroMex.Adapters.LogonUi
{
    public class RegistryLogonUi : IPort
    {
        private readonly Action<string> writeLog;

        private const string SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
        /// <summary>
        /// Both methods walk this list, so adding a name here makes it part of both the snapshot
        /// and the restore.
        /// </summary>
        private static readonly string[] LastLoggedOnUserValueNames = new[]
        {
            "LastLoggedOnDisplayName",
            "LastLoggedOnProvider",
            "LastLoggedOnSAMUser",
            "LastLoggedOnUser",
            "LastLoggedOnUserSID",
            "SelectedUserSID"
        };

        public RegistryLogonUi(Action<string> writeLog)
        {
            this.writeLog = writeLog;
        }

        public Dictionary<string, string> GetLastLoggedOnUser()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKeyPath, false))
                {
                    if (key == null)
                    {
                        writeLog($"LogonUI key not found: [HKLM\\{SubKeyPath}]");
                        return null;
                    }
                    var result = new Dictionary<string, string>();
                    foreach (var valueName in LastLoggedOnUserValueNames)
                    {
                        // A missing value is stored as null rather than skipped, so every listed
                        // name appears as a key. A non-string value is turned into text with
                        // ToString.
                        result[valueName] = key.GetValue(valueName)?.ToString();
                    }
                    return result;
                }
            }
            catch (Exception e)
            {
                writeLog($"Reading LogonUI values failed: {e.Message}");
                return null;
            }
        }

        public void SetLastLoggedOnUser(Dictionary<string, string> lastLoggedOnUser)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKeyPath, true))
                {
                    if (key == null)
                    {
                        writeLog($"LogonUI key not found: [HKLM\\{SubKeyPath}]");
                        return;
                    }
                    foreach (var valueName in LastLoggedOnUserValueNames)
                    {
                        // Names absent from the dictionary are left untouched, while a present key
                        // with a null value deletes the registry value. DeleteValue with false
                        // does not throw when the value is already gone.
                        if (!lastLoggedOnUser.TryGetValue(valueName, out var value))
                        {
                            continue;
                        }
                        if (value == null)
                        {
                            key.DeleteValue(valueName, false);
                        }
                        else
                        {
                            // The value is always written as REG_SZ, whatever kind it had when it
                            // was read.
                            key.SetValue(valueName, value, RegistryValueKind.String);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                writeLog($"Writing LogonUI values failed: {e.Message}");
            }
        }
    }
}
