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
    /// each test seeds the server, starts the agent and waits for what lands in state or registry.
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
            api.Put("/stub/agent", new { authToken = "agent-token" });
        }

        public void Dispose() => service.StopAgent();

        static void Until(Func<bool> condition, string what) =>
            Assert.True(SpinWait.SpinUntil(() => { try { return condition(); } catch (Exception) { return false; } }, Wait), what);

        static RegistryKey AgentStatus() => Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio\AgentStatus");

        [Fact]
        public void ComputerConfiguration_IsAppliedToStateAndRetryIntervals()
        {
            api.Put("/stub/configuration", new
            {
                isEnabled = true, unknownCertificatesReportingLimit = 7, offlinePublicKey = "offline-key",
                retryIntervalRegistrationMultiplierOverride = 11, retryIntervalLoginMultiplierOverride = 22
            });
            service.StartAgent();

            Until(() => core.State.GetUnknownCertificatesReportingLimit() == 7, "configuration applied");
            System.IO.File.AppendAllText("/tmp/agent/dbg.txt", DateTime.Now.ToString("HH:mm:ss.fff") + " " + core.RetryInterval.registrationMultiplier + " " + core.RetryInterval.loginMultiplier + " " + api.Get("/stub/calls").ToString().Length + "\n");
            Assert.True(core.State.IsEnabled());
            Assert.Equal((11000, 22000), (core.RetryInterval.registrationMultiplier, core.RetryInterval.loginMultiplier));
            Assert.Equal(api.BaseUrl + "/api/computer/checkIn", core.ApiEndpoint.API_POST_COMPUTER_CHECK_IN_ENDPOINT.ResourceUrl);
        }

        [Fact]
        public void CheckIn_ReachesTheServer_AndTheAgentStatusIsWritten()
        {
            api.Put("/stub/configuration", new { isEnabled = true });
            var before = api.Get("/stub/check-ins").Count();
            service.StartAgent();

            Until(() => api.Get("/stub/check-ins").Count() > before, "check-in");
            Assert.Equal("agent-token", (string)api.Get("/stub/check-ins").Last()["authorization"]);
            Until(() => AgentStatus().GetValue("LastCheckedInAt") != null, "LastCheckedInAt");
            Assert.Equal(1, AgentStatus().GetValue("IsEnabled"));
        }

        [Fact]
        public void Settings_AreFetchedAndStored()
        {
            api.Put("/stub/settings", new { alertTitleMspName = "Acme IT", areLocalTempRequestsDenied = true });
            service.StartAgent();

            Until(() => core.State.GetAreLocalTempRequestsDenied(), "settings applied");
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
            service.StartAgent();

            Until(() => core.State.GetRules().Any(rule => rule.Id == id), "rules stored");
            Assert.True(core.State.GetRules().Single(rule => rule.Id == id).IsAdminElevation());
        }

        [Fact]
        public void RootCertificates_AreCachedAndComparedWithTheLocalStore()
        {
            var thumbprint = Guid.NewGuid().ToString("N").ToUpperInvariant();
            api.Post("/stub/root-certificates", new[] { new { allowed = true, thumbprint } });
            service.StartAgent();

            Until(() => core.RootCertificates.rootCertificates.Any(c => c.Thumbprint == thumbprint), "root certificates cached");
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
            service.StartAgent();

            Until(() => File.Exists(trigger), "AutoBlocker told");
            // Read as 011 reads it.
            var stored = QuaroMex.Lib.State.GetAutoBlockerConfiguration(Decrypt,
                () => Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio").GetValue("AutoBlockerConfiguration") as string);
            Assert.Contains(stored.Rules, rule => rule.Id == id);
        }
    }
}
