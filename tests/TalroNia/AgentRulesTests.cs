using System;
using System.Collections.Generic;
using System.Linq;
using QuaroMex.Entities;
using Xunit;
using Entities = global::TalroNia.Entities;
using Lib = global::TalroNia.Lib;

namespace Security.Tests.TalroNia
{
    /// <summary>
    /// The rules the agent's periodic jobs rest on.
    /// </summary>
    public class AgentRulesTests
    {
        [Fact]
        public void RetryInterval_SlotsDoubleUpToTheCollisionCap_AndTheBackoffIsCapped()
        {
            Assert.Equal(Enumerable.Range(0, 8), Lib.RetryInterval.GetSlotTimes(2, 6, 3));
            Assert.Equal(64, Lib.RetryInterval.GetSlotTimes(2, 6, 10).Count);
            Assert.Equal(3250, Lib.RetryInterval.GetBackoffInterval(1000, 5000, 250, 3));
            Assert.Equal(5000, Lib.RetryInterval.GetBackoffInterval(1000, 5000, 250, 9));
        }

        [Theory]
        [InlineData(5, 5, false, 100, 0, Entities.FetchDecision.UpToDate)]
        [InlineData(5, 5, true, 100, 0, Entities.FetchDecision.Fetch)]
        [InlineData(6, 5, false, 100, 200, Entities.FetchDecision.WaitForRetry)]
        [InlineData(6, 5, true, 100, 200, Entities.FetchDecision.WaitForRetry)]
        [InlineData(6, -1, false, 100, 200, Entities.FetchDecision.Fetch)]
        [InlineData(6, 5, false, 300, 200, Entities.FetchDecision.Fetch)]
        public void DecideFetch(long serverUpdatedAt, long updatedAt, bool forced, long now, long retryNotBefore, Entities.FetchDecision expected)
        {
            Assert.Equal(expected, Lib.ConfigurationItems.DecideFetch(serverUpdatedAt, updatedAt, forced, now, retryNotBefore));
        }

        [Fact]
        public void AFailedFetchTakesTheAgentOfflineOnlyWithNothingLoaded()
        {
            Assert.True(Lib.ConfigurationItems.FailureTakesAgentOffline(Lib.ConfigurationItems.LoadUpdatedAt(false, () => 7)));
            Assert.False(Lib.ConfigurationItems.FailureTakesAgentOffline(Lib.ConfigurationItems.LoadUpdatedAt(true, () => 7)));
        }

        [Fact]
        public void SettingsConfiguration_RenamesTheLogInUserOnlyWhenKeptAndRenamed()
        {
            var renames = new List<string>();
            OperatingSystemLogInRequestsConfiguration stored = null;
            Action<OperatingSystemLogInRequestsConfiguration, OperatingSystemLogInRequestsConfiguration> handle = (current, next) =>
                Lib.SettingsConfiguration.HandleOperatingSystemLogInRequestsConfiguration(current, (from, to) => renames.Add(from + ">" + to), next, c => stored = c);
            var old = new OperatingSystemLogInRequestsConfiguration { LogInUsername = "tech" };

            handle(old, new OperatingSystemLogInRequestsConfiguration { LogInUsername = "admin2" });
            handle(old, new OperatingSystemLogInRequestsConfiguration { LogInUsername = "admin3", DeleteUserOnLogOff = true });
            handle(old, new OperatingSystemLogInRequestsConfiguration { LogInUsername = "tech" });

            Assert.Equal(new[] { "tech>admin2" }, renames);
            Assert.Equal("tech", stored.LogInUsername);
        }

        static Lib.LocalTrustedCertificate Local(string thumbprint) => new Lib.LocalTrustedCertificate { Thumbprint = thumbprint, IsValid = true };
        static Lib.RootCertificate Server(string thumbprint, bool allowed) => new Lib.RootCertificate { Thumbprint = thumbprint, Allowed = allowed };

