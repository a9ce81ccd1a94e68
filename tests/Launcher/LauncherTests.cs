using System;
using System.Linq;
using System.Windows.Forms;
using AEOperatingSystemLogInRequestLauncher;
using AEOperatingSystemLogInRequestLauncher.Lib;
using QuaroMex.Lib;
using Xunit;
using static Security.Tests.Launcher.LauncherRig;

namespace Security.Tests.Launcher
{
    /// <summary>
    /// The JIT log-in launcher (001), run as Program.Main runs it, against an agent on the pipe.
    /// WinForms: run under xvfb-run.
    /// </summary>
    [Collection("AgentPipe")]
    public class LauncherTests
    {
        sealed class MainFormParts
        {
            public MainForm Form;
            public PlaceholderTextBox Code;
            public RoundedButton Submit;
            public Label Error;

            public MainFormParts(MainForm form)
            {
                Form = form;
                Code = Field<PlaceholderTextBox>(form, "TextOfflineChallengeResponse");
                Submit = Field<RoundedButton>(form, "ButtonOfflineChallengeSubmit");
                Error = Field<Label>(form, "LabelOfflineChallengeError");
            }

            /// <summary>
            /// Types the code once the button would take it, and clicks.
            /// </summary>
            public void Enter(string code)
            {
                WaitUntil(() => (bool)Form.Invoke(new Func<bool>(() =>
                {
                    Code.Text = code;
                    return Submit.Enabled;
                })), "the submit button");
                OnUiThread(Form, () => Submit.PerformClick());
            }
        }

        [Fact]
        public void OfflineChallenge_WhenCreateFails_RightCodeIsReportedOffline()
        {
            SetAgentSettings(null);
            using (var agent = new TestAgent())
            {
                var (form, thread) = Start(agent);
                var parts = new MainFormParts(form);
                var secret = OpenChallenge((string)Qr.WaitFor("offlineChallenge", Timeout)["offlineChallenge"]);
                Assert.Equal(ComputerId, (string)secret["computerId"]);
                Assert.Equal(OfflineJitAdminFlow.PURPOSE_JIT_LOG_IN, (int)secret["purpose"]);

                parts.Enter(((string)secret["code"]).ToLowerInvariant());
                WaitForExit(thread);

                var report = Assert.Single(agent.ReportsSoFar());
                Assert.Equal((agent.AttemptId, true), (report.AttemptId, report.Offline));
                Assert.True(Guid.TryParse(report.RequestId, out _));
            }
        }

        [Fact]
        public void OfflineChallenge_WrongCodesPauseTwoSecondsAndTwoMinutesFromTheFourthMiss()
        {
            SetAgentSettings(null);
            using (var agent = new TestAgent())
            {
                var (form, thread) = Start(agent);
                var parts = new MainFormParts(form);
                var code = (string)OpenChallenge((string)Qr.WaitFor("offlineChallenge", Timeout)["offlineChallenge"])["code"];
                var wrong = (code[0] == 'A' ? "B" : "A") + code.Substring(1);

                foreach (var expectedPause in new[] { 2000, 2000, 2000, 120000 })
                {
                    parts.Enter(wrong);
                    var after = (Tuple<bool, bool, string, int>)form.Invoke(new Func<Tuple<bool, bool, string, int>>(() => Tuple.Create(
                        parts.Submit.Enabled, parts.Error.Visible, parts.Error.Text,
                        Field<Timer>(form, "_offlineCooldownTimer").Interval)));
                    Assert.Equal(Tuple.Create(false, true, "Response code was not accepted.", expectedPause), after);
                }

                Assert.Empty(agent.ReportsSoFar());
                OnUiThread(form, form.Close);
                WaitForExit(thread);
            }
        }

        [Fact]
        public void OfflineChallenge_SealsTheCodeForTheKeyHolderAndValidatesTypedInput()
        {
            var (challenge, code) = OfflineJitAdminFlow.GenerateChallenge("pc-1", OfflinePublicKeyBase64);
            var encoded = OfflineChallengeResponse.EncodeOfflineChallengeData(challenge);
            var secret = OpenChallenge(encoded);
            Assert.Equal((code, 2, "pc-1"), ((string)secret["code"], (int)secret["purpose"], (string)secret["computerId"]));
            Assert.Matches("^[A-HJ-NP-Z2-9]{8}$", code);
            Assert.DoesNotContain(code, challenge);
            Assert.NotEqual(code, OfflineJitAdminFlow.GenerateChallenge("pc-1", OfflinePublicKeyBase64).responseCodePlaintext);

            Assert.True(OfflineJitAdminFlow.ValidateResponse(code, " " + code.ToLowerInvariant() + " "));
            var wrong = (code[7] == '2' ? "3" : "2");
            Assert.False(OfflineJitAdminFlow.ValidateResponse(code, code.Substring(0, 7) + wrong));
            Assert.False(OfflineJitAdminFlow.ValidateResponse(code, code.Substring(0, 7)));
            Assert.False(OfflineJitAdminFlow.ValidateResponse(code, null));
            Assert.False(OfflineJitAdminFlow.ValidateResponse(null, ""));
        }
    }
}
