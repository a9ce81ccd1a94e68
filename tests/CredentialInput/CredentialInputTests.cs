using AECredentialInput;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaroMex.Adapters.Encryption;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using TheArtOfDev.HtmlRenderer.WinForms;
using Xunit;

namespace Security.Tests.CredentialInput
{
  /// <summary>
  /// AECredentialInput. Core is a process-wide singleton, so these tests run one after another
  /// (one class). The form tests need a display (xvfb-run). Under mono, root counts as SYSTEM.
  /// </summary>
  public class CredentialInputTests : IDisposable
  {
    static readonly DpapiCryptoWithLegacyFallback Crypto = new DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
    readonly string dir = Path.Combine(Path.GetTempPath(), "credinput-" + Guid.NewGuid().ToString("N"));
    readonly string plainUserDir = Path.Combine("/tmp", "credinput-" + Guid.NewGuid().ToString("N"));
    readonly Core core;

    public CredentialInputTests()
    {
      Directory.CreateDirectory(dir);
      core = Core.GetCore(new ArgumentPayload(), dir);
      core.Credentials = new AECredentialInput.Credentials();
    }

    public void Dispose()
    {
      core.Credentials = new AECredentialInput.Credentials();
      try { Directory.Delete(dir, true); } catch (Exception) { }
      try { Directory.Delete(plainUserDir, true); } catch (Exception) { }
    }

