using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BradeLio.Interop;
using Microsoft.Win32;
using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Entities;
using QuaroMex.Entities.AgentIpc;
using TalroNia;
using TalroNia.Lib;
using Xunit;
using static Security.Tests.CredentialProvider.CredentialProviderTests;

namespace Security.Tests.CredentialProvider
{
    /// <summary>
    /// The provider's jobs with the agent (002), started in-process as its Main starts it.
    /// Windows' pipe-client identification is the host here: the provider's connections are
    /// identified as LogonUI (or consent.exe), the test's as the JIT launcher or the approving
    /// user. Windows accounts are absent: the agent's preparation hands out a stand-in account, and
    /// under Mono the packing of a credential stops at LsaLookupAuthenticationPackage (no secur32).
    /// </summary>
    [Collection("AgentPipe")]
    public class CredentialProviderAgentTests : IDisposable
    {
        const int Session = 3;
        static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        static readonly Process Self = Process.GetCurrentProcess();
        static readonly AgentCaller LogonUi = Caller(Self, AgentService.LogonUiPath);
        static readonly AgentCaller Launcher = Caller(Self, AgentService.JitLauncherPath);
        static readonly AgentCaller User = new AgentCaller(Self.Id, Self.StartTime.ToUniversalTime().Ticks, Session, "S-1-5-21-1-2-3-1001", @"C:\Users\user\app.exe");

        static AgentCaller Caller(Process process, string path) =>
            new AgentCaller(process.Id, process.StartTime.ToUniversalTime().Ticks, Session, "S-1-5-18", path);

        readonly ConcurrentQueue<AgentCaller> callers = new ConcurrentQueue<AgentCaller>();
        readonly BlockingCollection<Guid> launched = new BlockingCollection<Guid>();
        readonly AgentService agent = new AgentService();
        readonly AgentPipeClient client = new AgentPipeClient();
        readonly object deployment;
        Func<IJitLogonPreparation> preparation = () => new AccountStandIn();
        AgentCaller host = LogonUi;
        int hostConnections;

        public CredentialProviderAgentTests()
        {
            Reset();
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
            {
                // The agent's API jobs find no server, so they leave the stored settings alone.
                deployment = key.GetValue("Deployment");
                key.SetValue("Deployment", "http://127.0.0.1:9");
            }
            agent.IdentifyCaller = pipe =>
            {
                if (callers.TryDequeue(out var caller)) return caller;
                Interlocked.Increment(ref hostConnections);
                return host;
            };
            agent.LaunchJitLauncher = (provider, attemptId) => { launched.Add(attemptId); return Launcher; };
            agent.CloseProcess = _ => { };
            agent.CreateJitLogonPreparation = () => preparation();
            agent.StartAgent();
            // Mono's registry loses a key opened in one thread when another thread closes the same
            // key: the agent's first job runs (which fail here) end before the provider starts.
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            client.Dispose();
            agent.StopAgent();
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
                if (deployment != null) key.SetValue("Deployment", deployment);
        }

        /// <summary>
        /// Windows local accounts are the host of JIT preparation: the approved attempt gets this
        /// account.
        /// </summary>
        sealed class AccountStandIn : IJitLogonPreparation
        {
            public JitLogonStart Start(Guid attemptId) => new JitLogonStart { AttemptId = attemptId };
            public JitLogonCredential Prepare(JitLogonAuthentication authentication, CancellationToken cancellation) =>
                new JitLogonCredential { AttemptId = authentication.AttemptId, Username = @"PC\tech", Password = "secret", UserSid = "S-1-5-21-1-2-3-1001" };
            public void Dispose() { }
        }

        [Fact]
        public void JitLogon_SubmitWaitsForTheAgent_AndTheApprovedCredentialIsCollectedForLsa()
        {
            var events = new Events();
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, events);

