using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Entities;
using QuaroMex.Entities.AgentIpc;
using Security.Tests.Support;
using TalroNia;
using TalroNia.Lib;
using Xunit;

namespace Security.Tests.TalroNia
{
    /// <summary>
    /// The agent service (002) started as its Main starts it, asked through a real AgentPipeClient
    /// on pipe ValnoRio.Agent.v1. Windows' pipe-client identification and the start of processes
    /// in a session are the host here: each connection is identified as the next caller a test
    /// queues, and the JIT launcher start is recorded (except where a test says otherwise).
    /// </summary>
    [Collection("AgentPipe")]
    public class AgentPipeTests : IClassFixture<ApiServerFixture>, IDisposable
    {
        const int Session = 3;
        static readonly Process Self = Process.GetCurrentProcess();
        static readonly AgentCaller Provider = Caller(Session, "S-1-5-18", AgentService.LogonUiPath);
        static readonly AgentCaller Launcher = Caller(Session, "S-1-5-18", AgentService.JitLauncherPath);
        static readonly AgentCaller Consent = Caller(Session, "S-1-5-18", AgentService.ConsentPath);
        static readonly AgentCaller TechnicianModeLauncher = Caller(Session, "S-1-5-18", AgentService.TechnicianModeLauncherPath);
        static readonly AgentCaller User = Caller(Session, "S-1-5-21-1-2-3-1001", @"C:\Users\user\app.exe");

        static AgentCaller Caller(int session, string sid, string path) =>
            new AgentCaller(Self.Id, Self.StartTime.ToUniversalTime().Ticks, session, sid, path);

        readonly ConcurrentQueue<AgentCaller> callers = new ConcurrentQueue<AgentCaller>();
        readonly BlockingCollection<Guid> launched = new BlockingCollection<Guid>();
        readonly BlockingCollection<AgentCaller> closed = new BlockingCollection<AgentCaller>();
        readonly List<JitLogonAuthentication> prepared = new List<JitLogonAuthentication>();
        readonly AgentService service = new AgentService();
        readonly AgentPipeClient client = new AgentPipeClient();
        readonly ApiServerFixture api;
        readonly Func<IJitLogonPreparation> realPreparation;
        Func<IJitLogonPreparation> preparation;
        bool realProcesses;

        public AgentPipeTests(ApiServerFixture api)
        {
            this.api = api;
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio").Close();
            service.IdentifyCaller = pipe => callers.TryDequeue(out var caller) ? caller : realProcesses ? AgentPipeServer.IdentifyCaller(pipe) : null;
            var realLaunch = service.LaunchJitLauncher;
            var realClose = service.CloseProcess;
            service.LaunchJitLauncher = (provider, attemptId) => { if (realProcesses) return realLaunch(provider, attemptId); launched.Add(attemptId); return Launcher; };
            service.CloseProcess = caller => { if (realProcesses) realClose(caller); else closed.Add(caller); };
            realPreparation = service.CreateJitLogonPreparation;
            preparation = () => new AccountsStandIn(realPreparation(), prepared);
            service.CreateJitLogonPreparation = () => preparation();
            Core.GetCore().State.SetAuthToken("agent-token");
            api.Put("/stub/agent", new { authToken = "agent-token" });
            api.Put("/stub/configuration", new { encryptedRealtimeEventsApiKey = "" });
            api.Put("/stub/settings", new { operatingSystemLogInRequestsConfiguration = new { isEnabled = true, logInUsername = "tech" } });
            Core.GetCore().State.TechnicianMode.Disable(new TechnicianModeChange { ChangedBy = "test" });
            Core.GetCore().RootCertificates.rootCertificates = null;
            // Under Mono, writers of one registry key in two threads break each other: the test
            // starts once the agent's first configuration run has written its state (it checks in
            // after that).
            // A constructor that fails gets no Dispose: its agent would keep serving the pipe.
            try { AgentJobsTests.StartAgentUntilItCalls(api, service, "POST /api/computer/checkIn"); }
            catch (Exception) { service.StopAgent(); throw; }
        }

        public void Dispose()
        {
            client.Dispose();
            service.StopAgent();
        }

