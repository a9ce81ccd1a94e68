using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AEOperatingSystemLogInRequestLauncher;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Entities;
using QuaroMex.Entities.AgentIpc;
using QuaroMex.Lib.AgentIpc;
using TalroNia.Lib;

namespace Security.Tests.Launcher
{
    /// <summary>
    /// The agent's JIT handoff as the agent (002) serves it: its JitLogonBroker on its pipe server,
    /// one for the test class. Windows' pipe-client identification and the start of a process in
    /// the logon session are the host: the credential provider's wait is identified as the
    /// provider, every other connection as the launcher, and the launch runs the launcher's Main in
    /// an application domain of its own. The local accounts made for the log-in are the host too:
    /// Prepare keeps the reported authentication and hands out an account.
    /// </summary>
    public sealed class LauncherAgentFixture : IDisposable
    {
        static readonly Process Self = Process.GetCurrentProcess();
        static readonly AgentCaller Provider = new AgentCaller(Self.Id, Self.StartTime.ToUniversalTime().Ticks, 1, "S-1-5-18", "LogonUI.exe");
        static readonly AgentCaller Launcher = new AgentCaller(Self.Id, Self.StartTime.ToUniversalTime().Ticks, 1, "S-1-5-18", "AEOperatingSystemLogInRequestLauncher.exe");

        private readonly ConcurrentQueue<AgentCaller> callers = new ConcurrentQueue<AgentCaller>();
        private readonly JitLogonBroker broker;
        private readonly global::TalroNia.AgentPipeServer server;
        internal readonly AgentPipeClient Client = new AgentPipeClient();
        private JitLogIn current;

        public LauncherAgentFixture()
        {
            var dispatcher = new AgentRequestDispatcher();
            broker = new JitLogonBroker(Launch, _ => { }, caller => caller == Launcher && current?.Launcher != null && current.Launcher.HasExited, () => new Preparation(this));
            broker.RegisterHandlers(dispatcher, caller => caller.ExecutablePath == Provider.ExecutablePath, caller => caller.ExecutablePath == Launcher.ExecutablePath);
            server = new global::TalroNia.AgentPipeServer(dispatcher, pipe => callers.TryDequeue(out var caller) ? caller : Launcher, _ => { });
            server.Start();
        }

        /// <summary>
        /// The credential provider asks for a JIT log-in; the agent launches the launcher for the
        /// new attempt. Returns once the launcher's window shows.
        /// </summary>
        internal JitLogIn StartLogIn()
        {
            current = new JitLogIn(this);
            callers.Enqueue(Provider);
            current.Wait = Client.RequestAsync<JitLogonWait, JitLogonStatus>(JitLogonOperations.WaitForLogon,
                new JitLogonWait { StartIfMissing = true }, JitLogonOperations.Lifetime, CancellationToken.None);
            LauncherRig.WaitUntil(() => current.Launcher != null && current.Launcher.IsShown, "the launcher window");
            return current;
        }

        private AgentCaller Launch(AgentCaller caller, Guid attemptId)
        {
            current.AttemptId = attemptId;
            // Mono's WinForms ties its quit message and async continuations to the first thread
            // that ran a message loop in an application domain, so each launch gets a domain of
            // its own, as a new process would.
            var domain = AppDomain.CreateDomain("launcher-" + attemptId, null, AppDomain.CurrentDomain.SetupInformation);
            current.Launcher = (LauncherInDomain)domain.CreateInstanceAndUnwrap(typeof(LauncherInDomain).Assembly.FullName, typeof(LauncherInDomain).FullName);
            current.Launcher.Start(attemptId.ToString());
            return Launcher;
        }

        /// <summary>
        /// The provider drops the attempt, as it does when the sign-in screen goes away.
        /// </summary>
        internal void Cancel(Guid attemptId)
        {
            callers.Enqueue(Provider);
            try { Client.Request<JitLogonAttempt, bool>(JitLogonOperations.Cancel, new JitLogonAttempt { AttemptId = attemptId }, JitLogonOperations.RequestTimeout); }
            catch (Exception) { }
        }

        sealed class Preparation : IJitLogonPreparation
        {
            private readonly LauncherAgentFixture agent;
            public Preparation(LauncherAgentFixture agent) { this.agent = agent; }

