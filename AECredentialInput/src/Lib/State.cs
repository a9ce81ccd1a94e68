/*
 * Both methods read the "Settings" string value under the local machine key, closing the key
 * before doing anything else. They decrypt the value with the supplied function, deserialize it as
 * JSON into Settings and return one override field. A missing or empty value gives null without
 * calling DecryptString.
 */
using static QuaroMex.Lib.State;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;

namespace AECredentialInput.Lib
{
  public class State
  {
    public static string GetCredentialInputMessageTitleOverride(Func<string, string> DecryptString) {
      RegistryKey registryKeyAE = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
      // The null-conditional turns a missing value into null rather than throwing on ToString.
      string encryptedString = (registryKeyAE.GetValue("Settings"))?.ToString();        
      registryKeyAE.Close();

      if (encryptedString != null && encryptedString != "")
      {
        var decryptedString = DecryptString(encryptedString);
        var settings = JsonConvert.DeserializeObject<Settings>(decryptedString);
        return settings.CredentialInputMessageTitleOverride;
      }
      return null;
    }
    
    /// <summary>
    /// Same steps as the title override, but returns the message-body override from the same
    /// Settings object.
    /// </summary>
    public static string GetCredentialInputMessageOverride(Func<string, string> DecryptString) {
      RegistryKey registryKeyAE = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ValnoRio");
      string encryptedString = (registryKeyAE.GetValue("Settings"))?.ToString();        
      registryKeyAE.Close();

      if (encryptedString != null && encryptedString != "")
      {
        var decryptedString = DecryptString(encryptedString);
        var settings = JsonConvert.DeserializeObject<Settings>(decryptedString);
        return settings.CredentialInputMessageOverride;
      }
      return null;
    }
  }
}
