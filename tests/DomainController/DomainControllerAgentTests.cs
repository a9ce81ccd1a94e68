using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AEDomainControllerAgent;
using AEDomainControllerAgent.Entities;
using AEDomainControllerAgent.Lib;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaroMex.Adapters.AsymmetricEncryption;
using QuaroMex.Entities;
using Security.Tests.Support;
using Xunit;
using DcLib = AEDomainControllerAgent.Lib.DomainController;

namespace Security.Tests.DomainControllerAgent
{
    /// <summary>
    /// The domain controller agent (009). Its window is WPF and never runs here, and AD is its
    /// host, so the JIT provisioning job runs through Core's own gateway, encryption, certificate
    /// authority and log delegates against the stand-in API server, with AD (and the ECDsa checks,
    /// CNG only) played by <see cref="Host"/>.
    /// </summary>
    [Collection("AgentPipe")]
    public class DomainControllerAgentTests : IClassFixture<ApiServerFixture>
    {
        const string Token = "dc-agent-token";
        readonly ApiServerFixture api;

        public DomainControllerAgentTests(ApiServerFixture api)
        {
            this.api = api;
            // The agent's encrypted settings, as the endpoint agent leaves them on the machine.
            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
                key.SetValue("Settings", encryption.EncryptString(JsonConvert.SerializeObject(
                    new QuaroMex.Lib.State.Settings { AuthToken = Token, ComputerId = "dc-1", CertificateAuthorityMode = "file-based" })));
        }

        /// <summary>
        /// AD and the signature checks as the test plays them; every call is recorded.
        /// </summary>
        sealed class Host
        {
            public readonly List<string> Calls = new List<string>();
            public string Password;

            bool Record(string call) { Calls.Add(call); return true; }

            public Task<bool> Run(string domainControllerGuid)
            {
                var core = Core.GetCore();
                return DcLib.HandleAuthenticatedProcessingRequests(
                    (user, ou, groups) => Record("AddUserToGroups " + user + " " + string.Join(",", groups ?? new List<string>())),
                    (user, ou) => Record("AssignUserToOrganizationalUnit " + user + " " + ou),
                    (user, password, ou) => { Password = password; return Record("ChangePassword " + user); },
                    (user, password) => Record("CreateUser " + user),
                    (message, publicKey) => DcLib.EncryptPayload(core.AsymmetricEncryption.Encrypt, core.DomainControllerLog.WriteLine, core.DomainControllerLog.WriteTitleLine, message, publicKey),
                    () => Record("Enter"), () => Record("Exit"),
                    new QuaroMex.Adapters.PasswordGenerator.RNGCrypto().Generate,
                    core.OperatingSystemLogInRequests.GetAllAuthenticatedProcessingRequests,
                    core.CertificateAuthority.GetPublicKeyByFingerprint,
                    () => core.CertificateAuthority.IsRequired(core.State.GetCertificateAuthorityMode()),
                    () => domainControllerGuid,
                    core.OperatingSystemLogInRequests.NotifyError,
                    core.OperatingSystemLogInRequests.NotifyRequestProcessed,
                    user => Record("RemoveUserFromGroups " + user),
                    user => Record("QueueForRemoval " + user),
                    user => Record("ScheduleGrantRemoval " + user),
                    (message, signature, key) => Record("VerifySignatureDer " + signature + " " + key),
                    (message, signature, key) => Record("VerifySignatureP1363 " + signature + " " + key),
                    core.DomainControllerLog.WriteLine,
                    core.DomainControllerLog.WriteTitleLine);
            }
        }

