using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.AccountManagement;
using System.Threading;
using QuaroMex.Entities;
using TalroNia.Entities;

namespace TalroNia
{
    /// <summary>
    /// The agent's own periodic work against the API. The configuration job fetches and applies
    /// the computer configuration, then each item (settings, rules, AutoBlocker rules, processes to
    /// monitor) whose server time differs from the stored one, checks the root certificates and
    /// keeps the realtime subscription; the check-in job checks in and writes the agent status;
    /// the active users job stores the users of the active sessions for the technician-mode
    /// launcher. Intervals come from the configuration's overrides (seconds), failures back off
    /// through RetryInterval, and a realtime event forces a refresh.
    /// </summary>
    public sealed class AgentJobs : IDisposable
    {
        /// <summary>
        /// Used while the configuration gives no ping interval.
        /// </summary>
        public static readonly TimeSpan DefaultPingInterval = TimeSpan.FromMinutes(5);

        private readonly Core core;
        private readonly Timer configurationTimer;
        private readonly Timer checkInTimer;
        private readonly Timer activeUsersTimer;
        private readonly Dictionary<string, long> retryNotBefore = new Dictionary<string, long>();
        private readonly object sync = new object();
        private int checkInInterval = (int)DefaultPingInterval.TotalMilliseconds;
        private int activeUsersInterval = (int)DefaultPingInterval.TotalMilliseconds;
        private bool checkingIn;
        private int refreshForced;
        private string realtimeKey;
        private bool disposed;

        public AgentJobs(Core core)
        {
            this.core = core;
            configurationTimer = new Timer(_ => Run(ConfigurationJob));
            checkInTimer = new Timer(_ => Run(CheckInJob));
            activeUsersTimer = new Timer(_ => Run(ActiveUsersJob));
        }

        /// <summary>
        /// The first check-in follows the first applied configuration, which gives its endpoint
        /// and interval. The active users are stored at once.
        /// </summary>
        public void Start()
        {
            configurationTimer.Change(0, Timeout.Infinite);
            activeUsersTimer.Change(0, Timeout.Infinite);
        }

        /// <summary>
        /// Fetches the configuration and every item now, whatever their times say.
        /// </summary>
        public void RefreshNow()
        {
            Interlocked.Exchange(ref refreshForced, 1);
            lock (sync)
                if (!disposed) configurationTimer.Change(0, Timeout.Infinite);
        }

        /// <summary>
        /// Checks in (and writes the agent status) now, as sendStateRefresh.txt asks.
        /// </summary>
        public void CheckInNow()
        {
            lock (sync)
                if (!disposed && checkingIn) checkInTimer.Change(0, Timeout.Infinite);
        }

        private void Run(Action job)
        {
            // One job run at a time, so a forced refresh never overlaps a scheduled one.
            lock (sync)
            {
                if (disposed) return;
                job();
            }
        }

