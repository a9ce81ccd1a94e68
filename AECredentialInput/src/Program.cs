/*
 * The optional first argument is Base64 UTF-8 JSON, decoded into an ArgumentPayload and given to
 * Core with the binary folder. Run as SYSTEM, the program shows the credential form. Under any
 * other identity, it only writes this process's session id as Base64 JSON to
 * launchCredentialInput.txt in the common data folder. It then exits with no UI.
 */
using QuaroMex.Adapters.Sessions;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using QuaroMex.Lib;
using System.Security.Principal;
using System.Text;
using System.IO;
using Newtonsoft.Json;

namespace AECredentialInput
{
  static class Program
  {
    /// <summary>
    /// Filled on first use and reused if already set.
    /// </summary>
    private static string commonDataPath;

    [STAThread]
    private static void Main(string[] args)
    {
      string argParametersRaw = null;
      if (args != null && args.Length > 0)
      {
        argParametersRaw = args[0];
      }

      ArgumentPayload argPayload = null;
      if (argParametersRaw != null)
      {
        // An argument that is not valid Base64 throws here and is not caught.
        string argsDecoded = Encoding.UTF8.GetString(Convert.FromBase64String(argParametersRaw));
        argPayload = JsonConvert.DeserializeObject<ArgumentPayload>(argsDecoded);
      }

      // The folder holding this assembly. App uses it to locate AERunAs.exe.
      string binPath = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

      // Must run before MainForm is built, so Main and App hold this payload and path.
      Core core = Core.GetCore(argPayload, binPath);

      bool isSystem;
      using (WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent()) isSystem = windowsIdentity.IsSystem;

      if (!isSystem)
      {
        if (commonDataPath == null)
        {
          commonDataPath = core.State.GetCommonDataPath();
        }

        string filePath = commonDataPath + Path.DirectorySeparatorChar + "launchCredentialInput.txt";
        var sessionIdObject = new Dictionary<string, int>()
        {
          { "sessionId", core.Sessions.GetForCurrentProcess().Id }
        };
        // false overwrites any existing file, so it holds only the latest session id.
        using (var sw = new StreamWriter(filePath, false))
        {
          sw.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sessionIdObject))));
          sw.Close();
        }

        return;
      }

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new MainForm(core));
    }
  }
}
