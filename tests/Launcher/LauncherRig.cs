using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Pipes;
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

namespace Security.Tests.Launcher
{
    /// <summary>
    /// The agent's side of the JIT launcher: jit.get-parameters.v1 and
    /// jit.report-authentication.v1 served on the agent pipe through QuaroMex's dispatcher, with
    /// the reports kept.
    /// </summary>
    sealed class TestAgent : IDisposable
    {
        public readonly Guid AttemptId = Guid.NewGuid();
        public readonly List<JitLogonAuthentication> Reports = new List<JitLogonAuthentication>();
        private readonly AgentRequestDispatcher dispatcher = new AgentRequestDispatcher();
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly Task loop;
        private NamedPipeServerStream waiting;

        public TestAgent()
        {
            dispatcher.Register<JitLogonAttempt, JitLogonStart>(JitLogonOperations.GetParameters, JitLogonOperations.RequestTimeout,
                _ => true, a => a.AttemptId == AttemptId,
                (caller, a, token) => Task.FromResult(new JitLogonStart { AttemptId = a.AttemptId, PublicKey = "agent-key" }));
            dispatcher.Register<JitLogonAuthentication, bool>(JitLogonOperations.ReportAuthentication, JitLogonOperations.RequestTimeout,
                _ => true, a => a.AttemptId == AttemptId,
                (caller, a, token) => { lock (Reports) Reports.Add(a); return Task.FromResult(true); });
            loop = Task.Run(ServeAsync);
        }

        public JitLogonAuthentication[] ReportsSoFar()
        {
            lock (Reports) return Reports.ToArray();
        }

        private async Task ServeAsync()
        {
            var caller = new AgentCaller(0, 0, 1, "S-1-5-18", "launcher");
            while (!stopping.IsCancellationRequested)
            {
                using (var pipe = waiting = new NamedPipeServerStream("ValnoRio.Agent.v1", PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    try
                    {
                        await pipe.WaitForConnectionAsync(stopping.Token).ConfigureAwait(false);
                        var request = await AgentPipeProtocol.ReadAsync<AgentRequest>(pipe, stopping.Token).ConfigureAwait(false);
                        var response = await dispatcher.DispatchAsync(caller, request, stopping.Token).ConfigureAwait(false);
                        await AgentPipeProtocol.WriteAsync(pipe, response, stopping.Token).ConfigureAwait(false);
                    }
                    catch (Exception) { }
                }
            }
        }

        public void Dispose()
        {
            stopping.Cancel();
            try { waiting?.Dispose(); } catch (Exception) { }
            try { loop.Wait(2000); } catch (Exception) { }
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
    /// What the launcher needs around it: the agent's settings in (Mono's) registry, the agent on
    /// its pipe, and the form run on a UI thread of its own as Program.Main runs it.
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
        /// The agent's encrypted settings and the API address; deployment null leaves no server to
        /// reach.
        /// </summary>
        public static void SetAgentSettings(string deployment)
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
                key.SetValue("Deployment", deployment ?? "http://127.0.0.1:9");
            }
        }

        /// <summary>
        /// Program.Main's steps after the log start: the parameters from the agent, then the form
        /// on an STA thread until it exits. Returns the form once it is up.
        /// </summary>
        public static (MainForm form, Thread thread) Start(TestAgent agent)
        {
            Qr.Clear();
            var core = Core.GetCore();
            var parameters = core.GetJitParameters(new JitLogonAttempt { AttemptId = agent.AttemptId });
            MainForm form = null;
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                form = new MainForm(core, parameters);
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            if (!shown.Wait(Timeout)) throw new TimeoutException("The launcher window did not show.");
            return (form, thread);
        }

        public static void WaitForExit(Thread thread)
        {
            if (!thread.Join(Timeout)) throw new TimeoutException("The launcher did not exit.");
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
