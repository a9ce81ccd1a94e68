using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BradeLio;
using BradeLio.Interop;
using Microsoft.Win32;
using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Entities;
using QuaroMex.Entities.AgentIpc;
using TalroNia;
using TalroNia.Lib;
using Xunit;

namespace Security.Tests.CredentialProvider
{
    /// <summary>
    /// The credential provider (003) driven as LogonUI drives it (as examples/CredentialProvider
    /// does), against the agent (002) started in-process as its Main starts it. Windows' pipe-client
    /// identification is the host here: the provider's connections are identified as LogonUI (or
    /// consent.exe), the test's as the JIT launcher or the approving user. Windows accounts are
    /// absent: the agent's preparation hands out a stand-in account, and under Mono the packing of
    /// a credential stops at LsaLookupAuthenticationPackage (secur32 is absent).
    /// </summary>
    [Collection("AgentPipe")]
    public class CredentialProviderTests : IDisposable
    {
        const int Session = 3;
        const string FailureMessage = "Just-in-Time Log In could not be completed. Please try again.";
        static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        static readonly Process Self = Process.GetCurrentProcess();
        static readonly AgentCaller LogonUi = Caller(Self, AgentService.LogonUiPath);
        static readonly AgentCaller Launcher = Caller(Self, AgentService.JitLauncherPath);
        static readonly AgentCaller User = new AgentCaller(Self.Id, Self.StartTime.ToUniversalTime().Ticks, Session, "S-1-5-21-1-2-3-1001", @"C:\Users\user\app.exe");
        static readonly ConcurrentQueue<string> ProviderLog = new ConcurrentQueue<string>();

        static AgentCaller Caller(Process process, string path) =>
            new AgentCaller(process.Id, process.StartTime.ToUniversalTime().Ticks, Session, "S-1-5-18", path);

        static CredentialProviderTests()
        {
            var log = BradeLio.Core.GetCore().CredentialProviderLog;
            var write = log.WriteLine;
            log.WriteLine = line => { ProviderLog.Enqueue(line); write(line); };
        }

        readonly ConcurrentQueue<AgentCaller> callers = new ConcurrentQueue<AgentCaller>();
        readonly BlockingCollection<Guid> launched = new BlockingCollection<Guid>();
        readonly AgentService agent = new AgentService();
        readonly AgentPipeClient client = new AgentPipeClient();
        readonly object deployment;
        AgentCaller host = LogonUi;
        int hostConnections;

        public CredentialProviderTests()
        {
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
            agent.CreateJitLogonPreparation = () => new AccountStandIn();
            agent.StartAgent();
            QuaroMex.Lib.CredentialProviderFailedCount.Set(0, null);
            SaveTileSettings(new OperatingSystemLogInRequestsConfiguration { IsEnabled = true });
            while (ProviderLog.TryDequeue(out _)) { }
        }

        public void Dispose()
        {
            client.Dispose(); System.IO.File.WriteAllLines("/tmp/provider/log.txt", ProviderLog);
            agent.StopAgent();
            QuaroMex.Lib.CredentialProviderFailedCount.Set(0, null);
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

        /// <summary>
        /// The tile settings as the agent stores them (encrypted "Settings" value).
        /// </summary>
        static void SaveTileSettings(OperatingSystemLogInRequestsConfiguration configuration)
        {
            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            new QuaroMex.Adapters.Storage.EncryptedRegistrySettings(Registry.LocalMachine, @"SOFTWARE\ValnoRio", "Settings",
                encryption.DecryptString, encryption.EncryptString, QuaroMex.Lib.ObjectOperations.ObjectGetValue,
                QuaroMex.Lib.ObjectOperations.ObjectSetValue, QuaroMex.Lib.ObjectOperations.ObjectToString)
                .Set("OperatingSystemLogInRequestsConfiguration", configuration);
        }

        sealed class Events : ICredentialProviderEvents
        {
            public readonly ManualResetEventSlim Changed = new ManualResetEventSlim();
            public int CredentialsChanged(UIntPtr upAdviseContext) { Changed.Set(); return HRESULT.S_OK; }
        }

        static BradeLio.Program Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, Events events = null)
        {
            var provider = new BradeLio.Program();
            Assert.Equal(HRESULT.S_OK, provider.SetUsageScenario(cpus, 0));
            if (events != null) provider.Advise(events, (UIntPtr)1);
            return provider;
        }

