using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using PelraRel;
using Security.Tests.Support;
using QuaroMex.Entities;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using Xunit;

namespace Security.Tests.Approval
{
    [CollectionDefinition("Approval WinForms", DisableParallelization = true)]
    public class ApprovalWinFormsCollection { }

    /// <summary>
    /// The 006 WinForms screens, driven as a host drives them: the wait screen polls the stand-in
    /// API, or a listener that answers a set reply and counts the GETs, with the agent's token from
    /// the registry (MONO_REGISTRY_PATH).
    /// </summary>
    [Collection("Approval WinForms")]
    public class ApprovalScreensTests
    {
        const string Token = "approval-test-token";
        static readonly App App = new App { fileName = "setup.exe", productName = "Setup" };
        readonly List<string> calls = new List<string>();

        public ApprovalScreensTests()
        {
            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio").Close();
            global::TalroNia.Lib.State.SetAuthToken(encryption.DecryptString, encryption.EncryptString, Token);
        }

        [Fact]
        public void WaitScreen_FollowsTheAdminsDecisionInTheStandInApi()
        {
            using (var api = new ApiServerFixture())
            {
                var id = (string)api.Post("/stub/approval-requests", new { @event = new { id = "e1" } })["request"]["id"];
                var wait = ShowWait(api.BaseUrl + "/api/requests", id, null);
                Pump(() => false, 1500);
                Assert.Empty(calls);

                api.Post("/stub/approval-requests/" + id + "/approve", new { ruleCreated = true });
                Pump(() => calls.Any(c => c.StartsWith("approved log")));

                Assert.Equal(new[] { "getRules", "rule form " + id, "approved log " + id + " e1 Approved True" }, calls);
                wait.Dispose();
            }
        }

        [Fact]
        public void Approved_WithoutRule_HidesTheWaitAndOpensTheApprovedForm()
        {
            using (var api = new RequestsApi(Reply("APPROVED", false, null)))
            {
                var wait = ShowWait(api, null);
                Pump(() => calls.Any(c => c.StartsWith("approved log")));

                Assert.Equal(new[] { "getRules", "approved form r1", "approved log r1 e1 Approved False" }, calls);
                Assert.False(wait.Visible);
                Assert.Equal(Token, api.Authorization);
                Assert.Equal("/api/requests/r1?excludeCompany=true", api.LastPath);
                wait.Dispose();
            }
        }