            public JitLogonStart Start(Guid attemptId) =>
                new JitLogonStart { AttemptId = attemptId, PublicKey = "agent-key" };

            public JitLogonCredential Prepare(JitLogonAuthentication authentication, CancellationToken cancellation)
            {
                lock (agent.current.Reports) agent.current.Reports.Add(authentication);
                return new JitLogonCredential { AttemptId = authentication.AttemptId, Username = @"PC\jit", Password = "secret", UserSid = "S-1-5-21-1-2-3-1001" };
            }

            public void Dispose() { }
        }

        public void Dispose()
        {
            Client.Dispose();
            server.Dispose();
            broker.Dispose();
        }
    }

    /// <summary>
    /// One JIT log-in: the attempt, the provider's wait, the launcher and what it reported.
    /// </summary>
    sealed class JitLogIn : IDisposable
    {
        private readonly LauncherAgentFixture agent;
        public Guid AttemptId;
        public LauncherInDomain Launcher;
        public Task<JitLogonStatus> Wait;
        public readonly List<JitLogonAuthentication> Reports = new List<JitLogonAuthentication>();

        public JitLogIn(LauncherAgentFixture agent) { this.agent = agent; }

        public void WaitForLauncherExit()
        {
            LauncherRig.WaitUntil(() => Launcher.HasExited, "the launcher to exit");
        }

        public JitLogonAuthentication[] ReportsSoFar()
        {
            lock (Reports) return Reports.ToArray();
        }