        static ICredentialProviderCredential2 Tile(BradeLio.Program provider)
        {
            Assert.Equal(HRESULT.S_OK, provider.GetCredentialAt(0, out var credential));
            return (ICredentialProviderCredential2)credential;
        }

        static (_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE, string, _CREDENTIAL_PROVIDER_STATUS_ICON) Submit(ICredentialProviderCredential2 tile)
        {
            tile.GetSerialization(out var response, out var serialization, out string status, out var icon);
            if (serialization.rgbSerialization != IntPtr.Zero) Marshal.FreeCoTaskMem(serialization.rgbSerialization);
            return (response, status, icon);
        }

        static int GetField(BradeLio.Program provider, uint index, out _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR field)
        {
            field = default;
            IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
            try
            {
                int hr = provider.GetFieldDescriptorAt(index, slot);
                if (hr != HRESULT.S_OK) return hr;
                IntPtr descriptor = Marshal.ReadIntPtr(slot);
                field = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(descriptor);
                Marshal.DestroyStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(descriptor);
                Marshal.FreeCoTaskMem(descriptor);
                return hr;
            }
            finally { Marshal.FreeCoTaskMem(slot); }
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
            agent.CreateJitLogonPreparation = () => new FailingPreparation();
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

        [Fact]
        public void Unlock_IsRefusedWithItsMessage()
        {
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, new Events());

            Assert.Equal((_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED,
                "JIT Admin cannot currently be used from a lock screen. Please use the Log Out or Switch User functionality.",
                _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR), Submit(Tile(provider)));
            Assert.Empty(launched);
            provider.UnAdvise();
        }

        [Fact]
        public void FailedLoads_DeactivateTheProviderAfterThree()
        {
            QuaroMex.Lib.CredentialProviderFailedCount.Set(3, null);
            Assert.Equal(HRESULT.S_OK, new BradeLio.Program().SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));

            Assert.Equal(HRESULT.E_NOTIMPL, new BradeLio.Program().SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));
            Assert.Contains(ProviderLog, line => line == "Returning NotActive");
        }

        [Fact]
        public void FailedLoadCounter_RaisedByEachLoadWithTheTileOn_LoweredByUnAdvise_NeverBelowZero()
        {
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);
            Assert.Equal(1, QuaroMex.Lib.CredentialProviderFailedCount.Get(null));
            provider.UnAdvise();
            provider.UnAdvise();
            Assert.Equal(0, QuaroMex.Lib.CredentialProviderFailedCount.Get(null));

            SaveTileSettings(new OperatingSystemLogInRequestsConfiguration { IsEnabled = false });
            Assert.Equal(HRESULT.E_NOTIMPL, new BradeLio.Program().SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));
            Assert.Equal(0, QuaroMex.Lib.CredentialProviderFailedCount.Get(null));
        }

        [Fact]
        public void FieldDescriptors_DescribeTheTile_WithTheConfiguredLabel()
        {
            SaveTileSettings(new OperatingSystemLogInRequestsConfiguration { IsEnabled = true, CredentialTileLabelOverride = "Technician log-in" });
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);

            provider.GetFieldDescriptorCount(out uint count);
            var fields = Enumerable.Range(0, (int)count).Select(i => GetField(provider, (uint)i, out var field) == HRESULT.S_OK ? field : default).ToArray();
            Assert.Equal(new[]
            {
                (0u, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE, "Icon", Guid.Parse("2d837775-f6cd-464e-a745-482fd0b47493")),
                (1u, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, "Technician log-in", Guid.Empty),
                (2u, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, "Begin Just-in-Time Log In…", Guid.Empty),
                (3u, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON, "Login", Guid.Empty),
            }, fields.Select(f => (f.dwFieldID, f.cpft, f.pszLabel, f.guidFieldType)));
            Assert.Equal(HRESULT.E_INVALIDARG, GetField(provider, count, out _));

            var tile = Tile(provider);
            tile.GetFieldState(1, out var labelState, out _);
            tile.GetStringValue(1, out string label);
            tile.GetSubmitButtonValue(3, out uint adjacent);
            Assert.Equal((_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, "Technician log-in", 2u), (labelState, label, adjacent));
            provider.UnAdvise();
        }
    }
}