        /// <summary>
        /// Windows local accounts are the host of JIT preparation: Start runs the agent's own
        /// preparation, Prepare hands out the account it would have made.
        /// </summary>
        sealed class AccountsStandIn : IJitLogonPreparation
        {
            readonly IJitLogonPreparation real;
            readonly List<JitLogonAuthentication> prepared;
            public AccountsStandIn(IJitLogonPreparation real, List<JitLogonAuthentication> prepared) { this.real = real; this.prepared = prepared; }
            public JitLogonStart Start(Guid attemptId) => real.Start(attemptId);
            public JitLogonCredential Prepare(JitLogonAuthentication authentication, CancellationToken cancellation)
            {
                lock (prepared) prepared.Add(authentication);
                return new JitLogonCredential { AttemptId = authentication.AttemptId, Username = @"PC\tech", Password = "secret", UserSid = "S-1-5-21-1-2-3-1001" };
            }
            public void Dispose() => real.Dispose();
        }

        /// <summary>
        /// Sends one request as the given caller; returns once the agent has taken the connection.
        /// </summary>
        Task<TResponse> As<TRequest, TResponse>(AgentCaller caller, string operation, TRequest payload, int seconds = 10)
        {
            callers.Enqueue(caller);
            var reply = client.RequestAsync<TRequest, TResponse>(operation, payload, TimeSpan.FromSeconds(seconds), CancellationToken.None);
            Assert.True(SpinWait.SpinUntil(() => callers.IsEmpty || reply.IsCompleted, 5000), "the agent took no connection");
            return reply;
        }

        TResponse Ask<TRequest, TResponse>(AgentCaller caller, string operation, TRequest payload) =>
            As<TRequest, TResponse>(caller, operation, payload).GetAwaiter().GetResult();

        static string Refusal(Func<object> request) =>
            Assert.Throws<IOException>(() => request()).Message;

        (Task<JitLogonStatus> wait, Guid attemptId) StartJitLogon()
        {
            var wait = As<JitLogonWait, JitLogonStatus>(Provider, JitLogonOperations.WaitForLogon, new JitLogonWait { StartIfMissing = true }, 60);
            Assert.True(launched.TryTake(out var attemptId, 10000), "the launcher was not started");
            return (wait, attemptId);
        }

        [Fact]
        public void JitLogon_LauncherIsStartedWithTheAttempt_AndTheProviderCollectsThePreparedCredential()
        {
            var (wait, attemptId) = StartJitLogon();

            var parameters = Ask<JitLogonAttempt, JitLogonStart>(Launcher, JitLogonOperations.GetParameters, new JitLogonAttempt { AttemptId = attemptId });
            Assert.Equal((attemptId, false, ""), (parameters.AttemptId, parameters.IsDomainLogInEnabled, parameters.PublicKey));
            Assert.True(Ask<JitLogonAuthentication, bool>(Launcher, JitLogonOperations.ReportAuthentication,
                new JitLogonAuthentication { AttemptId = attemptId, RequestId = "request-1" }));

            var status = wait.GetAwaiter().GetResult();
            Assert.Equal((attemptId, JitLogonPhase.Prepared), (status.AttemptId, status.Phase));
            Assert.Equal("request-1", Assert.Single(prepared).RequestId);
            // The launcher is closed once preparation ends.
            Assert.True(closed.TryTake(out var closedLauncher, 5000));
            Assert.Equal(Launcher, closedLauncher);

            var credential = Ask<JitLogonAttempt, JitLogonCredential>(Provider, JitLogonOperations.Collect, new JitLogonAttempt { AttemptId = attemptId });
            Assert.Equal((attemptId, @"PC\tech", "secret", "S-1-5-21-1-2-3-1001"), (credential.AttemptId, credential.Username, credential.Password, credential.UserSid));
            // The logon that follows in that session hands the request on to technician mode, once.
            Assert.Equal("request-1", Core.GetCore().JitLogonBroker.TakeLogonRequest(Session, "S-1-5-21-1-2-3-1001"));
            Assert.Null(Core.GetCore().JitLogonBroker.TakeLogonRequest(Session, "S-1-5-21-1-2-3-1001"));
        }

