using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaroMex.Entities;
using QuaroMex.Entities.AgentIpc;
using QuaroMex.Lib.AgentIpc;
using TalroNia;
using TalroNia.Lib;

namespace Security.Tests.TechMode
{
    /// <summary>
    /// What the technician-mode launcher (007) runs against: the agent's settings in (Mono's)
    /// registry, the stand-in API server, and the agent's pipe served by 002's AgentPipeServer with
    /// its TechnicianModeAuthority. Windows' pipe-client identification is the host here: every
    /// caller is taken for the SYSTEM launcher of session 1.
    /// </summary>
    sealed class TechModeWorld : IDisposable
    {
        public const string AuthToken = "techmode-test-token";
        public const string ComputerId = "techmode-test-computer";

        public readonly string CommonDataPath = Path.Combine(Path.GetTempPath(), "techmode-" + Guid.NewGuid().ToString("N"));
        public readonly string OfflinePrivateKey;
        public readonly List<string> ChangedBy = new List<string>();
        public readonly TechnicianModeAuthority Authority;
        public readonly string ApiUrl;
        private readonly Process api;
        private readonly AgentPipeServer agent;

        /// <param name="authType">TechnicianModeAuthType as the agent stores it ("on", "off", "auto").</param>
        /// <param name="online">false points the API address at a closed port.</param>
        public TechModeWorld(string authType = "on", bool online = true, int timeoutInterval = 0)
        {
            Directory.CreateDirectory(CommonDataPath);
            string offlinePublicKey;
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                OfflinePrivateKey = rsa.ToXmlString(true);
                offlinePublicKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(rsa.ToXmlString(false)));
            }

            // A server of its own, so each test sees only the sessions and time entries it made.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApiServer.exe");
            if (!File.Exists(exe))
                exe = Path.Combine(RepositoryRoot(), "stubs", "ApiServer", "bin", "Debug", "net48", "ApiServer.exe");
            api = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 0 --parent " + Process.GetCurrentProcess().Id)
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            ApiUrl = api.StandardOutput.ReadLine().Replace("Listening on ", "").Trim();

            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
            {
                key.SetValue("Settings", encryption.EncryptString(JsonConvert.SerializeObject(new QuaroMex.Lib.State.Settings
                {
                    AuthToken = AuthToken,
                    ComputerId = ComputerId,
                    OfflinePublicKey = offlinePublicKey,
                    ElevationMode = "live",
                    TechnicianModeAuthType = authType,
                    TechnicianModeTimeoutInterval = timeoutInterval
                })));
                key.SetValue("Deployment", online ? ApiUrl : "http://127.0.0.1:9");
                key.SetValue("CommonDataPath", CommonDataPath);
                key.SetValue("ActiveUsersInfo", JsonConvert.SerializeObject(new[]
                {
                    new ActiveUser { SessionId = 1, Name = "tech", Domain = "PC", Groups = new List<ActiveUserGroup> { new ActiveUserGroup { Sid = "S-1-5-32-545", Name = "Users" } } }
                }));
            }

            // The agent confirms a session with the server before it turns technician mode on.
            var web = new QuaroMex.Adapters.GatewayProtocol.WebClient();
            var sessions = new QuaroMex.Adapters.TechnicianModeSessionsGateway.REST(() => AuthToken, web.Get, web.Send);
            Authority = new TechnicianModeAuthority(
                id => sessions.GetById(new ApiEndpoint().API_GET_TECHNICIAN_MODE_SESSION_ENDPOINT(id)),
                (enabled, changedBy) => { lock (ChangedBy) ChangedBy.Add(changedBy); },
                _ => { }, _ => { });
            var dispatcher = new AgentRequestDispatcher();
            Authority.RegisterHandlers(dispatcher, caller => caller.SessionId > 0, caller => caller.IsSystemSessionExecutable(AgentService.TechnicianModeLauncherPath));
            var self = Process.GetCurrentProcess();
            agent = new AgentPipeServer(dispatcher,
                pipe => new AgentCaller(self.Id, self.StartTime.ToUniversalTime().Ticks, 1, "S-1-5-18", AgentService.TechnicianModeLauncherPath), _ => { });
            agent.Start();

            // Waits until the agent answers steadily, as a running service would: on Mono a pipe
            // server of an earlier test may still hold an accept on the same name, which resets
            // the one connection it takes.
            using (var client = new QuaroMex.Adapters.AgentIpc.AgentPipeClient())
            {
                for (int i = 0, answered = 0; answered < 3; i++)
                {
                    try { client.Request<TechnicianModeQuery, TechnicianModeStatus>(TechnicianModeOperations.GetStatus, new TechnicianModeQuery(), TimeSpan.FromSeconds(5)); answered++; }
                    catch (Exception) when (i < 50) { answered = 0; System.Threading.Thread.Sleep(100); }
                }
            }
        }

        static string RepositoryRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir?.FullName;
        }

        /// <summary>
        /// A plain call to the stand-in server (its /stub/... calls are the admin portal and the
        /// mobile app).
        /// </summary>
        public JToken Api(string method, string path, object body = null)
        {
            using (var client = new System.Net.WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Headers[HttpRequestHeader.Authorization] = AuthToken;
                var text = method == "GET"
                    ? client.DownloadString(ApiUrl + path)
                    : client.UploadString(ApiUrl + path, method, body == null ? "" : JsonConvert.SerializeObject(body));
                return JToken.Parse(text);
            }
        }

        /// <summary>
        /// The mobile app's side of the QR code: the text the launcher put in it.
        /// </summary>
        public static JObject ReadQr(byte[] png)
        {
            using (var stream = new MemoryStream(png))
            using (var bitmap = new Bitmap(stream))
            {
                var reader = new ZXing.BarcodeReader();
                reader.Options.PureBarcode = true;
                reader.Options.TryHarder = true;
                var result = reader.Decode(bitmap);
                return JObject.Parse(result.Text);
            }
        }

        /// <summary>
        /// The admin's side of the offline challenge QR: opens the sealed data with the private key
        /// and reads the response code.
        /// </summary>
        public string OpenChallenge(byte[] png)
        {
            var data = (string)ReadQr(png)["data"];
            var envelope = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
            if ((string)envelope["computerId"] != ComputerId) throw new InvalidDataException("The challenge names another computer.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(OfflinePrivateKey);
                var secret = JObject.Parse(Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String((string)envelope["data"]), true)));
                return (string)secret["code"];
            }
        }

        public QuaroMex.Lib.State.ELEVATION_MODE ElevationMode(bool previous = false)
        {
            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            return previous
                ? QuaroMex.Lib.State.GetPreviousElevationMode(encryption.DecryptString)
                : QuaroMex.Lib.State.GetElevationMode(encryption.DecryptString);
        }

        public void Dispose()
        {
            agent.Dispose();
            try { api.Kill(); } catch (Exception) { }
            api.Dispose();
            try { Directory.Delete(CommonDataPath, true); } catch (Exception) { }
        }
    }
}
