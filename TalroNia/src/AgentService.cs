using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using QuaroMex.Entities.AgentIpc;
using QuaroMex.Lib.AgentIpc;
using TalroNia.Lib;

namespace TalroNia
{
    /// <summary>
    /// The "ValnoRioAgent" service: creates Core, migrates the stored settings, serves the agent
    /// pipe with the JIT logon, UAC and technician-mode handlers, and runs the periodic jobs
    /// against the API (AgentJobs). Session changes go to the
    /// operating-system log-in requests. The Windows facilities it uses are delegate fields, set in
    /// the constructor and replaceable before StartAgent.
    /// </summary>
    public class AgentService : ServiceBase
    {
        public const string Name = "ValnoRioAgent";

        /// <summary>
        /// 001's launcher, next to this executable; it gets the attempt id as its only argument.
        /// </summary>
        public static readonly string JitLauncherPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AEOperatingSystemLogInRequestLauncher.exe");
        /// <summary>
        /// 007's technician-mode launcher, next to this executable.
        /// </summary>
        public static readonly string TechnicianModeLauncherPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelneTia.exe");
        /// <summary>
        /// 005's credential input, next to this executable.
        /// </summary>
        public static readonly string CredentialInputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AECredentialInput.exe");
        /// <summary>
        /// Credential providers run inside LogonUI at sign-in and inside consent for UAC prompts.
        /// Where the runtime has no system directory (Mono), they are looked for in the directory the agent started in.
        /// </summary>
        public static readonly string LogonUiPath = Path.GetFullPath(Path.Combine(Environment.SystemDirectory, "LogonUI.exe"));
        public static readonly string ConsentPath = Path.GetFullPath(Path.Combine(Environment.SystemDirectory, "consent.exe"));

        public Func<NamedPipeServerStream, AgentCaller> IdentifyCaller;
        public Func<AgentCaller, Guid, AgentCaller> LaunchJitLauncher;
        public Action<AgentCaller> CloseProcess;
        public Func<AgentCaller, bool> HasExited;
        public Func<IJitLogonPreparation> CreateJitLogonPreparation;

        private AgentPipeServer pipeServer;
        private AgentJobs jobs;
        private AgentCommands commands;

        public AgentService()
        {
            ServiceName = Name;
            CanHandleSessionChangeEvent = true;

            IdentifyCaller = AgentPipeServer.IdentifyCaller;
            LaunchJitLauncher = (provider, attemptId) => StartInSession(provider.SessionId, JitLauncherPath, attemptId.ToString(), @"winsta0\winlogon");
            CloseProcess = caller =>
            {
                using (var process = FindProcess(caller))
                    process?.Kill();
            };
            HasExited = caller =>
            {
                using (var process = FindProcess(caller))
                    return process == null || process.HasExited;
            };
            CreateJitLogonPreparation = () =>
            {
                var core = Core.GetCore();
                var webClient = new QuaroMex.Adapters.GatewayProtocol.WebClient();
                var gateway = new QuaroMex.Adapters.OperatingSystemLogInRequestsGateway.REST(
                    () => Core.GetCore().State.GetAuthToken(), webClient.Get, webClient.Get, webClient.Send, webClient.Send, webClient.Patch);
                Action<string> log = core.OperatingSystemLogInRequestsLog.WriteLine;
                return new Adapters.JitLogonPreparation(
                    core.OperatingSystemLogInRequests.GetConfiguration,
                    requestId => gateway.GetById(core.ApiEndpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_GET_BY_ID_ENDPOINT(requestId)),
                    core.AdminLoginSettings.Get,
                    core.AdminLoginSettings.Set,
                    core.AdminUsers.DoesUserSessionExist,
                    core.AdminUsers.DeleteOldTemporaryProfiles,
                    ResolveSid,
                    core.GrantJitGroups,
                    name => AccountAuthority.FindInContainer(name, log)?.Sid,
                    log);
            };
        }

        protected override void OnStart(string[] args)
        {
            StartAgent();
        }

        protected override void OnStop()
        {
            StopAgent();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            var core = Core.GetCore();
            core.OperatingSystemLogInRequests.OnSessionChange(changeDescription);
            core.OperatingSystemLogInRequests.CreateTechnicianModeSession(changeDescription);
        }

