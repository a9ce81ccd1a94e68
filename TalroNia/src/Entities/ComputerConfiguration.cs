/*
 * Holds settings as plain settable properties with no logic, so any member left unset keeps its
 * default of 0, false or null. The nested EndpointsConfiguration and PendingAction classes are
 * carried in the Endpoints and PendingActions properties.
 */
using QuaroMex.Entities;
using System.Collections.Generic;

namespace TalroNia.Entities
{
    public class ComputerConfiguration
    {

        /// <summary>
        /// The ping and retry values are only carried here; nothing in this file checks their
        /// ranges or units.
        /// </summary>
        public int ComputerConfigurationPingIntervalOverride { get; set; }

        public int ComputerStatePingIntervalOverride { get; set; }

        public int ComputerStateIdlePingIntervalOverride { get; set; }

        public int ComputerCheckInPingIntervalOverride { get; set; }

        public bool IsErrorReportingEnabled { get; set; }

        public int GetActiveUsersInfoInterval { get; set; }

        /// <summary>
        /// Retry behaviour is set separately for registration, login and configuration download,
        /// each with its own multiplier, jitter, backoff and collision values.
        /// </summary>
        public int RetryLoginJammingSignalOverride { get; set; }

        public int RetryIntervalRegistrationMultiplierOverride { get; set; }

        public int RetryIntervalRegistrationMaxJitterOverride { get; set; }

        public int RetryIntervalRegistrationMaxBackoffOverride { get; set; }

        public int RetryIntervalRegistrationMaxCollisionsOverride { get; set; }

        public int RetryIntervalLoginMultiplierOverride { get; set; }

        public int RetryIntervalLoginMaxJitterOverride { get; set; }

        public int RetryIntervalLoginMaxBackoffOverride { get; set; }

        public int RetryIntervalLoginMaxCollisionsOverride { get; set; }

        public int RetryDownloadConfigurationJammingSignalOverride { get; set; }

        public int RetryIntervalDownloadConfigurationMultiplierOverride { get; set; }

        public int RetryIntervalDownloadConfigurationMaxJitterOverride { get; set; }

        public int RetryIntervalDownloadConfigurationMaxBackoffOverride { get; set; }

        public int RetryIntervalDownloadConfigurationMaxCollisionsOverride { get; set; }

        public int GlobalMaxJitterOverride { get; set; }

        public bool IsEnabled { get; set; }

        public int UnknownCertificatesReportingLimit { get; set; }

        public int DisallowedCertificatesReportingLimit { get; set; }

        public int UACAgentPasswordInsertionRetryIntervalOverride { get; set; }

        public int UACAgentPasswordInsertionRetryCountOverride { get; set; }

        /// <summary>
        /// The UpdatedAt values are longs whose meaning is left to the code that reads them.
        /// </summary>
        public long SettingsUpdatedAt { get; set; }

        public long RulesUpdatedAt { get; set; }

        public long AutoBlockerRulesUpdatedAt { get; set; }

        public long ProcessesToMonitorUpdatedAt { get; set; }
        public string OfflinePublicKey { get; set; }
        public List<PendingAction> PendingActions { get; set; }
        public EndpointsConfiguration Endpoints { get; set; }
        /// <summary>
        /// Only the encrypted form of this key is held; nothing here decrypts it.
        /// </summary>
        public string EncryptedRealtimeEventsApiKey { get; set; }
    }

    /// <summary>
    /// Groups four endpoint settings, any of which may be null when not set.
    /// </summary>
    public class EndpointsConfiguration
    {
        public Endpoint GetSettings { get; set; }

        public Endpoint GetRules { get; set; }

        public Endpoint PostCheckIn { get; set; }

        public Endpoint GetAutoBlockerRules { get; set; }
    }

    /// <summary>
    /// Type and Value are plain strings, so reading them correctly is left to whatever code handles
    /// the action.
    /// </summary>
    public class PendingAction
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
