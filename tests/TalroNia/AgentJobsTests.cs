using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using QuaroMex.Entities;
using Security.Tests.Support;
using TalroNia;
using Xunit;

namespace Security.Tests.TalroNia
{
    /// <summary>
    /// The agent's periodic jobs as its start sets them going, against the stand-in API server;
    /// each test seeds the server, starts the agent, waits (watching the server only) until the
    /// job made its calls, stops the agent and reads what landed in state or registry. (Mono's
    /// registry drops a key open in one thread when another thread closes the same key, so the
    /// test does not read it while the agent runs.)
    /// </summary>
    [Collection("AgentPipe")]
    public class AgentJobsTests : IClassFixture<ApiServerFixture>, IDisposable
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        readonly ApiServerFixture api;
        readonly AgentService service = new AgentService();
        readonly Core core;

        public AgentJobsTests(ApiServerFixture api)
        {
            this.api = api;
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio").Close();
            core = Core.GetCore();
            core.State.SetAuthToken("agent-token");
            core.State.SetComputerId("0f8fad5b-d9cb-469f-a165-70867728950e");
            core.State.ClearUpdatedAt();
            // Comparing with this machine's roots builds every chain, which is slow under Mono; only
            // the root-certificate test has a cached server list to compare.
            core.RootCertificates.rootCertificates = null;
            api.Put("/stub/agent", new { authToken = "agent-token" });
            // The realtime subscription logs from its own thread; under Mono a registry read in
            // another thread can hide a write from the next read, so only the realtime test has it.
            api.Put("/stub/configuration", new { encryptedRealtimeEventsApiKey = "" });
        }

        public void Dispose() => service.StopAgent();

        /// <summary>
        /// Starts the agent, waits until it has made the given API calls in that order ("GET
        /// /api/..."), and stops it once its running job is done.
        /// </summary>
        void RunAgentUntilItCalls(params string[] calls)
        {
            StartAgentUntilItCalls(api, service, calls);
            service.StopAgent();
        }