        public void StartAgent()
        {
            // The installer creates this key; every state setter expects it.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio").Close();
            var commonDataPath = QuaroMex.Lib.State.GetCommonDataPath() ?? QuaroMex.Lib.ApplicationPaths.GetDefaultCommonDataDirectory();
            var core = Core.GetCore(commonDataPath, Path.Combine(commonDataPath, "squareLogo.bmp"));
            core.State.SetCommonDataPath(commonDataPath);
            core.ComputerStateLog.Start();
            core.ComputerConfigurationLog.Start();
            core.State.MigrateCredentialProviderSettings();
            core.State.MigrateAgentModeToElevationMode();

            var dispatcher = new AgentRequestDispatcher();
            core.JitLogonBroker?.Dispose();
            core.JitLogonBroker = new JitLogonBroker(LaunchJitLauncher, CloseProcess, HasExited, CreateJitLogonPreparation,
                log: core.OperatingSystemLogInRequestsLog.WriteLine);
            core.JitLogonBroker.RegisterHandlers(dispatcher,
                caller => caller.IsSystemSessionExecutable(LogonUiPath),
                caller => caller.IsSystemSessionExecutable(JitLauncherPath));
            core.UacElevationBroker?.Dispose();
            core.UacElevationBroker = new UacElevationBroker(HasExited);
            // The approver must be in the prompt's session, which the broker checks itself.
            core.UacElevationBroker.RegisterHandlers(dispatcher,
                caller => caller.IsSystemSessionExecutable(ConsentPath),
                caller => caller.SessionId > 0);
            core.State.TechnicianMode.RegisterHandlers(dispatcher,
                caller => caller.SessionId > 0,
                caller => caller.IsSystemSessionExecutable(TechnicianModeLauncherPath));

            pipeServer = new AgentPipeServer(dispatcher, IdentifyCaller, core.ComputerStateLog.WriteLine);
            pipeServer.Start();

            jobs = new AgentJobs(core);
            jobs.Start();

            commands = new AgentCommands(commonDataPath,
                sessionId => StartInSession(sessionId, CredentialInputPath, "", @"winsta0\default"),
                sessionId => StartInSession(sessionId, TechnicianModeLauncherPath, "", @"winsta0\default"),
                jobs.CheckInNow,
                core.ComputerStateLog.WriteLine);
        }

        public void StopAgent()
        {
            commands?.Dispose();
            commands = null;
            jobs?.Dispose();
            jobs = null;
            pipeServer?.Dispose();
            pipeServer = null;
            var core = Core.GetCore();
            core.JitLogonBroker?.Dispose();
            core.UacElevationBroker?.Dispose();
        }

        /// <summary>
        /// The process the caller describes, or null once it is gone or its id was reused.
        /// </summary>
        private static Process FindProcess(AgentCaller caller)
        {
            try
            {
                var process = Process.GetProcessById(caller.ProcessId);
                if (process.StartTime.ToUniversalTime().Ticks == caller.ProcessStartTimeUtcTicks)
                    return process;
                process.Dispose();
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// A newly created domain account may take a moment to resolve; the lookup is retried for
        /// up to ten seconds.
        /// </summary>
        private static SecurityIdentifier ResolveSid(Func<SecurityIdentifier> lookup, Action<TimeSpan> wait)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return lookup();
                }
                catch (IdentityNotMappedException) when (attempt < 10)
                {
                    wait(TimeSpan.FromSeconds(1));
                }
            }
        }

        /// <summary>
        /// Starts a program as LocalSystem on a desktop of a session (the secure one at sign-in),
        /// with a copy of this service's token moved to that session. Where those calls are absent
        /// the program is started plainly. The result describes the started process.
        /// </summary>
        private static AgentCaller StartInSession(int sessionId, string exe, string args, string desktop)
        {
            int processId;
            try
            {
                IntPtr own, token;
                // TOKEN_DUPLICATE | TOKEN_QUERY
                if (!NativeCode.OpenProcessToken(Process.GetCurrentProcess().Handle, 0x000A, out own))
                    return null;
                try
                {
                    // MAXIMUM_ALLOWED, SecurityIdentification, TokenPrimary
                    if (!NativeCode.DuplicateTokenEx(own, 0x02000000, IntPtr.Zero, 1, 1, out token))
                        return null;
                }
                finally
                {
                    NativeCode.CloseHandle(own);
                }
                try
                {
                    var session = sessionId;
                    if (!NativeCode.SetTokenInformation(token, NativeCode.TOKEN_INFORMATION_CLASS.TokenSessionId, ref session, sizeof(int)))
                        return null;
                    var startupInfo = new NativeCode.STARTUPINFO();
                    startupInfo.cb = System.Runtime.InteropServices.Marshal.SizeOf(startupInfo);
                    startupInfo.lpDesktop = desktop;
                    NativeCode.PROCESS_INFORMATION processInfo;
                    if (!NativeCode.CreateProcessAsUser(token, null, new StringBuilder("\"" + exe + "\" " + args), IntPtr.Zero, IntPtr.Zero,
                            false, 0, IntPtr.Zero, null, ref startupInfo, out processInfo))
                        return null;
                    NativeCode.CloseHandle(processInfo.hThread);
                    NativeCode.CloseHandle(processInfo.hProcess);
                    processId = processInfo.dwProcessId;
                }
                finally
                {
                    NativeCode.CloseHandle(token);
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                processId = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }).Id;
            }
            using (var process = Process.GetProcessById(processId))
                return new AgentCaller(processId, process.StartTime.ToUniversalTime().Ticks, sessionId, "S-1-5-18", exe);
        }
    }
}