        static string Payload(string username, string[] domainGroups, string organizationalUnit, string agentPublicKey, long issuedAt) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                agentPublicKey, domainName = "corp.example", issuedAt, logInType = "domain",
                selectedDomainGroups = domainGroups, selectedLocalGroups = new[] { "Administrators" },
                selectedOrganizationalUnit = organizationalUnit, username
            })));

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// A domain log-in request the endpoint agent sent for this domain controller, authenticated
        /// on the mobile app with the given data (payload, mobileDevicePublicKey, ...).
        /// </summary>
        string AuthenticatedRequest(string domainControllerGuid, object data)
        {
            var created = JObject.Parse(new QuaroMex.Adapters.GatewayProtocol.WebClient().Send(Token, api.BaseUrl + "/api/operatingSystemLogInRequests",
                JsonConvert.SerializeObject(new { domainName = "corp.example", domainControllerGuid, selectedDomainGroups = new[] { "Domain Admins" } })));
            var id = (string)created["operatingSystemLogInRequest"]["id"];
            api.Post("/stub/requests/" + id + "/authenticate", data);
            return id;
        }

        [Fact]
        public void CreateUser_command_runs_the_wired_provisioning_which_stops_without_a_domain_controller_guid()
        {
            // No AD here: the local domain controller GUID cannot be read, so nothing is fetched.
            Assert.False(Core.GetCore().DomainController.HandleAuthenticatedProcessingRequests().Result);
        }

        [Fact]
        public async Task Provisions_a_JIT_domain_account_and_sends_the_credentials_encrypted_for_the_agent()
        {
            var keys = new AesRsa().CreateKeyPair();
            var dc = Guid.NewGuid().ToString();
            var payload = Payload("jit-admin", new[] { "Domain Admins" }, "OU=JIT,DC=corp,DC=example", keys.publicKey, Now);
            var id = AuthenticatedRequest(dc, new { payload, payloadSignature = "payload-signature", mobileDevicePublicKey = "mobile-key" });
            var host = new Host();

            Assert.True(await host.Run(dc));

            // Managed mode without any installed authority: only the payload signature is checked.
            Assert.Equal(new[]
            {
                "VerifySignatureDer payload-signature mobile-key", "CreateUser jit-admin",
                "AssignUserToOrganizationalUnit jit-admin OU=JIT,DC=corp,DC=example", "ChangePassword jit-admin",
                "RemoveUserFromGroups jit-admin", "Enter", "QueueForRemoval jit-admin", "ScheduleGrantRemoval jit-admin",
                "AddUserToGroups jit-admin Domain Admins", "Exit"
            }, host.Calls);
            var request = api.Get("/stub/requests/" + id);
            Assert.Equal("authenticatedProcessed", (string)request["state"]);
            var sent = JsonConvert.DeserializeObject<OperatingSystemLogInRequestDataEncryptedPayload>(
                new AesRsa().Decrypt((string)request["data"]["encryptedPayload"], keys.privateKey));
            Assert.Equal("jit-admin", sent.LoginCredentials.Username);
            Assert.Equal(127, host.Password.Length);
            Assert.Equal(host.Password, sent.LoginCredentials.Password);
            Assert.Equal(new[] { "Administrators" }, sent.SelectedLocalGroups);
        }

        [Fact]
        public async Task Refused_requests_are_each_sent_failed_and_create_no_account()
        {
            var key = new AesRsa().CreateKeyPair().publicKey;
            var dc = Guid.NewGuid().ToString();
            var groups = new[] { "Domain Admins" };
            var refused = new[]
            {
                AuthenticatedRequest(dc, new { payload = Payload("stale", groups, null, key, Now - 11 * 60 * 1000), mobileDevicePublicKey = "k" }),
                AuthenticatedRequest(dc, new { payload = Payload("a-name-of-21-letters-", groups, null, key, Now), mobileDevicePublicKey = "k" }),
                AuthenticatedRequest(dc, new { payload = Payload("nogroups", new string[0], null, key, Now), mobileDevicePublicKey = "k" }),
                AuthenticatedRequest(dc, new { payload = Payload("nokey", groups, null, key, Now) }),
            };
            var host = new Host();

            Assert.True(await host.Run(dc));

            Assert.All(refused, id => Assert.Equal("failed", (string)api.Get("/stub/requests/" + id)["state"]));
            Assert.Empty(host.Calls);
        }

        [Fact]
        public void EncryptPayload_gives_null_for_a_missing_or_unusable_agent_key_so_the_request_fails()
        {
            var lines = new List<string>();
            var message = Convert.ToBase64String(Encoding.UTF8.GetBytes("{}"));
            Func<string, string, string> encrypt = new AesRsa().Encrypt;

            Assert.Null(DcLib.EncryptPayload(encrypt, lines.Add, lines.Add, message, null));
            Assert.Null(DcLib.EncryptPayload(encrypt, lines.Add, lines.Add, message, "not an RSA key"));
            Assert.Contains(lines, l => l.StartsWith("Error: "));
        }

        [Fact]
        public void Certificate_authority_is_required_unless_file_based_without_keys_and_a_fingerprint_finds_one_key_file()
        {
            var directory = Path.Combine(Path.GetTempPath(), "dc-ca-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                var store = new AEDomainControllerAgent.Adapters.CertificateAuthorityStore.FileSystem(directory);
                Assert.True(CertificateAuthorityEnforcement.IsRequired("managed", store.HasAny()));
                Assert.False(CertificateAuthorityEnforcement.IsRequired("file-based", store.HasAny()));
                Assert.True(CertificateAuthorityEnforcement.IsRequired(null, store.HasAny()));

                File.WriteAllText(Path.Combine(directory, "ca-0123456789abcdef.pem"), "key A");
                File.WriteAllText(Path.Combine(directory, "old-fedcba9876543210.pem"), "key B");
                File.WriteAllText(Path.Combine(directory, "new-fedcba9876543210.pem"), "key C");
                Assert.True(CertificateAuthorityEnforcement.IsRequired("file-based", store.HasAny()));
                Assert.Equal("key A", store.GetPublicKeyByFingerprint("0123456789abcdef99"));
                Assert.Null(store.GetPublicKeyByFingerprint("fedcba9876543210"));
                Assert.Null(store.GetPublicKeyByFingerprint("0123456789abcde"));
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void Sweep_strips_only_accounts_queued_a_full_delay_ago_and_keeps_failed_strips_queued()
        {
            const long now = 1_000_000, delay = 60_000;
            var queue = new List<QueuedRemoval>
            {
                new QueuedRemoval { Username = "due", QueuedAtUnixMs = now - delay },
                new QueuedRemoval { Username = "early", QueuedAtUnixMs = now - delay + 1 },
                new QueuedRemoval { Username = "stuck", QueuedAtUnixMs = 0 },
                new QueuedRemoval { Username = "", QueuedAtUnixMs = 0 },
            };
            var stripped = new List<string>();
            var dequeued = new List<string>();

            JitGroupRemoval.Sweep(() => queue, user => { stripped.Add(user); return user != "stuck"; },
                user => { dequeued.Add(user); return true; }, _ => { }, delay, now);

            Assert.Equal(new[] { "due", "stuck" }, stripped);
            Assert.Equal(new[] { "due" }, dequeued);

            // A queue that cannot be listed strips nobody.
            JitGroupRemoval.Sweep(() => throw new InvalidOperationException("no AD"), user => { stripped.Add(user); return true; },
                user => true, _ => { }, delay, now);
            Assert.Equal(2, stripped.Count);
        }

        [Fact]
        public void A_regrant_supersedes_the_earlier_grant_timer_and_queueing_stops_at_the_first_failure()
        {
            var generations = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var first = JitGroupRemoval.NextGrantGeneration(generations, "jit-admin");
            var second = JitGroupRemoval.NextGrantGeneration(generations, "JIT-ADMIN");
            var stripped = new List<string>();
            Func<int, Action> timer = generation => () => JitGroupRemoval.StripGrant(user => { stripped.Add(user); return true; },
                () => !JitGroupRemoval.IsLatestGrant(generations, "jit-admin", generation), _ => { }, "jit-admin");

            timer(first)();
            Assert.Empty(stripped);
            timer(second)();
            Assert.Equal(new[] { "jit-admin" }, stripped);

            // The stale queue entry must go before a fresh one is added; if it cannot, nothing is added.
            var steps = new List<string>();
            Assert.False(JitGroupRemoval.QueueForRemoval(() => { steps.Add("ensure"); return true; },
                user => { steps.Add("remove"); return false; }, user => { steps.Add("add"); return true; }, _ => { }, "jit-admin"));
            Assert.Equal(new[] { "ensure", "remove" }, steps);
        }

        [Fact]
        public void Command_file_first_line_is_read_as_base64_JSON()
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(path, new[] { Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Command\":\"createUser\"}")), "ignored" });
                Assert.Equal("createUser", DomainControllerAgentActionPayload.ReadFromFile(path).Command);

                // Plain JSON is refused (the window logs the error and leaves the file).
                File.WriteAllText(path, "{\"Command\":\"createUser\"}");
                Assert.Throws<FormatException>(() => DomainControllerAgentActionPayload.ReadFromFile(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
