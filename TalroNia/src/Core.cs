using System;
using System.Collections.Generic;
using System.Linq;
using QuaroMex.Entities;
using TalroNia.Adapters;
using TalroNia.Lib;

namespace TalroNia
{
    /// <summary>
    /// Process-wide single instance of the agent service. Every member only stores delegates that
    /// call GetCore() when they run, so none of them may call GetCore() while it is being built.
    /// </summary>
    public class Core
    {
        public State State = new State();
        public Settings Settings = new Settings();
        public AdminLoginSettings AdminLoginSettings = new AdminLoginSettings();
        public AdminUsers AdminUsers = new AdminUsers();
        public ApiEndpoint ApiEndpoint = new ApiEndpoint();
        public RetryInterval RetryInterval = new RetryInterval();
        public EventLogging EventLogging = new EventLogging();
        public ErrorReporting ErrorReporting = new ErrorReporting();

        public ComputerConfigurationLog ComputerConfigurationLog = new ComputerConfigurationLog();
        public ComputerLoginLog ComputerLoginLog = new ComputerLoginLog();
        public ComputerRegistrationLog ComputerRegistrationLog = new ComputerRegistrationLog();
        public ComputerStateLog ComputerStateLog = new ComputerStateLog();
        public CredentialProviderInstallerLog CredentialProviderInstallerLog = new CredentialProviderInstallerLog();
        public OperatingSystemLogInRequestsLog OperatingSystemLogInRequestsLog = new OperatingSystemLogInRequestsLog();
        public RealtimeEventsLog RealtimeEventsLog = new RealtimeEventsLog();
        public SettingsConfigurationLog SettingsConfigurationLog = new SettingsConfigurationLog();
        public TemporaryUserRemovalLog TemporaryUserRemovalLog = new TemporaryUserRemovalLog();

        public ComputerConfiguration ComputerConfiguration = new ComputerConfiguration();
        /// <summary>
        /// Null until GetCore is given the common data and square logo paths.
        /// </summary>
        public SettingsConfiguration SettingsConfiguration;
        public ConfigurationItems ConfigurationItems = new ConfigurationItems();
        public Rules Rules = new Rules();
        public RootCertificates RootCertificates = new RootCertificates();
        public LocalTrustedCertificates LocalTrustedCertificates = new LocalTrustedCertificates();
        public TechnicianModeSessions TechnicianModeSessions = new TechnicianModeSessions();
        public OperatingSystemLogInRequests OperatingSystemLogInRequests = new OperatingSystemLogInRequests();
        public CredentialProviderFailedCount CredentialProviderFailedCount = new CredentialProviderFailedCount();
        public CredentialProviderInstaller CredentialProviderInstaller;
        public RealtimeEvents RealtimeEvents = new RealtimeEvents();
        public Sessions Sessions = new Sessions();
        public DomainControllerInfo DomainControllerInfo = new DomainControllerInfo();
        public LocalAdminGroup LocalAdminGroup = new LocalAdminGroup();

        public IJitGroupStripRecords JitGroupStripRecords = new JitGroupStripRecords();
        public JitLogonBroker JitLogonBroker;
        public UacElevationBroker UacElevationBroker;

        private static readonly Core _core = new Core();

        private Core()
        {
            // These take the core itself, so they are built once the fields above exist.
            CredentialProviderInstaller = new CredentialProviderInstaller(this);
        }

        /// <summary>
        /// Non-null paths (re)build SettingsConfiguration; with no arguments the existing instance
        /// is returned unchanged.
        /// </summary>
        public static Core GetCore(string commonDataPath = null, string squareLogoPath = null)
        {
            if (commonDataPath != null && squareLogoPath != null)
            {
                _core.SettingsConfiguration = new SettingsConfiguration(commonDataPath, squareLogoPath);
            }

            return _core;
        }

        /// <summary>
        /// The request id of the JIT logon that signed in to this session, or null. The session's
        /// user is resolved from its token (which needs LocalSystem); where that fails the broker
        /// discards the handoff.
        /// </summary>
        public string TakeJitLogonRequest(int sessionId)
        {
            string userSid = null;
            try
            {
                IntPtr token;
                if (NativeCode.WTSQueryUserToken(sessionId, out token))
                {
                    try
                    {
                        using (var identity = new System.Security.Principal.WindowsIdentity(token))
                            userSid = identity.User?.Value;
                    }
                    finally
                    {
                        NativeCode.CloseHandle(token);
                    }
                }
            }
            catch (Exception ex)
            {
                OperatingSystemLogInRequestsLog.WriteLine("Session " + sessionId + " user could not be resolved (" + ex.GetType().Name + ").");
            }
            return JitLogonBroker?.TakeLogonRequest(sessionId, userSid);
        }

        /// <summary>
        /// Takes back the local groups a JIT logon granted, for every recorded account that no
        /// longer has a session and is not held by a live attempt. Groups that failed stay recorded
        /// for the next sweep.
        /// </summary>
        public void SweepJitGroupsAfterLogoff()
        {
            Action<string> log = OperatingSystemLogInRequestsLog.WriteLine;
            foreach (var userSid in JitGroupStripRecords.Sids())
            {
                if (JitLogonBroker != null && JitLogonBroker.HoldsUser(userSid))
                    continue;
                if (JitGroupStripsWindows.HasSession(userSid, Sessions.GetAllWithUsers, log) != false)
                    continue;
                var remaining = (JitGroupStripRecords.Get(userSid) ?? new List<string>())
                    .Where(groupSid => JitGroupStripsWindows.Remove(groupSid, userSid,
                        QuaroMex.Lib.LocalGroupMembership.Remove, QuaroMex.Lib.LocalGroupMembership.Reason, log) == JitGroupStripResult.Error)
                    .ToList();
                if (remaining.Count == 0)
                    JitGroupStripRecords.Delete(userSid);
                else
                    JitGroupStripRecords.Set(userSid, remaining);
            }
        }

        /// <summary>
        /// Adds the account to each local group and records the groups it was not already in, so
        /// SweepJitGroupsAfterLogoff takes them back after the logoff.
        /// </summary>
        public void GrantJitGroups(string userSid, IEnumerable<string> groupSids)
        {
            foreach (var groupSid in groupSids.Distinct())
            {
                if (JitGroupStripsWindows.Add(groupSid, userSid, QuaroMex.Lib.LocalGroupMembership.Add, OperatingSystemLogInRequestsLog.WriteLine))
                    JitGroupStripRecords.Set(userSid, (JitGroupStripRecords.Get(userSid) ?? new List<string>()).Union(new[] { groupSid }).ToList());
            }
        }
    }
}