        [Fact]
        public void Denied_ShowsTheDenialWithItsTicketNumber()
        {
            using (var api = new RequestsApi(Reply("DENIED", false, "T-42")))
            {
                var wait = ShowWait(api, null);
                Pump(() => calls.Any(c => c.StartsWith("denied log")));

                Assert.Equal(new[] { "getRules", "denied log r1 e1 Denied False" }, calls);
                Assert.Contains("denied by your administrator", Message(wait));
                Assert.Contains("(Ticket #T-42)", Message(wait));
                Press(wait, "btnOK");
                Assert.Equal("complete", calls.Last());
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CountdownReachingZero_ShowsTheDelayedMessage_AndLogsOnlyWhenThePollAnswered(bool pollFails)
        {
            using (var api = new RequestsApi(Reply("PENDING", false, "7")) { Status = pollFails ? 500 : 200 })
            {
                var wait = ShowWait(api, "2");
                Pump(() => Message(wait).StartsWith("Sorry"), 8000);

                Assert.StartsWith("Sorry for the wait! Real-Time approval is taking longer than expected.", Message(wait));
                Assert.Equal(2, api.Gets);
                Assert.Equal(pollFails ? new string[0] : new[] { "delayed log r1 e1 Pending False" }, calls);
                if (!pollFails) Assert.Contains("(Ticket #7)", Message(wait));
                wait.Dispose();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void IntervalZero_GetsTheRequestOnce_AndShowsTheNotificationMessage(bool getFails)
        {
            using (var api = new RequestsApi(Reply("PENDING", false, "9")) { Status = getFails ? 500 : 200 })
            {
                var wait = ShowWait(api, "0");
                Pump(() => false, 2500);

                Assert.Equal(1, api.Gets);
                Assert.StartsWith("A notification has been sent", Message(wait));
                Assert.Equal(!getFails, Message(wait).Contains("a service ticket has been opened (Ticket #9)"));
                Assert.Empty(calls);
                wait.Dispose();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ApprovedForms_OkLaunchesThenCompletes_CancelCancels_OtherClosesRefused(bool rule)
        {
            var ok = ApprovedForm(rule);
            ok.Show();
            Pump(() => false, 200);
            ok.Close();
            Assert.True(ok.Visible);
            Press(ok, "BtnOK");
            Assert.False(ok.Visible);

            var cancel = ApprovedForm(rule);
            cancel.Show();
            Press(cancel, "BtnCancel");
            Assert.False(cancel.Visible);

            var created = rule ? new string[0] : new[] { "createOneTimeApproval setup.exe r1" };
            Assert.Equal(created.Concat(new[] { "launchApp setup.exe", "complete r1" }).Concat(created).Concat(new[] { "cancel r1" }), calls);
        }

        [Theory]
        [InlineData("ClassId", "BtnOK", "createOneTimeApproval setup.exe r1|complete r1")]
        [InlineData("RuleClassId", "BtnOK", "complete r1")]
        [InlineData("Denied", "BtnOK", "complete r1")]
        [InlineData("DeniedRule", "BtnOK", "complete r1")]
        [InlineData("PasswordMode", "BtnOK", "complete r1")]
        [InlineData("Duplicate", "BtnOK", "complete")]
        [InlineData("FileVerification", "BtnOK", "complete")]
        [InlineData("Denied", "TechnicianMode", "technician")]
        [InlineData("Duplicate", "TechnicianMode", "technician|complete")]
        public void NoticeForms_CloseWithComplete(string name, string control, string expected)
        {
            var request = new PelraRel.Request { Id = "r1" };
            var config = new PelraRelConfig { mspName = "MSP" };
            Action technician = () => calls.Add("technician");
            Action<string> complete = id => calls.Add("complete " + id);
            Action<string> cancel = id => calls.Add("cancel " + id);
            Action done = () => calls.Add("complete");
            var forms = new Dictionary<string, Func<Form>>
            {
                ["ClassId"] = () => new ApprovedRequestClassIdForm(request, App, config, (a, r) => calls.Add("createOneTimeApproval " + a.fileName + " " + r.Id), technician, complete),
                ["RuleClassId"] = () => new ApprovedRequestRuleClassIdForm(request, App, config, technician, complete),
                ["Denied"] = () => new DeniedRequestForm(request, App, config, technician, complete, cancel),
                ["DeniedRule"] = () => new DeniedRequestRuleForm(request, App, config, technician, complete, cancel),
                ["PasswordMode"] = () => new ApprovalRequestRulePasswordModeForm(request, App, config, technician, complete),
                ["Duplicate"] = () => new DuplicateRequestForm(request, App, config, technician, done),
                ["FileVerification"] = () => new FileVerificationErrorForm(config, technician, done),
            };
            var form = forms[name]();
            form.Show();
            Pump(() => false, 200);

            var clicked = form.Controls.Find(control, true)[0];
            if (clicked is LinkLabel link)
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            else
                ((Button)clicked).PerformClick();

            Assert.Equal(expected.Split('|'), calls);
            Assert.False(form.Visible);
        }

        [Theory]
        [InlineData("https://help.example.com/a?b=1", true)]
        [InlineData("mailto:help@example.com", true)]
        [InlineData("file:///etc/passwd", false)]
        [InlineData("javascript:alert(1)", false)]
        [InlineData("help.example.com", false)]
        public void WaitScreenLinks_OnlyHttpHttpsAndMailtoAreOpened(string link, bool opened)
        {
            var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "approval-links-" + Guid.NewGuid().ToString("N"))).FullName;
            var launched = Path.Combine(bin, "launched.txt");
            var rundll = Path.Combine(bin, "rundll32.exe");
            File.WriteAllText(rundll, "#!/bin/sh\necho \"$@\" > '" + launched + "'\n");
            Process.Start("chmod", "+x " + rundll).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                var e = new HtmlLinkClickedEventArgs(link, new Dictionary<string, string> { { "href", link } });
                typeof(ApprovalRequest).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, e });

                Assert.True(e.Handled);
                var sw = Stopwatch.StartNew();
                while (opened && !File.Exists(launched) && sw.ElapsedMilliseconds < 5000) Thread.Sleep(50);
                if (!opened) Thread.Sleep(300);
                Assert.Equal(opened, File.Exists(launched));
                if (opened) Assert.Equal("url.dll,FileProtocolHandler " + new Uri(link).AbsoluteUri, File.ReadAllText(launched).Trim());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
            }
        }

        Form ApprovedForm(bool rule)
        {
            var request = new PelraRel.Request { Id = "r1" };
            var config = new PelraRelConfig { mspName = "MSP" };
            Action<App> launch = a => calls.Add("launchApp " + a.fileName);
            Action<string> complete = id => calls.Add("complete " + id);
            Action<string> cancel = id => calls.Add("cancel " + id);
            if (rule) return new ApprovedRequestRuleForm(request, App, config, () => calls.Add("technician"), launch, complete, cancel);
            return new ApprovedRequestForm(request, App, config, (a, r) => calls.Add("createOneTimeApproval " + a.fileName + " " + r.Id),
                () => calls.Add("technician"), launch, complete, cancel);
        }

        ApprovalRequest ShowWait(RequestsApi api, string interval) => ShowWait(api.Url + "api/requests", "r1", interval);

        ApprovalRequest ShowWait(string endpoint, string requestId, string interval)
        {
            Action<object> log(string what) => p =>
            {
                var payload = (RequestLogPayload)p;
                calls.Add(what + " log " + payload.RequestId + " " + payload.EventId + " " + payload.ApprovalState + " " + payload.RuleCreated);
            };
            return new ApprovalRequest(new MainWindow(), App, requestId, new PelraRelConfig { realtimeTimeoutIntervalOverride = interval },
                () => { calls.Add("getRules"); return new List<Rule>(); },
                (r, a) => calls.Add("approved form " + r.Id),
                (r, a) => calls.Add("rule form " + r.Id),
                () => calls.Add("complete"),
                endpoint, log("approved"), log("denied"), log("delayed"));
        }

        static string Reply(string state, bool ruleCreated, string ticket) => JsonConvert.SerializeObject(new
        {
            id = "r1",
            approvalState = state,
            ruleCreated,
            @event = new { id = "e1" },
            ticketingSystemInfo = ticket == null ? null : new { ticketIdDisplay = ticket }
        });

        static string Message(Form form) => form.Controls.Find("lblMessage", true)[0].Text;

        static void Press(Form form, string button) => ((Button)form.Controls.Find(button, true)[0]).PerformClick();

        static void Pump(Func<bool> done, int timeoutMs = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Answers every GET with the set JSON and status, and counts them.
        /// </summary>
        sealed class RequestsApi : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly string json;
            public int Status = 200;
            public int Gets;
            public string Authorization;
            public string LastPath;
            public readonly string Url;

            public RequestsApi(string json)
            {
                this.json = json;
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        Authorization = context.Request.Headers["Authorization"];
                        LastPath = context.Request.Url.PathAndQuery;
                        Interlocked.Increment(ref Gets);
                        var body = Encoding.UTF8.GetBytes(json);
                        context.Response.StatusCode = Status;
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }

            public void Dispose() => listener.Close();
        }
    }
}
