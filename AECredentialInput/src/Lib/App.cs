/*
 * Starts AERunAs.exe from the binary folder on the user's desktop session. The helper receives the
 * file path, arguments and elevation type "admin" as Base64-encoded UTF-8 JSON. Files with the
 * exact extension ".msi" are not launched: the user is told to retry by hand and the method
 * returns false.
 */
using TalroNia;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace AECredentialInput.Lib
{
  public class App
  {
    public static bool RunAsAdmin(
      string binPath,
      int sessionId,
      string filePath,
      string arguments,
      Func<int, string, string, bool> StartProcessOnUserDesktop
    ) {
      if (Path.GetExtension(filePath) == ".msi") {
        MessageBox.Show(
          "We were unable to automatically launch the app or action. Please launch or try it again manually.",
          "Could Not Launch",
          MessageBoxButtons.OK
        );
  
        return false;
      }

      var argPayload = new
      {
        filePath,
        arguments,
        elevationType = "admin"
      };

      // The result of StartProcessOnUserDesktop is not checked. The method returns true whenever
      // the .msi check passes.
      StartProcessOnUserDesktop(
        sessionId,
        binPath + Path.DirectorySeparatorChar + "AERunAs.exe",
        Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(argPayload)))
      );

      return true;
    }
  }
}