        /// <summary>
        /// The agent starts the real launcher (001) in its own process; that process is known by
        /// what the pipe tells of it (under Mono: its Unix socket's peer) and gets its attempt.
        /// </summary>
        [Fact]
        public void JitLogon_TheStartedLauncherProcessIsIdentifiedByThePipe_AndItsApprovalPreparesTheLogon()
        {
            realProcesses = true;
            var provider = new AgentCaller(Self.Id, Self.StartTime.ToUniversalTime().Ticks, AgentPipeServer.UnixSession(Self.Id), "S-1-5-18", AgentService.LogonUiPath);
            var before = api.Get("/stub/requests").Count();

            var wait = As<JitLogonWait, JitLogonStatus>(provider, JitLogonOperations.WaitForLogon, new JitLogonWait { StartIfMissing = true }, 90);
            // The launcher creates its request once it has its parameters.
            Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(200); return api.Get("/stub/requests").Count() > before; }, 60000), "the launcher made no request");
            var requestId = (string)api.Get("/stub/requests").Last["id"];
            api.Post("/stub/requests/" + requestId + "/approve", new { technicianFullName = "Tess" });

            var status = wait.GetAwaiter().GetResult();
            Assert.Equal(JitLogonPhase.Prepared, status.Phase);
            Assert.Equal(requestId, Assert.Single(prepared).RequestId);
        }

        [Fact]
        public void JitLogon_CancelEndsTheWaitAndClosesTheLauncher()
        {
            var (wait, attemptId) = StartJitLogon();

            Assert.True(Ask<JitLogonAttempt, bool>(Provider, JitLogonOperations.Cancel, new JitLogonAttempt { AttemptId = attemptId }));

            Assert.Throws<IOException>(() => wait.GetAwaiter().GetResult());
            Assert.True(closed.TryTake(out var closedLauncher, 5000));
            Assert.Equal(Launcher, closedLauncher);
        }

        [Fact]
        public void JitLogon_RefusesParametersToAnyProgramButTheLauncher()
        {
            var (wait, attemptId) = StartJitLogon();
            var otherProgram = Caller(Session, "S-1-5-18", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Other.exe"));

            Assert.Contains("Unauthorized", Refusal(() => Ask<JitLogonAttempt, JitLogonStart>(otherProgram, JitLogonOperations.GetParameters, new JitLogonAttempt { AttemptId = attemptId })));
            Assert.Contains("OperationFailed", Refusal(() => Ask<JitLogonAttempt, JitLogonCredential>(Provider, JitLogonOperations.Collect, new JitLogonAttempt { AttemptId = attemptId })));
            Assert.False(wait.IsCompleted);
        }

        [Fact]
        public void JitLogon_ARequestTheServerExpiredFailsTheAttemptWithItsReason()
        {
            preparation = realPreparation;
            var requestId = (string)Newtonsoft.Json.Linq.JObject.Parse(new QuaroMex.Adapters.GatewayProtocol.WebClient()
                .Send("agent-token", api.BaseUrl + "/api/operatingSystemLogInRequests", "{\"selectedLocalGroups\":[\"Administrators\"]}"))["operatingSystemLogInRequest"]["id"];
            api.Post("/stub/requests/" + requestId + "/expire");
            var (wait, attemptId) = StartJitLogon();

            Assert.True(Ask<JitLogonAuthentication, bool>(Launcher, JitLogonOperations.ReportAuthentication,
                new JitLogonAuthentication { AttemptId = attemptId, RequestId = requestId }));

            var status = wait.GetAwaiter().GetResult();
            Assert.Equal((JitLogonPhase.Failed, "The log-in request is no longer available."), (status.Phase, status.Error));
        }

        static UacElevationApprovedCredential ApprovedCredential() =>
            new UacElevationApprovedCredential { RequestId = Guid.NewGuid(), Username = @"PC\admin", Password = "secret" };

        static UacCredentialDelivery DeliveryToThisPrompt(UacElevationApprovedCredential credential) =>
            new UacCredentialDelivery { ProcessId = Self.Id, ProcessStartTimeUtcTicks = Self.StartTime.ToUniversalTime().Ticks, Credential = credential };

        [Fact]
        public void Uac_DeliveredCredentialReachesThePrompt_AndTheApproverLearnsTheHandoff()
        {
            var providerId = Guid.NewGuid();
            var prompt = As<UacProviderRequest, UacElevationApprovedCredential>(Consent, UacElevationOperations.WaitForCredential, new UacProviderRequest { ProviderId = providerId }, 30);
            var credential = ApprovedCredential();

            var delivery = As<UacCredentialDelivery, UacElevationResult>(User, UacElevationOperations.DeliverCredential, DeliveryToThisPrompt(credential), 10);

            var received = prompt.GetAwaiter().GetResult();
            Assert.Equal((credential.RequestId, credential.Username, credential.Password), (received.RequestId, received.Username, received.Password));
            Assert.True(Ask<UacSerializationReport, bool>(Consent, UacElevationOperations.ReportSerialization,
                new UacSerializationReport { ProviderId = providerId, RequestId = credential.RequestId, Result = UacElevationResult.Handoff }));
            Assert.Equal(UacElevationResult.Handoff, delivery.GetAwaiter().GetResult());
        }

        [Fact]
        public void Uac_RefusesDeliveryFromAnotherSession_AndReportsOtherThanHandoffOrFailed()
        {
            var providerId = Guid.NewGuid();
            var prompt = As<UacProviderRequest, UacElevationApprovedCredential>(Consent, UacElevationOperations.WaitForCredential, new UacProviderRequest { ProviderId = providerId }, 30);
            var credential = ApprovedCredential();

            Assert.Equal(UacElevationResult.Unavailable, Ask<UacCredentialDelivery, UacElevationResult>(
                Caller(Session + 1, User.UserSid, User.ExecutablePath), UacElevationOperations.DeliverCredential, DeliveryToThisPrompt(credential)));
            Assert.Contains("InvalidRequest", Refusal(() => Ask<UacSerializationReport, bool>(Consent, UacElevationOperations.ReportSerialization,
                new UacSerializationReport { ProviderId = providerId, RequestId = credential.RequestId, Result = UacElevationResult.Canceled })));
            Assert.False(prompt.IsCompleted);
        }
    
        string NewServerSession() => (string)Newtonsoft.Json.Linq.JObject.Parse(new QuaroMex.Adapters.GatewayProtocol.WebClient()
            .Send("agent-token", api.BaseUrl + "/api/technicianModeSessions", "{}"))["id"];

        TechnicianModeStatus Status() => Ask<TechnicianModeQuery, TechnicianModeStatus>(User, TechnicianModeOperations.GetStatus, new TechnicianModeQuery());

        [Fact]
        public void TechnicianMode_EnabledWithAnAuthenticatedServerSession_AndDisabled()
        {
            var sessionId = NewServerSession();
            api.Post("/stub/technician-mode-sessions/" + sessionId + "/authenticate", new { technicianFullName = "Tech Nician" });
            Assert.False(Status().Enabled);

            Assert.True(Ask<TechnicianModeGrant, bool>(TechnicianModeLauncher, TechnicianModeOperations.Enable,
                new TechnicianModeGrant { ChangedBy = "Tech Nician", Session = new TechnicianModeSession { Id = sessionId } }));

            var status = Status();
            Assert.Equal((true, sessionId, "authenticated"), (status.Enabled, status.Session?.Id, status.Session?.State));
            // The other programs read the registry copy.
            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            Assert.True(QuaroMex.Lib.State.GetTechnicianMode(encryption.DecryptString));

            Assert.True(Ask<TechnicianModeChange, bool>(TechnicianModeLauncher, TechnicianModeOperations.Disable, new TechnicianModeChange { ChangedBy = "Tech Nician" }));
            status = Status();
            Assert.Equal((false, null), (status.Enabled, status.Session));
            Assert.False(QuaroMex.Lib.State.GetTechnicianMode(encryption.DecryptString));
        }

        [Fact]
        public void TechnicianMode_RefusesASessionTheServerHasNotAuthenticated_AndEnableFromOtherPrograms()
        {
            var grant = new TechnicianModeGrant { ChangedBy = "Tech Nician", Session = new TechnicianModeSession { Id = NewServerSession() } };

            Assert.False(Ask<TechnicianModeGrant, bool>(TechnicianModeLauncher, TechnicianModeOperations.Enable, grant));
            Assert.Contains("Unauthorized", Refusal(() => Ask<TechnicianModeGrant, bool>(User, TechnicianModeOperations.Enable, grant)));
            Assert.False(Status().Enabled);
        }
    }
}
