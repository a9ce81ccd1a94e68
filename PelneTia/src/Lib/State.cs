/*
 * Reads and writes two values under the HKLM SOFTWARE subkey opened by every method here: an
 * encrypted "Settings" string and a "TechnicianModeSession" value. Callers supply the decrypt and
 * encrypt functions, so the stored string is ciphertext of a serialized QuaroMex Settings object.
 * Each read opens the key read-only, decrypts, deserializes and picks one field. The setter opens
 * it writable and rewrites the whole object.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;

namespace PelneTia.Lib
{
    public class State
    {
        public static int GetTechnicianModeTimeoutInterval(Func<string, string> DecryptString)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
            string value = key.GetValue("Settings")?.ToString();
            key.Close();

            // A missing value (null) or an empty string means nothing has been saved yet, so the
            // default of 0 is returned without calling DecryptString.
            if (value != null && value != "")
            {
                QuaroMex.Lib.State.Settings s = JsonConvert.DeserializeObject<QuaroMex.Lib.State.Settings>(DecryptString(value));
                return s.TechnicianModeTimeoutInterval;
            }
            return 0;
        }

        public static bool GetShowTicketsForAllCompanies(Func<string, string> DecryptString)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
            string value = key.GetValue("Settings")?.ToString();
            key.Close();

            // As in the timeout getter, an absent or empty value returns the default false without
            // decrypting.
            if (value != null && value != "")
            {
                QuaroMex.Lib.State.Settings s = JsonConvert.DeserializeObject<QuaroMex.Lib.State.Settings>(DecryptString(value));
                return s.ShowTicketsForAllCompanies;
            }

            return false;
        }

        public static void SetShowTicketsForAllCompanies(Func<string, string> DecryptString, Func<string, string> EncryptString, bool value)
        {
            // The second argument opens the key writable, which SetValue below needs.
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
            string reg_value = key.GetValue("Settings")?.ToString();

            // This is a read-modify-write step. Every other field already stored in Settings
            // survives, and only ShowTicketsForAllCompanies is replaced before the object is
            // re-encrypted.
            if (reg_value != null && reg_value != "")
            {
                string reg_value_dec = DecryptString(reg_value);
                QuaroMex.Lib.State.Settings s = JsonConvert.DeserializeObject<QuaroMex.Lib.State.Settings>(reg_value_dec);
                s.ShowTicketsForAllCompanies = value;

                string value_new = JsonConvert.SerializeObject(s);
                string enc = EncryptString(value_new);

                key.SetValue("Settings", enc);
                key.Close();
            } else
            {
                // With nothing stored yet, a new Settings is written with only this flag set.
                // Every other field keeps its type default.
                string setting_json = JsonConvert.SerializeObject(new QuaroMex.Lib.State.Settings { ShowTicketsForAllCompanies = value });
                string setting_enc = EncryptString(setting_json);

                key.SetValue("Settings", setting_enc);
                key.Close();
            }
        }

        public static void DeleteTechnicianModeSession()
        {
            // Any exception is swallowed. For example, DeleteValue(string) throws when the value
            // does not exist, so calling this with no session stored does nothing.
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio", true);
                key.DeleteValue("TechnicianModeSession");
                key.Close();
            } catch (Exception) { }
        }
    }
}
