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
    /// this process on an STA thread of its own. The local accounts made for the log-in are the
    /// host too: Prepare keeps the reported authentication and hands out an account.
    /// </summary>
    public sealed class LauncherAgentFixture : IDisposable
    {
        static readonly Process Self = Process.GetCurrentProcess();
        internal static readonly AgentCaller Provider = new AgentCaller(Self.Id, Self.StartTime.ToUniversalTime().Ticks, 1, "S-1-5-18", "LogonUI.exe");
        static readonly AgentCaller Launcher = new AgentCaller(Self.Id, Self.StartTime.ToUniversalTime().Ticks, 1, "S-1-5-18", "AEOperatingSystemLogInRequestLauncher.exe");

        private readonly ConcurrentQueue<AgentCaller> callers = new ConcurrentQueue<AgentCaller>();
        private readonly JitLogonBroker broker;
        private readonly TalroNia.AgentPipeServer server;
        internal readonly AgentPipeClient Client = new AgentPipeClient();
        private JitLogIn current;

        public LauncherAgentFixture()
        {
            var dispatcher = new AgentRequestDispatcher();
            broker = new JitLogonBroker(Launch, _ => { }, caller => caller == Launcher && current != null && current.Finished.IsSet, () => new Preparation(this));
            broker.RegisterHandlers(dispatcher, caller => caller.ExecutablePath == Provider.ExecutablePath, caller => caller.ExecutablePath == Launcher.ExecutablePath);
            server = new TalroNia.AgentPipeServer(dispatcher, pipe => callers.TryDequeue(out var caller) ? caller : Launcher, _ => { });
            server.Start();
        }

        /// <summary>
        /// The credential provider asks for a JIT log-in; the agent launches the launcher for the
        /// new attempt. Returns once the launcher's window shows.
        /// </summary>
        internal JitLogIn StartLogIn()
        {
            LauncherRig.Qr.Clear();
            current = new JitLogIn(this);
            callers.Enqueue(Provider);
            current.Wait = Client.RequestAsync<JitLogonWait, JitLogonStatus>(JitLogonOperations.WaitForLogon,
                new JitLogonWait { StartIfMissing = true }, JitLogonOperations.Lifetime, CancellationToken.None);
            current.Form = LauncherRig.WaitUntil(() => Application.OpenForms.Cast<Form>().ToArray().OfType<MainForm>().FirstOrDefault(f => f.Visible),
                LauncherRig.Timeout, "the launcher window");
            return current;
        }

        private AgentCaller Launch(AgentCaller caller, Guid attemptId)
        {
            current.AttemptId = attemptId;
            var finished = current.Finished;
            launches.Add(() =>
            {
                try { main.Invoke(null, new object[] { new[] { attemptId.ToString() } }); }
                finally { finished.Set(); }
            });
            return Launcher;
        }

        /// <summary>
        /// Mono's WinForms ties its quit message and async continuations to the thread that ran
        /// its first message loop, so every launch of the test process runs on this one thread.
        /// </summary>
        static readonly MethodInfo main = typeof(MainForm).Assembly.EntryPoint;
        static readonly BlockingCollection<Action> launches = new BlockingCollection<Action>();
        static readonly Thread uiThread = StartUiThread();

        static Thread StartUiThread()
        {
            var thread = new Thread(() => { foreach (var launch in launches.GetConsumingEnumerable()) launch(); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return thread;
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
        public readonly ManualResetEventSlim Finished = new ManualResetEventSlim();
        public MainForm Form;
        public Task<JitLogonStatus> Wait;
        public readonly List<JitLogonAuthentication> Reports = new List<JitLogonAuthentication>();

        public JitLogIn(LauncherAgentFixture agent) { this.agent = agent; }

        public void WaitForLauncherExit()
        {
            if (!Finished.Wait(LauncherRig.Timeout)) throw new TimeoutException("The launcher did not exit.");
        }

        public JitLogonAuthentication[] ReportsSoFar()
        {
            lock (Reports) return Reports.ToArray();
        }

        public void Dispose()
        {
            agent.Cancel(AttemptId);
            if (!Finished.IsSet && Form.IsHandleCreated)
                try { Form.Invoke(new Action(Form.Close)); } catch (Exception) { }
        }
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

        public void Clear()
        {
            lock (payloads) payloads.Clear();
        }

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
        public static readonly string OfflinePrivateKey;
        public static readonly RecordingQrCodeRenderer Qr = new RecordingQrCodeRenderer();

        static LauncherRig()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                OfflinePrivateKey = rsa.ToXmlString(true);
                OfflinePublicKeyBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(rsa.ToXmlString(false)));
            }
            Core.GetCore().QrCodeRenderer = Qr;
        }

        public static readonly string OfflinePublicKeyBase64;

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

        public static void OnUiThread(Control control, Action action) => control.Invoke(action);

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

        /// <summary>
        /// Closes the message box the launcher shows (Mono's WinForms keeps it among the open
        /// forms) and returns its text.
        /// </summary>
        public static string DismissMessageBox()
        {
            var box = WaitUntil(() => Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"),
                Timeout, "a message box");
            var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            box.Invoke(new Action(box.Close));
            return text;
        }
    }
}