        private static int Interval(int overrideSeconds) =>
            overrideSeconds > 0 ? overrideSeconds * 1000 : (int)DefaultPingInterval.TotalMilliseconds;

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private void ConfigurationJob()
        {
            var isRefreshForced = Interlocked.Exchange(ref refreshForced, 0) == 1;
            int next;
            try
            {
                var configuration = core.ComputerConfiguration.GetConfiguration();
                core.ComputerConfiguration.SetComputerConfiguration(configuration);
                if (configuration.Endpoints != null)
                    core.ComputerConfiguration.SetEndpoints(configuration.Endpoints);
                core.State.SetConnectionStateOnline();
                core.RetryInterval.ResetDownloadConfigurationCollisionCount();
                core.ComputerConfigurationLog.WriteLine("Computer configuration applied");

                FetchItem("Settings", configuration.SettingsUpdatedAt, true, isRefreshForced,
                    () => core.SettingsConfiguration.SetConfiguration(core.SettingsConfiguration.GetConfiguration()));
                FetchItem("Rules", configuration.RulesUpdatedAt, core.State.GetRules() != null, isRefreshForced,
                    () => core.State.SetRules(core.Rules.GetAll()));
                FetchItem("AutoBlockerRules", configuration.AutoBlockerRulesUpdatedAt, true, isRefreshForced, UpdateAutoBlockerRules);
                FetchItem("ProcessesToMonitor", configuration.ProcessesToMonitorUpdatedAt, true, isRefreshForced, UpdateProcessesToMonitor);
                CheckRootCertificates();
                KeepRealtimeSubscription(configuration.EncryptedRealtimeEventsApiKey);

                next = Interval(configuration.ComputerConfigurationPingIntervalOverride);
                checkInInterval = Interval(configuration.ComputerCheckInPingIntervalOverride);
                activeUsersInterval = Interval(configuration.GetActiveUsersInfoInterval);
                if (!checkingIn)
                {
                    checkingIn = true;
                    checkInTimer.Change(0, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                Report(core.ComputerConfigurationLog.WriteLine, "Computer configuration", ex);
                next = core.RetryInterval.GetDownloadConfigurationInterval();
            }
            configurationTimer.Change(next, Timeout.Infinite);
        }

        /// <summary>
        /// Fetches one item when ConfigurationItems.DecideFetch says so and stores its server time
        /// once applied. A failure waits out the item-fetch backoff, and takes the agent offline
        /// when nothing of the item was loaded before.
        /// </summary>
        private void FetchItem(string name, long serverUpdatedAt, bool hasData, bool isRefreshForced, Action fetch)
        {
            var updatedAt = core.ConfigurationItems.LoadUpdatedAt(hasData, () => core.State.GetUpdatedAt(name));
            long notBefore;
            retryNotBefore.TryGetValue(name, out notBefore);
            if (core.ConfigurationItems.DecideFetch(serverUpdatedAt, updatedAt, isRefreshForced, Now(), notBefore) != FetchDecision.Fetch)
                return;
            try
            {
                fetch();
                core.State.SetUpdatedAt(name, serverUpdatedAt);
                retryNotBefore.Remove(name);
                core.RetryInterval.ResetItemFetchCollisionCount();
                core.ComputerConfigurationLog.WriteLine(name + " applied");
            }
            catch (Exception ex)
            {
                Report(core.ComputerConfigurationLog.WriteLine, name, ex);
                retryNotBefore[name] = Now() + core.RetryInterval.GetItemFetchInterval();
                if (core.ConfigurationItems.FailureTakesAgentOffline(updatedAt))
                    core.State.SetConnectionStateOffline();
            }
        }

        /// <summary>
        /// Stores the server's AutoBlocker rules in the AutoBlocker configuration, keeping its mode
        /// and processes, and tells the AutoBlocker process to reload.
        /// </summary>
        private void UpdateAutoBlockerRules()
        {
            UpdateAutoBlockerConfiguration((gateway, autoBlockerConfiguration) =>
                autoBlockerConfiguration.Rules = gateway.GetRules(core.ApiEndpoint.API_AUTO_BLOCKER_CHECKIN_RULES_ENDPOINT));
        }

        /// <summary>
        /// Stores the file names of the processes the AutoBlocker monitors, keeping its mode and
        /// rules, and tells the AutoBlocker process to reload.
        /// </summary>
        private void UpdateProcessesToMonitor()
        {
            UpdateAutoBlockerConfiguration((gateway, autoBlockerConfiguration) =>
                autoBlockerConfiguration.FileNamesOfProcessesToMonitor = gateway.GetAutoBlockerProcessesToMonitor(core.ApiEndpoint.API_AUTO_BLOCKER_PROCESSES_TO_MONITOR_ENDPOINT));
        }

        private void UpdateAutoBlockerConfiguration(Action<QuaroMex.Adapters.AutoBlockerGateway.REST, AutoBlockerConfiguration> update)
        {
            var gateway = new QuaroMex.Adapters.AutoBlockerGateway.REST(() => core.State.GetAuthToken(),
                new QuaroMex.Adapters.GatewayProtocol.WebClient().Get, new QuaroMex.Adapters.GatewayProtocol.WebClient().Get);
            var autoBlockerConfiguration = core.State.GetAutoBlockerConfiguration();
            update(gateway, autoBlockerConfiguration);
            core.State.SetAutoBlockerConfiguration(autoBlockerConfiguration);
            Lib.AutoBlocker.NotifyAutoBlockerProcessOfUpdates(QuaroMex.Lib.ApplicationPaths.GetTempFilePath("autoblockerUpdate.txt"));
        }

        /// <summary>
        /// Logs how the local trusted roots compare with the server's list cached at the previous
        /// run (up to the reporting limits), then refreshes that cache.
        /// </summary>
        private void CheckRootCertificates()
        {
            if (core.RootCertificates.rootCertificates != null)
            {
                var unknown = core.LocalTrustedCertificates.GetAllUnknown().Take(core.State.GetUnknownCertificatesReportingLimit()).ToList();
                var disallowed = core.LocalTrustedCertificates.GetAllDisallowed().Take(core.State.GetDisallowedCertificatesReportingLimit()).ToList();
                var notPresent = core.RootCertificates.GetAllNotPresent();
                core.ComputerStateLog.WriteLine("Root certificates: unknown [" + string.Join(", ", unknown.Select(c => c.Thumbprint))
                    + "], disallowed [" + string.Join(", ", disallowed.Select(c => c.Thumbprint))
                    + "], not present [" + string.Join(", ", notPresent.Select(c => c.Thumbprint)) + "]");
            }
            core.RootCertificates.GetAllAndCache();
        }

        /// <summary>
        /// Subscribes with the configuration's key, again whenever the key changes; each event
        /// forces a refresh.
        /// </summary>
        private void KeepRealtimeSubscription(string encryptedRealtimeEventsApiKey)
        {
            if (string.IsNullOrEmpty(encryptedRealtimeEventsApiKey) || encryptedRealtimeEventsApiKey == realtimeKey)
                return;
            realtimeKey = encryptedRealtimeEventsApiKey;
            core.State.SetEncryptedRealtimeEventsApiKey(encryptedRealtimeEventsApiKey);
            core.RealtimeEvents.Unsubscribe();
            _ = core.RealtimeEvents.Subscribe(message => RefreshNow(), encryptedRealtimeEventsApiKey);
        }

        private void CheckInJob()
        {
            try
            {
                core.ComputerConfiguration.CheckInWithApi();
                core.State.SetLastCheckedInAt();
                core.State.WriteAgentStatusToRegistry(
                    QuaroMex.Lib.State.ELEVATION_MODE_TO_STRING_MAP[core.State.GetElevationMode()],
                    IsUacEnabled(),
                    core.State.GetRemoveAdminPrivileges(),
                    core.State.GetTechnicianMode(),
                    core.State.GetAutoBlockerConfiguration().Mode,
                    typeof(AgentJobs).Assembly.GetName().Version.ToString(),
                    core.State.IsEnabled());
            }
            catch (Exception ex)
            {
                Report(core.ComputerStateLog.WriteLine, "Check-in", ex);
            }
            checkInTimer.Change(checkInInterval, Timeout.Infinite);
        }

        /// <summary>
        /// Stores the user of each active session, with the groups where the host gives them, as
        /// ActiveUsersInfo.
        /// </summary>
        private void ActiveUsersJob()
        {
            try
            {
                core.State.SetActiveUsers(core.Sessions.GetAllActive().Select(session =>
                {
                    var activeUser = QuaroMex.Lib.ActiveUsers.GetForCurrentProcess(session);
                    activeUser.Groups = GroupsOf(activeUser);
                    return activeUser;
                }).ToList());
            }
            catch (Exception ex)
            {
                Report(core.ComputerStateLog.WriteLine, "Active users", ex);
            }
            activeUsersTimer.Change(activeUsersInterval, Timeout.Infinite);
        }

        /// <summary>
        /// The user's groups as 004 looks them up (the domain, else this machine); null when the
        /// lookup fails, which the technician-mode launcher takes as "verify".
        /// </summary>
        private static List<ActiveUserGroup> GroupsOf(ActiveUser activeUser)
        {
            try
            {
                return LookUpGroups(activeUser);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Apart from GroupsOf, so that a host without System.DirectoryServices.AccountManagement
        // fails inside its try.
        private static List<ActiveUserGroup> LookUpGroups(ActiveUser activeUser)
        {
            PrincipalContext context;
            try
            {
                context = new PrincipalContext(ContextType.Domain);
            }
            catch (Exception)
            {
                context = new PrincipalContext(ContextType.Machine);
            }
            using (context)
            using (var user = UserPrincipal.FindByIdentity(context, activeUser.Domain + "\\" + activeUser.Name))
                return user?.GetAuthorizationGroups().OfType<GroupPrincipal>()
                    .Select(group => new ActiveUserGroup { Sid = group.Sid.Value, Name = group.Name }).ToList();
        }

        /// <summary>
        /// UAC is on unless EnableLUA is set to 0.
        /// </summary>
        private static bool IsUacEnabled()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                return !(key?.GetValue("EnableLUA") is int enableLua) || enableLua != 0;
        }

        /// <summary>
        /// Logs a failed job and, while error reporting is enabled, sends it.
        /// </summary>
        private void Report(Action<string> writeLine, string job, Exception ex)
        {
            try
            {
                writeLine(job + " failed: " + ex.GetType().Name + " - " + ex.Message);
                if (core.State.GetIsErrorReportingEnabled())
                    core.ErrorReporting.Send(ex);
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                configurationTimer.Dispose();
                checkInTimer.Dispose();
                activeUsersTimer.Dispose();
                core.RealtimeEvents.Unsubscribe();
            }
        }
    }
}
