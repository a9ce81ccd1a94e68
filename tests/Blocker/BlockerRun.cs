using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using QuaroMex.Adapters.Encryption;
using QuaroMex.Entities;
using Xunit;

namespace Security.Tests.Blocker
{
    [CollectionDefinition("Blocker runs", DisableParallelization = true)]
    public class BlockerRunsCollection
    {
    }

    /// <summary>
    /// RalraRio.exe started in one of its modes, with a temp folder of its own (where the agent's
    /// trigger files go) and the state it reads seeded in HKLM\SOFTWARE\ValnoRio.
    /// </summary>
    internal sealed class BlockerRun : IDisposable
    {
        internal static readonly DpapiCryptoWithLegacyFallback Encryption = new DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
        internal static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalraRio.exe");

        internal readonly string Directory = Path.Combine(Path.GetTempPath(), "blocker-" + Guid.NewGuid().ToString("N"));
        internal string TempDirectory => Path.Combine(Directory, "tmp", "ValnoRio");
        internal string LogDirectory => Path.Combine(Directory, "diagnostics");
        internal Process Process;

        internal BlockerRun(string deployment, AutoBlockerConfiguration configuration)
        {
            System.IO.Directory.CreateDirectory(TempDirectory);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
            {
                key.SetValue("Deployment", deployment ?? "");
                key.SetValue("LocalDiagnosticLoggingEnabled", "1");
                key.SetValue("Settings", Encryption.EncryptString(JsonConvert.SerializeObject(new QuaroMex.Lib.State.Settings()
                {
                    AuthToken = "blocker-token",
                    ComputerId = "blocker-computer",
                    DiagnosticLoggingOutputDirectory = LogDirectory,
                    WindowsEventLoggingEnabled = true
                })));
                key.SetValue("AutoBlockerConfiguration", Encryption.EncryptString(JsonConvert.SerializeObject(configuration)));
                key.DeleteValue("TechnicianModeSession", false);
            }
        }

        /// <summary>
        /// Runs RalraRio.exe as `mono RalraRio.exe args` does, from Mono's C# shell, which first makes
        /// Mono's registry tell open keys apart, as the tests do for themselves (TestAssembly.cs): the
        /// blocker reads HKLM\SOFTWARE\ValnoRio from several threads at once.
        /// </summary>
        internal BlockerRun StartInMono(string arguments = "")
        {
            var keepOpenKeysApart = "typeof(Microsoft.Win32.RegistryKey).Assembly.GetType(\"Microsoft.Win32.KeyHandler\")"
                + ".GetField(\"key_to_handler\", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)"
                + ".SetValue(null, new System.Collections.Hashtable());";
            var run = $"var exitCode = System.AppDomain.CurrentDomain.ExecuteAssembly(@\"{Exe}\", \"{arguments}\".Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries));";
            return Start("csharp", "-e '" + keepOpenKeysApart + " " + run + "'");
        }

        internal BlockerRun Start(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, WorkingDirectory = Directory };
            startInfo.EnvironmentVariables["TMPDIR"] = Path.Combine(Directory, "tmp");
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process = Process.Start(startInfo);
            return this;
        }

        /// <summary>
        /// Waits until the blocker has written the given line to its diagnostic log.
        /// </summary>
        internal bool WaitForLog(string line, int milliseconds = 20000)
        {
            return Eventually(() => System.IO.Directory.Exists(LogDirectory)
                && System.IO.Directory.GetFiles(LogDirectory).Length > 0
                && File.ReadAllText(System.IO.Directory.GetFiles(LogDirectory)[0]).Contains(line), milliseconds);
        }

        internal static bool Eventually(Func<bool> condition, int milliseconds = 20000)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < milliseconds)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        internal static AutoBlockerConfiguration Configuration(string fileNameToMonitor, List<AutoBlockerRule> rules)
        {
            return new AutoBlockerConfiguration() { Mode = "live", Rules = rules, FileNamesOfProcessesToMonitor = new List<string>() { fileNameToMonitor } };
        }

        /// <summary>
        /// Runs a process and tells whether it ran to its end (or was ended by the blocker).
        /// </summary>
        internal static bool RunsToItsEnd(string path)
        {
            var process = FilterDriverTests.Run(path, "0.5");
            Assert.True(process.WaitForExit(30000));
            return process.ExitCode == 0;
        }

        /// <summary>
        /// The blocker's own close signal, then a kill if it is still there.
        /// </summary>
        public void Dispose()
        {
            try
            {
                File.WriteAllText(Path.Combine(TempDirectory, "autoblockerClose.txt"), "");
                if (Process != null && !Process.WaitForExit(10000)) Process.Kill();
                // mono-service runs the service in a process of its own, named in its lock file;
                // there Environment.Exit does not end it.
                var serviceLock = Path.Combine(Directory, "service.lock");
                if (File.Exists(serviceLock)) Process.GetProcessById(int.Parse(File.ReadAllText(serviceLock).Trim())).Kill();
            }
            catch (Exception)
            {
            }
        }
    }
}
