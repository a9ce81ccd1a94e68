using System;
using System.Linq;
using AEOperatingSystemLogInRequestLauncher.Lib;
using Newtonsoft.Json.Linq;
using QuaroMex.Entities;
using QuaroMex.Lib;
using Security.Tests.Support;
using Xunit;
using static Security.Tests.Launcher.LauncherRig;

namespace Security.Tests.Launcher
{
    /// <summary>
    /// The JIT log-in launcher (001), started from its Main by the agent's JIT broker for the
    /// attempt the broker made, against the stand-in API server. WinForms: run under xvfb-run.
    /// </summary>
    [Collection("AgentPipe")]
    public class LauncherTests : IClassFixture<ApiServerFixture>, IClassFixture<LauncherAgentFixture>
    {
        readonly ApiServerFixture api;
        readonly LauncherAgentFixture agent;

        public LauncherTests(ApiServerFixture api, LauncherAgentFixture agent)
        {
            this.api = api;
            this.agent = agent;
            api.Put("/stub/agent", new { authToken = AuthToken });
            SeedAgentSettings();
        }

        JObject Request(string id) => (JObject)api.Get("/stub/requests/" + id);

        static JObject Qr(JitLogIn login, string property) => JObject.Parse(login.Launcher.WaitForQr(property));

        [Fact]
        public void OnlineQrLogIn_CreatesTheRequest_ShowsItsQr_AndReportsTheAuthenticationToTheAgent()
        {
            using (var login = agent.StartLogIn())
            {
                var qr = Qr(login, "requestId");
                var id = (string)qr["requestId"];
                Assert.Equal("agent-key", (string)qr["publicKey"]);
                // Local groups from the machine's store, less BUILTIN\Users; no domain part off a domain.
                var sent = (JObject)Request(id)["body"];
                var groups = sent["selectedLocalGroups"].Values<string>().ToList();
                Assert.Contains("root", groups);
                Assert.DoesNotContain("users", groups);
                Assert.Null(sent["domainName"]);

                api.Post("/stub/requests/" + id + "/approve");
                login.WaitForLauncherExit();

                var report = Assert.Single(login.ReportsSoFar());
                Assert.Equal((login.AttemptId, id, false), (report.AttemptId, report.RequestId, report.Offline));
                Assert.Equal(JitLogonPhase.Prepared, login.Wait.GetAwaiter().GetResult().Phase);
            }
        }

        [Fact]
        public void PushApproval_LinkRequestsApproval_AndClosingTheWindowWithdrawsIt()
        {
            using (var login = agent.StartLogIn())
            {
                var id = (string)Qr(login, "requestId")["requestId"];

                login.Launcher.ClickRequestApproval();
                WaitUntil(() => login.Launcher.ApprovalStatus() == "Approval request sent. Waiting for approval from the mobile app.", "the approval status");
                Assert.Single(Request(id)["approvalRequests"]);

                login.Launcher.Close();
                login.WaitForLauncherExit();
                Assert.Equal("withdrawn", (string)Request(id)["state"]);
                Assert.Empty(login.ReportsSoFar());
                // Ends the poll, which a withdrawn request does not.
                api.Post("/stub/requests/" + id + "/expire");
            }
        }

        [Theory]
        [InlineData("expire", "Can not authenticate the Request.", "pending")]
        [InlineData("deny", "The Request was denied.", "denied")]
        [InlineData("fail", "Can not authenticate the Request.", "failed")]
        public void Poll_EndsOnExpiredDeniedOrFailed_WithItsMessage_AndNoReport(string action, string message, string state)
        {
            using (var login = agent.StartLogIn())
            {
                var id = (string)Qr(login, "requestId")["requestId"];

                api.Post("/stub/requests/" + id + "/" + action);
                Assert.Equal(message, login.Launcher.DismissMessageBox());
                login.WaitForLauncherExit();

                Assert.Empty(login.ReportsSoFar());
                // Without a pushed approval nothing is withdrawn.
                Assert.Equal(state, (string)Request(id)["state"]);
            }
        }

        [Fact]
        public void OfflineChallenge_WhenCreateFails_TheRightCodeIsReportedOffline()
        {
            using (ApiUnreachable())
            using (var login = agent.StartLogIn())
            {
                var secret = OpenChallenge((string)Qr(login, "offlineChallenge")["offlineChallenge"]);
                Assert.Equal((ComputerId, OfflineJitAdminFlow.PURPOSE_JIT_LOG_IN), ((string)secret["computerId"], (int)secret["purpose"]));

                login.Launcher.EnterCode(((string)secret["code"]).ToLowerInvariant());
                login.WaitForLauncherExit();

                var report = Assert.Single(login.ReportsSoFar());
                Assert.Equal((login.AttemptId, true), (report.AttemptId, report.Offline));
                Assert.True(Guid.TryParse(report.RequestId, out _));
            }
        }

        [Fact]
        public void OfflineChallenge_WrongCodesPauseTwoSeconds_AndTwoMinutesFromTheFourthMiss()
        {
            using (ApiUnreachable())
            using (var login = agent.StartLogIn())
            {
                var code = (string)OpenChallenge((string)Qr(login, "offlineChallenge")["offlineChallenge"])["code"];
                var wrong = (code[0] == 'A' ? "B" : "A") + code.Substring(1);

                foreach (var pause in new[] { 2000, 2000, 2000, 120000 })
                    Assert.Equal("False|True|Response code was not accepted.|" + pause, login.Launcher.EnterCode(wrong));

                Assert.Empty(login.ReportsSoFar());
            }
        }

        [Fact]
        public void OfflineChallenge_SealsTheCodeForTheKeyHolder_AndValidatesTypedInput()
        {
            var (challenge, code) = OfflineJitAdminFlow.GenerateChallenge("pc-1", OfflinePublicKeyBase64);
            var secret = OpenChallenge(OfflineChallengeResponse.EncodeOfflineChallengeData(challenge));
            Assert.Equal((code, 2, "pc-1"), ((string)secret["code"], (int)secret["purpose"], (string)secret["computerId"]));
            Assert.Matches("^[A-HJ-NP-Z2-9]{8}$", code);
            Assert.DoesNotContain(code, challenge);
            Assert.NotEqual(code, OfflineJitAdminFlow.GenerateChallenge("pc-1", OfflinePublicKeyBase64).responseCodePlaintext);

            Assert.True(OfflineJitAdminFlow.ValidateResponse(code, " " + code.ToLowerInvariant() + " "));
            Assert.False(OfflineJitAdminFlow.ValidateResponse(code, code.Substring(0, 7) + (code[7] == '2' ? "3" : "2")));
            Assert.False(OfflineJitAdminFlow.ValidateResponse(code, code.Substring(0, 7)));
            Assert.False(OfflineJitAdminFlow.ValidateResponse(code, null));
            Assert.False(OfflineJitAdminFlow.ValidateResponse(null, ""));
        }
    }
}