            var (waiting, waitingText, _) = Submit(Tile(provider));
            Assert.Equal((_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, "Waiting for approval. Keep this screen open."), (waiting, waitingText));
            Assert.True(launched.TryTake(out var attemptId, 10000), "the agent started no launcher");
            Assert.False(events.Changed.IsSet);

            callers.Enqueue(Launcher);
            Assert.True(client.Request<JitLogonAuthentication, bool>(JitLogonOperations.ReportAuthentication,
                new JitLogonAuthentication { AttemptId = attemptId, RequestId = "request-1" }, TimeSpan.FromSeconds(10)));

            Assert.True(events.Changed.Wait(10000), "the provider did not tell the host");
            provider.GetCredentialCount(out uint count, out uint defaultIndex, out int autoLogon);
            Assert.Equal((1u, 0u, 1), (count, defaultIndex, autoLogon));
            var (collected, text, _) = Submit(Tile(provider));
            // The collected credential reached the Negotiate lookup it is packed for.
            Assert.Contains(ProviderLog, line => line.StartsWith("Negotiate lookup"));
            if (Windows) Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED, collected);
            else Assert.Equal((_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, FailureMessage), (collected, text));
            provider.UnAdvise();
        }

        [Fact]
        public void JitLogon_AFailedAttemptShowsTheAgentsReason()
        {
            preparation = () => new FailingPreparation();
            var events = new Events();
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, events);

            Submit(Tile(provider));
            Assert.True(launched.TryTake(out var attemptId, 10000), "the agent started no launcher");
            callers.Enqueue(Launcher);
            client.Request<JitLogonAuthentication, bool>(JitLogonOperations.ReportAuthentication,
                new JitLogonAuthentication { AttemptId = attemptId, RequestId = "request-2" }, TimeSpan.FromSeconds(10));

            Assert.True(events.Changed.Wait(10000), "the provider did not tell the host");
            Assert.Equal((_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, "The log-in request was denied.", _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR),
                Submit(Tile(provider)));
            provider.UnAdvise();
        }

        sealed class FailingPreparation : IJitLogonPreparation
        {
            public JitLogonStart Start(Guid attemptId) => new JitLogonStart { AttemptId = attemptId };
            public JitLogonCredential Prepare(JitLogonAuthentication authentication, CancellationToken cancellation) =>
                throw new JitLogonPreparationException("The log-in request was denied.");
            public void Dispose() { }
        }

        [Fact]
        public void Uac_TheCredentialTheAgentDeliversIsSubmittedAtOnce_AndItsOutcomeReported()
        {
            // Windows loads the provider for UAC only inside consent.exe: the example runs as one.
            var consent = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "consent.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CredentialProvider.exe"), consent, true);
            var start = Windows ? new ProcessStartInfo(consent, "credui 30") : new ProcessStartInfo("mono", "\"" + consent + "\" credui 30");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (var prompt = Process.Start(start))
            {
                var output = prompt.StandardOutput.ReadToEndAsync();
                host = Caller(prompt, AgentService.ConsentPath);
                Interlocked.Exchange(ref hostConnections, 0);
                Assert.True(SpinWait.SpinUntil(() => hostConnections > 0, 20000), "the prompt never waited for a credential");

                callers.Enqueue(User);
                var result = client.Request<UacCredentialDelivery, UacElevationResult>(UacElevationOperations.DeliverCredential,
                    new UacCredentialDelivery { ProcessId = prompt.Id, ProcessStartTimeUtcTicks = host.ProcessStartTimeUtcTicks,
                        Credential = new UacElevationApprovedCredential { RequestId = Guid.NewGuid(), Username = @"PC\admin", Password = "secret" } },
                    TimeSpan.FromSeconds(20));

                Assert.True(prompt.WaitForExit(30000));
                Assert.Contains("Credentials: 1, default: 0, auto log-on: True", output.Result);
                // Packed for LSA on Windows; under Mono the Negotiate lookup fails, which the
                // prompt reports as Failed.
                Assert.Equal(Windows ? UacElevationResult.Handoff : UacElevationResult.Failed, result);
            }
        }
    }
}