    static string Encode(object o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o)));

    static void SeedSettings(object settings)
    {
      using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
        key.SetValue("Settings", Crypto.EncryptString(JsonConvert.SerializeObject(settings)));
    }

    static T Field<T>(object o, string name) =>
      (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    static void Invoke(object o, string name, params object[] args)
    {
      try { o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args); }
      catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    /// <summary>
    /// Runs the action while closing every window it opens (message boxes are modal); returns
    /// the texts those windows showed.
    /// </summary>
    static List<string> DismissingDialogs(Action action)
    {
      var before = Application.OpenForms.Cast<Form>().ToList();
      var seen = new List<string>();
      using (var timer = new Timer { Interval = 100 })
      {
        timer.Tick += (s, e) =>
        {
          foreach (var f in Application.OpenForms.Cast<Form>().Where(f => !before.Contains(f)).ToList())
          {
            var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f);
            seen.Add(f.Text + "|" + text);
            f.Close();
          }
        };
        timer.Start();
        action();
      }
      return seen;
    }

    /// <summary>A shell script standing for a Windows program: it writes its arguments to a file.</summary>
    string FakeProgram(string name)
    {
      var path = Path.Combine(dir, name);
      File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"" + path + ".args\"\n");
      Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
      return path;
    }

    static string WaitForFile(string path)
    {
      for (int i = 0; i < 100 && !File.Exists(path); i++) System.Threading.Thread.Sleep(100);
      System.Threading.Thread.Sleep(100);
      return File.ReadAllText(path).Trim();
    }

    Process Run(string args, string registry, bool asPlainUser)
    {
      var exe = Path.Combine(plainUserDir, "app", "AECredentialInput.exe");
      var info = asPlainUser
        ? new ProcessStartInfo("runuser", "-u nobody -- mono \"" + exe + "\" " + args)
        : new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
      info.UseShellExecute = false;
      info.RedirectStandardError = true;
      info.RedirectStandardOutput = true;
      info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
      info.EnvironmentVariables["TMPDIR"] = plainUserDir;
      var p = Process.Start(info);
      p.StandardOutput.ReadToEnd();
      p.WaitForExit(60000);
      return p;
    }

    /// <summary>
    /// A copy of the program and a private registry a plain user can reach (the test run's temp
    /// directory may be closed to others): HKLM\SOFTWARE\ValnoRio\CommonDataPath = data.
    /// </summary>
    string PlainUserRegistry(string data)
    {
      var bin = AppDomain.CurrentDomain.BaseDirectory;
      Directory.CreateDirectory(Path.Combine(plainUserDir, "app"));
      foreach (var file in Directory.GetFiles(bin, "*.dll").Concat(Directory.GetFiles(bin, "*.exe")))
        File.Copy(file, Path.Combine(plainUserDir, "app", Path.GetFileName(file)));
      var registry = Path.Combine(plainUserDir, "reg");
      var key = Path.Combine(registry, "LocalMachine", "software", "valnorio");
      Directory.CreateDirectory(key);
      Directory.CreateDirectory(data);
      File.WriteAllText(Path.Combine(key, "values.xml"),
        "<values>\n<value name=\"CommonDataPath\"\ntype=\"string\">" + System.Security.SecurityElement.Escape(data) + "</value>\n</values>");
      Process.Start("chmod", "-R a+rwX \"" + plainUserDir + "\"").WaitForExit();
      return registry;
    }

    [Fact]
    public void PlainUserRecordsItsSessionAndExits()
    {
      bool root = Environment.UserName == "root";
      var data = Path.Combine(plainUserDir, "data");
      var registry = PlainUserRegistry(data);

      var p = Run(Encode(new { FilePath = "/bin/true", TriggerIdentifier = "t" }), registry, root);

      Assert.Equal(0, p.ExitCode);
      var line = File.ReadAllText(Path.Combine(data, "launchCredentialInput.txt")).Trim();
      var recorded = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(line)));
      Assert.Equal(Process.GetCurrentProcess().SessionId, (int)recorded["sessionId"]);
    }

    [Fact]
    public void BadBase64ArgumentStopsTheProgramBeforeAnythingIsWritten()
    {
      var data = Path.Combine(plainUserDir, "data");
      var registry = PlainUserRegistry(data);

      var p = Run("not*base64", registry, Environment.UserName == "root");

      Assert.NotEqual(0, p.ExitCode);
      Assert.Contains("FormatException", p.StandardError.ReadToEnd());
      Assert.False(File.Exists(Path.Combine(data, "launchCredentialInput.txt")));
    }

    [Fact]
    public void SystemFormShowsTheSettingsAndSavesThroughTheCredentialManager()
    {
      SeedSettings(new
      {
        AlertTitleMspName = "Contoso IT",
        CredentialInputMessageTitleOverride = "Save it, please",
        CredentialInputMessageOverride = "<b>Hello</b> <a href=\"https://example.org/help\">help</a>"
      });

      using (var form = new MainForm(core))
      {
        form.Show();

        Assert.Equal("Contoso IT", Field<Label>(form, "MSPName").Text);
        Assert.Equal("Save it, please", Field<Label>(form, "MainMessage").Text);
        Assert.Equal("User: " + Environment.UserDomainName + "\\" + Environment.UserName, Field<Label>(form, "SecondaryMessage").Text);
        var html = Field<HtmlLabel>(form, "HtmlMessage");
        Assert.True(html.Visible);
        Assert.Contains("<a href=", html.Text);
        Assert.Equal("", Field<Label>(form, "Description").Text);

        // The Windows Credential Manager is the host: the save reaches CredWrite, which mono lacks.
        Field<MaskedTextBox>(form, "TxtPassword").Text = "pw-1";
        Field<MaskedTextBox>(form, "TxtPasswordConfirm").Text = "pw-1";
        var e = Assert.ThrowsAny<Exception>(() => Invoke(form, "BtnOK_Click", null, EventArgs.Empty));
        Assert.True(e is DllNotFoundException || e is EntryPointNotFoundException, e.ToString());
        Assert.Contains("CredWrite", e.StackTrace);
      }
    }

    [Theory]
    [InlineData("", "")]
    [InlineData("pw-1", "pw-2")]
    public void InvalidPasswordsAreRefusedWithAMessage(string password, string confirm)
    {
      SeedSettings(new { AlertTitleMspName = "Contoso IT" });
      var saved = new List<string>();
      core.Credentials.Save = (name, pw) => { saved.Add(pw); return true; };

      using (var form = new MainForm(core))
      {
        form.Show();
        Field<MaskedTextBox>(form, "TxtPassword").Text = password;
        Field<MaskedTextBox>(form, "TxtPasswordConfirm").Text = confirm;

        var dialogs = DismissingDialogs(() => Invoke(form, "BtnOK_Click", null, EventArgs.Empty));

        Assert.Single(dialogs);
        Assert.Contains(password == "" ? "enter a password" : "must match", dialogs[0]);
        Assert.Empty(saved);
        Assert.False(form.IsDisposed);
      }
    }

    [Fact]
    public void AfterASaveTheApprovalIsStoredAndTheAppStartsThroughAERunAs()
    {
      SeedSettings(new { AlertTitleMspName = "Contoso IT" });
      FakeProgram("AERunAs.exe");
      var payload = new ArgumentPayload
      {
        FilePath = "/opt/app/setup.exe", Arguments = "--quiet", TriggerIdentifier = "trigger-7",
        ElevationTypeRaw = "admin", UserName = "alice"
      };
      var main = new AECredentialInput.Main(payload);
      bool saves = false;
      core.Credentials.Save = (name, pw) => saves;

      // A failed save stops both steps.
      main.SaveAndLaunchAppIfNeeded("DOM\\alice", "pw");
      Assert.Empty(core.State.GetOneTimeApprovals());

      saves = true;
      main.SaveAndLaunchAppIfNeeded("DOM\\alice", "pw");

      var approval = Assert.Single(core.State.GetOneTimeApprovals());
      Assert.Equal("trigger-7", approval.TriggerIdentifier);
      Assert.Equal("admin", approval.ElevationTypeRaw);
      Assert.Equal("alice", approval.UserName);
      var handedOn = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(WaitForFile(Path.Combine(dir, "AERunAs.exe.args")))));
      Assert.Equal("/opt/app/setup.exe", (string)handedOn["filePath"]);
      Assert.Equal("--quiet", (string)handedOn["arguments"]);
      Assert.Equal("admin", (string)handedOn["elevationType"]);
    }

    [Fact]
    public void AnMsiIsNotLaunchedButGetsItsMessage()
    {
      FakeProgram("AERunAs.exe");
      bool launched = true;

      var dialogs = DismissingDialogs(() => launched = core.App.RunAsAdmin("/opt/app/setup.msi", ""));

      Assert.False(launched);
      Assert.Contains("Could Not Launch", Assert.Single(dialogs));
      System.Threading.Thread.Sleep(500);
      Assert.False(File.Exists(Path.Combine(dir, "AERunAs.exe.args")));
    }

    [Fact]
    public void ALinkInTheMessageOpensThroughTheApplicationLoader()
    {
      SeedSettings(new { AlertTitleMspName = "Contoso IT", CredentialInputMessageOverride = "<a href=\"https://example.org/help\">help</a>" });
      FakeProgram("rundll32.exe");
      var path = Environment.GetEnvironmentVariable("PATH");
      Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
      try
      {
        using (var form = new MainForm(core))
        {
          form.Show();
          var html = Field<HtmlLabel>(form, "HtmlMessage");
          var click = new MouseEventArgs(MouseButtons.Left, 1, html.Padding.Left + 3, html.Padding.Top + 3, 0);
          typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(html, new object[] { click });

          Assert.Equal("url.dll,FileProtocolHandler https://example.org/help", WaitForFile(Path.Combine(dir, "rundll32.exe.args")));
        }
      }
      finally
      {
        Environment.SetEnvironmentVariable("PATH", path);
      }
    }
  }
}