        internal static void StartAgentUntilItCalls(ApiServerFixture api, AgentService service, params string[] calls)
        {
            var before = api.Get("/stub/calls").Count();
            service.StartAgent();
            Assert.True(SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(100);
                var next = 0;
                foreach (var call in api.Get("/stub/calls").Skip(before))
                    if (next < calls.Length && (string)call["method"] + " " + (string)call["path"] == calls[next]) next++;
                return next == calls.Length;
            }, Wait), string.Join(", ", calls));
        }

        static RegistryKey AgentStatus() => Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio\AgentStatus");

        [Fact]
        public void ComputerConfiguration_IsAppliedToStateAndRetryIntervals()
        {
            api.Put("/stub/configuration", new
            {
                isEnabled = true, unknownCertificatesReportingLimit = 7, offlinePublicKey = "offline-key",
                retryIntervalRegistrationMultiplierOverride = 11, retryIntervalLoginMultiplierOverride = 22
            });
            RunAgentUntilItCalls("GET /api/computer/autoBlockerRules");

            Assert.Equal(7, core.State.GetUnknownCertificatesReportingLimit());
            Assert.True(core.State.IsEnabled());
            Assert.Equal((11000, 22000), (core.RetryInterval.registrationMultiplier, core.RetryInterval.loginMultiplier));
            Assert.Equal(api.BaseUrl + "/api/computer/checkIn", core.ApiEndpoint.API_POST_COMPUTER_CHECK_IN_ENDPOINT.ResourceUrl);
        }

        [Fact]
        public void CheckIn_ReachesTheServer_AndTheAgentStatusIsWritten()
        {
            api.Put("/stub/configuration", new { isEnabled = true });
            RunAgentUntilItCalls("POST /api/computer/checkIn");

            Assert.Equal("agent-token", (string)api.Get("/stub/check-ins").Last()["authorization"]);
            Assert.NotNull(AgentStatus().GetValue("LastCheckedInAt"));
            Assert.Equal(1, AgentStatus().GetValue("IsEnabled"));
        }

        [Fact]
        public void Settings_AreFetchedAndStored()
        {
            api.Put("/stub/settings", new { alertTitleMspName = "Acme IT", areLocalTempRequestsDenied = true });
            RunAgentUntilItCalls("GET /api/computer/rules");

            Assert.True(core.State.GetAreLocalTempRequestsDenied());
            Assert.Equal("Acme IT", QuaroMex.Lib.State.GetAlertTitleMspName(Decrypt));
            Assert.NotEqual(-1, core.State.GetUpdatedAt("Settings"));
        }

        static string Decrypt(string value) =>
            new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey).DecryptString(value);

        [Fact]
        public void Rules_AreFetchedIntoState()
        {
            var id = "rule-" + Guid.NewGuid().ToString("N");
            api.Post("/stub/rules", new[] { new { id, approved = true, elevationType = "admin" } });
            RunAgentUntilItCalls("GET /api/computer/autoBlockerRules");

            Assert.True(core.State.GetRules().Single(rule => rule.Id == id).IsAdminElevation());
        }

        [Fact]
        public void RootCertificates_AreCachedAndComparedWithTheLocalStore()
        {
            var thumbprint = Guid.NewGuid().ToString("N").ToUpperInvariant();
            api.Post("/stub/root-certificates", new[] { new { allowed = true, thumbprint } });
            RunAgentUntilItCalls("GET /api/computer/rootCertificates");

            Assert.True(SpinWait.SpinUntil(() => core.RootCertificates.rootCertificates?.Any(c => c.Thumbprint == thumbprint) == true, Wait), "root certificates cached");
            // Allowed by the server, absent from this machine's trusted roots.
            Assert.Contains(core.RootCertificates.GetAllNotPresent(), c => c.Thumbprint == thumbprint);
        }

        [Fact]
        public void AutoBlockerRules_AreStoredEncryptedAndTheBlockerIsTold()
        {
            var trigger = QuaroMex.Lib.ApplicationPaths.GetTempFilePath("autoblockerUpdate.txt");
            File.Delete(trigger);
            var id = "ab-" + Guid.NewGuid().ToString("N");
            api.Post("/stub/autoblocker-rules", new[] { new { id, action = "block" } });
            RunAgentUntilItCalls("GET /api/computer/autoBlockerRules");

            Assert.True(File.Exists(trigger), "AutoBlocker told");
            // Read as 011 reads it.
            var stored = QuaroMex.Lib.State.GetAutoBlockerConfiguration(Decrypt,
                () => Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio").GetValue("AutoBlockerConfiguration") as string);
            Assert.Contains(stored.Rules, rule => rule.Id == id);
        }

        [Fact]
        public void ProcessesToMonitor_AreStoredKeepingTheBlockersMode()
        {
            core.State.SetAutoBlockerMode("live");
            var fileName = "monitored-" + Guid.NewGuid().ToString("N") + ".exe";
            api.Post("/stub/processes-to-monitor", new[] { new { fileName } });
            RunAgentUntilItCalls("GET /api/computer/processesToMonitor");

            var stored = QuaroMex.Lib.State.GetAutoBlockerConfiguration(Decrypt,
                () => Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio").GetValue("AutoBlockerConfiguration") as string);
            Assert.Equal("live", stored.Mode);
            Assert.Contains(fileName, stored.FileNamesOfProcessesToMonitor);
        }

        [Fact]
        public void ActiveUsers_AreStoredForTheTechnicianModeLauncher()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio", true))
                key.DeleteValue("ActiveUsersInfo", false);
            service.StartAgent();
            Assert.True(SpinWait.SpinUntil(() => QuaroMex.Lib.State.GetActiveUsers().Count > 0, Wait), "active users stored");
            service.StopAgent();

            // This session's user, whose groups the host does not give here; 007 reads the list.
            Assert.Equal(Environment.UserName, QuaroMex.Lib.State.GetActiveUsers().Single().Name);
            Assert.True(PelneTia.Core.CreateForCurrentProcess().UseCases.Overlay.ShouldOverlayAuthenticate());
        }
    
        [Fact]
        public void RealtimeEvents_AreReceivedOnTheComputersChannel_AndForceARefresh()
        {
            api.Put("/stub/configuration", new { encryptedRealtimeEventsApiKey = (string)api.Get("/stub/realtime")["encryptedKey"] });
            var streams = (int)api.Get("/stub/realtime")["openStreams"];
            service.StartAgent();
            Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(100); return (int)api.Get("/stub/realtime")["openStreams"] > streams; }, Wait), "subscribed");
            var before = api.Get("/stub/calls").Count();

            Assert.Equal(1, (int)api.Post("/stub/realtime/0f8fad5b-d9cb-469f-a165-70867728950e", new { message = "settings changed" })["delivered"]);

            // Fetched again although nothing changed on the server.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(100);
                return api.Get("/stub/calls").Skip(before).Any(call => (string)call["path"] == "/api/computer/settings");
            }, Wait), "refresh");
        }
    
        [Fact]
        public void ASendStateRefreshCommandFileMakesTheAgentCheckInAgain()
        {
            var commandFile = Path.Combine(QuaroMex.Lib.State.GetCommonDataPath() ?? QuaroMex.Lib.ApplicationPaths.GetDefaultCommonDataDirectory(), "sendStateRefresh.txt");
            StartAgentUntilItCalls(api, service, "POST /api/computer/checkIn");
            var before = api.Get("/stub/check-ins").Count();

            File.WriteAllText(commandFile, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"requestedAt\":1}")) + Environment.NewLine);

            Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(100); return api.Get("/stub/check-ins").Count() > before; }, Wait), "checked in again");
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(commandFile), Wait), "command file removed");
        }
    }
}