        [Fact]
        public void RootCertificates_UnknownDisallowedAndNotPresent()
        {
            var local = new List<Lib.LocalTrustedCertificate> { Local("A"), Local("B"), Local("C") };
            var server = new List<Lib.RootCertificate> { Server("A", true), Server("B", false), Server("D", true) };

            Assert.Equal(new[] { "B", "C" }, Lib.LocalTrustedCertificates.GetAllUnknown(Lib.RootCertificates.GetAllAllowed(server), local).Select(c => c.Thumbprint));
            Assert.Empty(Lib.LocalTrustedCertificates.GetAllUnknown(new List<Lib.RootCertificate>(), local));
            Assert.Equal(new[] { "B" }, Lib.LocalTrustedCertificates.GetAllDisallowed(Lib.RootCertificates.GetAllDisallowed(server), local).Select(c => c.Thumbprint));
            Assert.Equal(new[] { "D" }, Lib.RootCertificates.GetAllNotPresent(Lib.RootCertificates.GetAllAllowed(server), local).Select(c => c.Thumbprint));
        }

        [Fact]
        public void ALogonWithATakenRequestStartsTechnicianMode_OtherChangesDoNot()
        {
            var events = new List<string>();
            Action<bool, string> run = (isLogon, requestId) => Lib.OperatingSystemLogInRequests.CreateTechnicianModeSession(
                id => new TechnicianModeSession { Id = "session-of-" + id },
                () => { events.Add("take"); return requestId; },
                isLogon,
                (on, by) => events.Add("mode " + on),
                session => events.Add("session " + session.Id),
                payload => events.Add("event"),
                line => { });

            run(false, "r1");
            run(true, null);
            run(true, "r1");

            Assert.Equal(new[] { "take", "take", "session session-of-r1", "event", "mode True" }, events);
        }

        static List<string> SessionChange(bool adminLoginDisabled, bool tempUsersRemain, bool logoff)
        {
            var done = new List<string>();
            Lib.OperatingSystemLogInRequests.OnSessionChange(adminLoginDisabled, () => done.Add("password"), () => done.Add("delete profiles"),
                "1", "0", () => tempUsersRemain, logoff, !logoff, new Dictionary<string, string> { ["LastLoggedOnUser"] = "u" },
                () => done.Add("reset count"), _ => done.Add("restore last user"), _ => done.Add("restore privacy"), _ => done.Add("restore animation"),
                () => { }, () => done.Add("sweep"), "tech", _ => { }, _ => { });
            return done;
        }

        [Fact]
        public void SessionChange_LogoffRestoresAndSweeps_CleanupOnlyWhileTempUsersRemainOrAdminLogInIsOn()
        {
            Assert.Equal(new[] { "restore animation", "restore privacy", "restore last user", "sweep" }, SessionChange(true, false, true));
            Assert.Equal(new[] { "restore animation", "restore privacy", "restore last user", "sweep", "delete profiles" }, SessionChange(false, false, true));
            Assert.Equal(new[] { "reset count" }, SessionChange(true, false, false));
            Assert.Equal(new[] { "reset count", "password" }, SessionChange(true, true, false));
        }

        [Fact]
        public void RealtimeEvents_AKeyThatDoesNotDecryptIsRefusedBeforeConnecting()
        {
            var log = new List<string>();
            var events = new global::TalroNia.Adapters.RealtimeEvents.AblyServerSentEvents(log.Add);

            Assert.False(events.Subscribe(_ => { }, "0f8fad5b-d9cb-469f-a165-70867728950e", "not-a-key").GetAwaiter().GetResult());
            Assert.False(events.Subscribe(_ => { }, "0f8fad5b-d9cb-469f-a165-70867728950e", "00112233445566778899aabbccddeeff:00").GetAwaiter().GetResult());
            Assert.DoesNotContain("Subscribing", log);
        }
    }
}