        public void Dispose()
        {
            agent.Cancel(AttemptId);
            try { Launcher?.Close(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The launcher in its own application domain: Program.Main run on an STA thread, with the
    /// QR codes it shows kept and its window's parts reachable for the test.
    /// </summary>
    public sealed class LauncherInDomain : MarshalByRefObject
    {
        private readonly RecordingQrCodeRenderer qr = new RecordingQrCodeRenderer();
        private readonly ManualResetEventSlim finished = new ManualResetEventSlim();
        private MainForm form;

        public override object InitializeLifetimeService() => null;

        public void Start(string attemptId)
        {
            Core.GetCore().QrCodeRenderer = qr;
            var thread = new Thread(() =>
            {
                try { typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { attemptId } }); }
                finally { finished.Set(); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        public bool HasExited => finished.IsSet;

        public bool IsShown
        {
            get
            {
                form = form ?? Application.OpenForms.Cast<Form>().ToArray().OfType<MainForm>().FirstOrDefault(f => f.Visible);
                return form != null;
            }
        }

        /// <summary>
        /// The JSON of the last QR code shown that has the property.
        /// </summary>
        public string WaitForQr(string property) => qr.WaitFor(property, LauncherRig.Timeout).ToString();

        public void ClickRequestApproval()
        {
            var link = LauncherRig.Field<LinkLabel>(form, "LinkRequestApproval");
            OnUi(() => { LauncherRig.Call(form, "LinkRequestApproval_LinkClicked", link, null); return 0; });
        }

        public string ApprovalStatus() => OnUi(() => LauncherRig.Field<LinkLabel>(form, "LinkRequestApproval").Text);

        /// <summary>
        /// Types the response code once the button would take it, clicks, and returns the state
        /// after: button enabled, error shown, error text, cooldown in ms.
        /// </summary>
        public string EnterCode(string code)
        {
            var text = LauncherRig.Field<PlaceholderTextBox>(form, "TextOfflineChallengeResponse");
            var submit = LauncherRig.Field<RoundedButton>(form, "ButtonOfflineChallengeSubmit");
            var error = LauncherRig.Field<Label>(form, "LabelOfflineChallengeError");
            LauncherRig.WaitUntil(() => OnUi(() => { text.Text = code; return submit.Enabled; }), "the submit button");
            OnUi(() => { submit.PerformClick(); return 0; });
            return HasExited ? "exited" : OnUi(() => string.Join("|", submit.Enabled, error.Visible, error.Text,
                LauncherRig.Field<System.Windows.Forms.Timer>(form, "_offlineCooldownTimer")?.Interval));
        }

        /// <summary>
        /// Closes the message box the launcher shows (Mono's WinForms keeps it among the open
        /// forms) and returns its text.
        /// </summary>
        public string DismissMessageBox()
        {
            var box = LauncherRig.WaitUntil(() => Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"),
                LauncherRig.Timeout, "a message box");
            var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            box.Invoke(new Action(box.Close));
            return text;
        }

        public void Close()
        {
            if (!HasExited && form != null && form.IsHandleCreated)
                try { form.Invoke(new Action(form.Close)); } catch (Exception) { }
        }

        private T OnUi<T>(Func<T> read) => (T)form.Invoke(read);
    }

    /// <summary>
    /// Renders as the program does and keeps each payload, so a test can read what a QR code says.
    /// </summary>
    sealed class RecordingQrCodeRenderer : QuaroMex.Adapters.QrCodeRenderer.IPort
    {
        private readonly QuaroMex.Adapters.QrCodeRenderer.IPort inner = new QuaroMex.Adapters.QrCodeRenderer.QRCoder();
        private readonly List<JObject> payloads = new List<JObject>();

        public Bitmap RenderToBitmap(object payload)
        {
            lock (payloads) payloads.Add(JObject.FromObject(payload));
            return inner.RenderToBitmap(payload);
        }

        public byte[] RenderToPngBytes(object payload) => inner.RenderToPngBytes(payload);

        public JObject WaitFor(string property, TimeSpan timeout)
        {
            return LauncherRig.WaitUntil(() => { lock (payloads) return payloads.LastOrDefault(p => p[property] != null); }, timeout, "QR code with " + property);
        }
    }

    /// <summary>
    /// What the launcher needs around it: the agent's settings in (Mono's) registry, a way to read
    /// its QR codes and private parts, and the admin's side of the offline challenge.
    /// </summary>
    static class LauncherRig
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        public const string AuthToken = "launcher-test-token";
        public const string ComputerId = "launcher-test-computer";
        public static string OfflinePrivateKey => OfflineKey.Private;
        public static string OfflinePublicKeyBase64 => OfflineKey.PublicBase64;

        /// <summary>
        /// The organization's offline key pair, made once (and only where a test uses it).
        /// </summary>
        static class OfflineKey
        {
            public static readonly string Private;
            public static readonly string PublicBase64;

            static OfflineKey()
            {
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    Private = rsa.ToXmlString(true);
                    PublicBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(rsa.ToXmlString(false)));
                }
            }
        }

        /// <summary>
        /// The agent's encrypted settings: its API token, computer id and offline public key.
        /// </summary>
        public static void SeedAgentSettings()
        {
            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
            {
                key.SetValue("Settings", encryption.EncryptString(JsonConvert.SerializeObject(new QuaroMex.Lib.State.Settings
                {
                    AuthToken = AuthToken,
                    ComputerId = ComputerId,
                    OfflinePublicKey = OfflinePublicKeyBase64
                })));
            }
        }

        /// <summary>
        /// Points the API address at a closed port until disposed, so creating a request fails.
        /// </summary>
        public static IDisposable ApiUnreachable()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
            {
                var deployment = key.GetValue("Deployment");
                key.SetValue("Deployment", "http://127.0.0.1:9");
                return new Restore(() =>
                {
                    using (var again = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
                        again.SetValue("Deployment", deployment ?? "");
                });
            }
        }

        sealed class Restore : IDisposable
        {
            private readonly Action undo;
            public Restore(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }

        public static T WaitUntil<T>(Func<T> probe, TimeSpan timeout, string what) where T : class
        {
            var until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until)
            {
                var value = probe();
                if (value != null) return value;
                Thread.Sleep(50);
            }
            throw new TimeoutException("Waited in vain for " + what);
        }

        public static void WaitUntil(Func<bool> probe, string what)
        {
            WaitUntil(() => probe() ? "" : null, Timeout, what);
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        public static void Call(object owner, string name, params object[] args) =>
            owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);

        /// <summary>
        /// The admin's side of the offline challenge: opens the sealed data with the private key
        /// and reads the response code.
        /// </summary>
        public static JObject OpenChallenge(string offlineChallenge)
        {
            var envelope = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(offlineChallenge)));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(OfflinePrivateKey);
                var secret = JObject.Parse(Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String((string)envelope["data"]), true)));
                secret["computerId"] = envelope["computerId"];
                return secret;
            }
        }
    }
}
