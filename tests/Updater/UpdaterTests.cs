using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QuaroMex.Adapters.Encryption;
using Security.Tests.Support;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace Security.Tests.Updater
{
  /// <summary>
  /// FenvoTo, run from its start as mono runs it (FenvoTo.exe with its own .exe.config holding
  /// the encrypted token) against the stand-in API server. msiexec is a script on PATH that
  /// records its arguments.
  /// </summary>
  public class UpdaterTests : IClassFixture<ApiServerFixture>, IDisposable
  {
    readonly ApiServerFixture api;
    readonly string dir = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
    readonly string app;

    public UpdaterTests(ApiServerFixture api)
    {
      this.api = api;
      app = Path.Combine(dir, "app");
      Directory.CreateDirectory(app);
      Directory.CreateDirectory(Path.Combine(dir, "tmp"));
      var bin = AppDomain.CurrentDomain.BaseDirectory;
      foreach (var file in Directory.GetFiles(bin, "*.dll").Concat(Directory.GetFiles(bin, "*.exe")))
        File.Copy(file, Path.Combine(app, Path.GetFileName(file)));

      // The token the stand-in accepts (any while none is set), encrypted as the agent stores it.
      var token = (string)api.Put("/stub/agent", new { })["authToken"] ?? "updater-test-token";
      var encrypted = new DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey).EncryptString(token);
      var config = File.ReadAllText(Path.Combine(bin, "FenvoTo.exe.config")).Replace("AGENT_AUTH_TOKEN_PLACEHOLDER", encrypted);
      File.WriteAllText(Path.Combine(app, "FenvoTo.exe.config"), config);
    }

    public void Dispose()
    {
      try { Directory.Delete(dir, true); } catch (Exception) { }
    }

    string MsiexecLog => Path.Combine(dir, "msiexec.log");

    Process Run(bool withMsiexec, params string[] args)
    {
      var tools = Path.Combine(dir, "tools");
      if (withMsiexec)
      {
        Directory.CreateDirectory(tools);
        File.WriteAllText(Path.Combine(tools, "msiexec.exe"), "#!/bin/sh\necho \"$@\" >> \"" + MsiexecLog + "\"\n");
        Process.Start("chmod", "+x \"" + Path.Combine(tools, "msiexec.exe") + "\"").WaitForExit();
      }
      var info = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "FenvoTo.exe") + "\" " + string.Join(" ", args))
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      info.EnvironmentVariables["MONO_IOMAP"] = "all";
      info.EnvironmentVariables["TMPDIR"] = Path.Combine(dir, "tmp");
      info.EnvironmentVariables["RAYGUN_LOG_FILE"] = Path.Combine(dir, "raygun.log");
      info.EnvironmentVariables["PATH"] = tools + ":" + Environment.GetEnvironmentVariable("PATH");
      var p = Process.Start(info);
      p.StandardError.ReadToEndAsync();
      p.StandardOutput.ReadToEnd();
      Assert.True(p.WaitForExit(60000));
      return p;
    }

    string SeedUpdate(string version, string payloadHash = null)
    {
      var id = Guid.NewGuid().ToString("N");
      api.Post("/stub/agent-updates", new { id, version, payloadHash, payloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("msi " + id)) });
      return id;
    }

    JObject RequestFor(string agentUpdateId) =>
      api.Get("/stub/agent-update-requests").Cast<JObject>().SingleOrDefault(r => (string)r["agentUpdateId"] == agentUpdateId);

    static string[] Statuses(JObject request) => request["statuses"].Select(s => (string)s["status"]).ToArray();

    [Fact]
    public void UpdateDownloadsTheVerifiedMsiAndStartsMsiexec()
    {
      var id = SeedUpdate("9.1.0.0");

      Assert.Equal(0, Run(true, id, "9.0.0.0").ExitCode);

      var request = RequestFor(id);
      Assert.Equal("9.0.0.0", (string)request["currentVersion"]);
      Assert.Equal(new[] { "downloadStarted", "started" }, Statuses(request));
      var msi = Path.Combine(dir, "tmp", "ValnoRio", "AESetup-9.1.0.0-" + id + ".msi");
      Assert.Equal("msi " + id, File.ReadAllText(msi));
      var line = File.ReadAllText(MsiexecLog);
      Assert.Contains("/qn /i", line);
      Assert.Contains("AESetup-9.1.0.0-" + id + ".msi", line);
      Assert.Contains("AEInstallLog-9.1.0.0-" + id + ".log", line);
    }

    [Fact]
    public void AWrongHashStopsTheUpdateWithVerificationFailed()
    {
      var id = SeedUpdate("9.1.0.0", payloadHash: "00000000000000000000000000000000");

      Run(true, id, "9.0.0.0");

      var request = RequestFor(id);
      Assert.Equal(new[] { "downloadStarted", "verificationFailed" }, Statuses(request));
      Assert.Equal("The payload hash did not match the supplied hash.", (string)request["statuses"][1]["errorMessage"]);
      Assert.False(File.Exists(MsiexecLog));
    }

    [Fact]
    public void AFailedLaunchReportsFailed()
    {
      var id = SeedUpdate("9.1.0.0");

      Run(false, id, "9.0.0.0");

      var request = RequestFor(id);
      Assert.Equal(new[] { "downloadStarted", "started", "failed" }, Statuses(request));
      Assert.StartsWith("Launch Payload: ", (string)request["statuses"][2]["errorMessage"]);
    }

    [Theory]
    [InlineData("2.5", "2.5.0.0", true)]
    [InlineData("2.5.0.1", "2.5.0.0", false)]
    [InlineData("2.5.1", "2.5", false)]
    [InlineData("beta", "beta", true)]
    [InlineData("beta", "2.5", false)]
    public void VersionsMatchWithMissingFieldsAsZero(string left, string right, bool match)
    {
      var useCases = Type.GetType("FenvoTo.Lib.AgentUpdates.UseCases, FenvoTo", true);
      var versionsMatch = useCases.GetMethod("VersionsMatch", BindingFlags.NonPublic | BindingFlags.Static);

      Assert.Equal(match, (bool)versionsMatch.Invoke(null, new object[] { left, right }));
    }

    [Theory]
    [InlineData(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "3")]
    [InlineData(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "3")]
    [InlineData(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "13")]
    public void UninstallFindsTheProductCodeAndStartsMsiexec(string uninstallKey, string build)
    {
      var version = "7." + new Random().Next(1000, 9999) + ".0";
      var code = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
      var other = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
      using (var key = Registry.LocalMachine.CreateSubKey(uninstallKey + "\\" + other))
      {
        key.SetValue("DisplayName", "Another App");
        key.SetValue("DisplayVersion", version);
      }
      using (var key = Registry.LocalMachine.CreateSubKey(uninstallKey + "\\" + code))
      {
        key.SetValue("DisplayName", "ValnoRio");
        key.SetValue("DisplayVersion", version);
      }
      // The keys stay (their names are new each run): deleting keys while other tests write the
      // registry upsets mono's registry.

      // The running version's build part, after its last dot, is cut off.
      Assert.Equal(0, Run(true, "uninstall", version + "." + build).ExitCode);

      var line = File.ReadAllText(MsiexecLog);
      Assert.StartsWith("/qn /x " + code + " /l*v", line, StringComparison.OrdinalIgnoreCase);
      Assert.Contains("AEUninstallLog.log", line);
    }

    [Fact]
    public void OneArgumentStopsBeforeAnyRequestAndIsReported()
    {
      var id = SeedUpdate("9.1.0.0");

      var p = Run(true, id);

      Assert.NotEqual(0, p.ExitCode);
      Assert.Null(RequestFor(id));
      Assert.Contains("IndexOutOfRangeException", File.ReadAllText(Path.Combine(dir, "raygun.log")));
    }
  }
}
