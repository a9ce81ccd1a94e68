/*
 * Fetches a computer's configuration from a versioned HTTP resource and reports check-ins, with
 * the actual transport handled by injected functions. Both public calls first obtain a fresh
 * authorization token. They then pass it, with the endpoint's URL and version, to the GET or POST
 * delegate. GetConfiguration parses the returned body as JSON into the nested DTO classes and
 * turns the inner configuration DTO into the ComputerConfiguration entity through the private
 * MapEntity overloads, including the pending-action list and the optional endpoint set. The class
 * keeps no state beyond the three delegates fixed at construction.
 */
namespace TalroNia.Adapters.ComputerConfigurationGateway
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using QuaroMex.Entities;
    using Newtonsoft.Json;
    using TalroNia.Entities;

    /// <summary>
    /// Implements IPort as a translation layer over caller-supplied request functions; it holds no
    /// HTTP client of its own and performs no retries or caching.
    /// </summary>
    public class REST : IPort
    {
        /// <summary>
        /// Invoked once per request and never cached here, so each GET or POST receives whatever
        /// token the supplier returns at that moment.
        /// </summary>
        private readonly System.Func<string> GetAuthorizationToken;

        /// <summary>
        /// Takes the token, the resource URL and the version number, in that order, and returns the
        /// response body as a string, which GetConfiguration treats as JSON.
        /// </summary>
        private readonly System.Func<string, string, int, string> GET;

        /// <summary>
        /// Same argument order as GET; CheckInWithApi discards its return value.
        /// </summary>
        private readonly System.Func<string, string, int, string> POST;


        /// <summary>
        /// The delegates are stored as given with no null checks, so a missing delegate only shows
        /// up when the matching method first runs.
        /// </summary>
        public REST(System.Func<string> _getAuthorizationToken, System.Func<string, string, int, string> _get, System.Func<string, string, int, string> _post)
        {
            this.GetAuthorizationToken = _getAuthorizationToken;
            this.GET = _get;
            this.POST = _post;
        }

        /// <summary>
        /// The endpoint must be non-null: the token is requested before endpoint.ResourceUrl is
        /// read, so a null endpoint fails after the token call. The body must also carry a
        /// configuration object, since MapEntity reads its members directly.
        /// </summary>
        public ComputerConfiguration GetConfiguration(Endpoint endpoint)
        {
            string responseContent = this.GET(this.GetAuthorizationToken(), endpoint.ResourceUrl, endpoint.Version);

            // Newtonsoft matches the JsonProperty names below; JSON fields that are absent leave
            // int, bool and long properties at 0 or false and reference properties at null.
            var computerConfigurationResponseDto = JsonConvert.DeserializeObject<ComputerConfigurationResponseDTO>(responseContent);

            return this.MapEntity(computerConfigurationResponseDto.Configuration);
        }

        /// <summary>
        /// Sends only the token, URL and version. Whatever the POST delegate returns is ignored, so
        /// from this method the caller learns of a failure only through an exception thrown by the
        /// delegate.
        /// </summary>
        public void CheckInWithApi(Endpoint endpoint)
        {
            this.POST(this.GetAuthorizationToken(), endpoint.ResourceUrl, endpoint.Version);
        }

        /// <summary>
        /// Converts element by element and keeps the server's order. dtos must be non-null because
        /// List.ForEach is called on it; an empty list yields an empty list.
        /// </summary>
        private List<PendingAction> MapEntities(List<PendingActionDTO> dtos)
        {
            List<PendingAction> actions = new List<PendingAction>();

            dtos.ForEach(dto => actions.Add(this.MapEntity(dto)));

            return actions;
        }

        /// <summary>
        /// Copies Id, Type and Value unchanged; the element must be non-null because its members
        /// are read without null checks.
        /// </summary>
        private PendingAction MapEntity(PendingActionDTO dto)
        {
            return new PendingAction()
            {
                Id = dto.Id,
                Type = dto.Type,
                Value = dto.Value
            };
        }

        /// <summary>
        /// Every scalar is copied as is, so a 0 from the server, or from a missing JSON field,
        /// reaches the entity unchanged rather than being replaced by a default here.
        /// </summary>
        private ComputerConfiguration MapEntity(ComputerConfigurationDTO dto)
        {
            // Stays null when the response has no endpoints object, so the entity shows "no
            // endpoints sent" rather than an empty set.
            EndpointsConfiguration endpoints = null;
            if (dto.Endpoints != null)
            {
                // Each of the four endpoints becomes a new Endpoint only when present; for
                // example, JSON holding only postCheckIn yields PostCheckIn set and GetSettings,
                // GetRules and GetAutoBlockerRules null.
                endpoints = new EndpointsConfiguration()
                {
                    GetSettings = (dto.Endpoints.GetSettings != null) ? new Endpoint() { ResourceUrl = dto.Endpoints.GetSettings.ResourceUrl, Version = dto.Endpoints.GetSettings.Version } : null,
                    GetRules = (dto.Endpoints.GetRules != null) ? new Endpoint() { ResourceUrl = dto.Endpoints.GetRules.ResourceUrl, Version = dto.Endpoints.GetRules.Version } : null,
                    PostCheckIn = (dto.Endpoints.PostCheckIn != null) ? new Endpoint() { ResourceUrl = dto.Endpoints.PostCheckIn.ResourceUrl, Version = dto.Endpoints.PostCheckIn.Version } : null,
                    GetAutoBlockerRules = (dto.Endpoints.GetAutoBlockerRules != null) ? new Endpoint() { ResourceUrl = dto.Endpoints.GetAutoBlockerRules.ResourceUrl, Version = dto.Endpoints.GetAutoBlockerRules.Version } : null
                };
            }

            // PendingActions always goes through MapEntities, so the response must include a
            // pendingActions array, which may be empty.
            return new ComputerConfiguration()
            {
                ComputerConfigurationPingIntervalOverride = dto.ComputerConfigurationPingIntervalOverride,
                ComputerStatePingIntervalOverride = dto.ComputerStatePingIntervalOverride,
                ComputerStateIdlePingIntervalOverride = dto.ComputerStateIdlePingIntervalOverride,
                ComputerCheckInPingIntervalOverride = dto.ComputerCheckInPingIntervalOverride,
                IsErrorReportingEnabled = dto.IsErrorReportingEnabled,
                GetActiveUsersInfoInterval = dto.GetActiveUsersInfoInterval,
                RetryLoginJammingSignalOverride = dto.RetryLoginJammingSignalOverride,
                RetryIntervalRegistrationMultiplierOverride = dto.RetryIntervalRegistrationMultiplierOverride,
                RetryIntervalRegistrationMaxJitterOverride = dto.RetryIntervalRegistrationMaxJitterOverride,
                RetryIntervalRegistrationMaxBackoffOverride = dto.RetryIntervalRegistrationMaxBackoffOverride,
                RetryIntervalRegistrationMaxCollisionsOverride = dto.RetryIntervalRegistrationMaxCollisionsOverride,
                RetryIntervalLoginMultiplierOverride = dto.RetryIntervalLoginMultiplierOverride,
                RetryIntervalLoginMaxJitterOverride = dto.RetryIntervalLoginMaxJitterOverride,
                RetryIntervalLoginMaxBackoffOverride = dto.RetryIntervalLoginMaxBackoffOverride,
                RetryIntervalLoginMaxCollisionsOverride = dto.RetryIntervalLoginMaxCollisionsOverride,
                RetryDownloadConfigurationJammingSignalOverride = dto.RetryDownloadConfigurationJammingSignalOverride,
                RetryIntervalDownloadConfigurationMultiplierOverride = dto.RetryIntervalDownloadConfigurationMultiplierOverride,
                RetryIntervalDownloadConfigurationMaxJitterOverride = dto.RetryIntervalDownloadConfigurationMaxJitterOverride,
                RetryIntervalDownloadConfigurationMaxBackoffOverride = dto.RetryIntervalDownloadConfigurationMaxBackoffOverride,
                RetryIntervalDownloadConfigurationMaxCollisionsOverride = dto.RetryIntervalDownloadConfigurationMaxCollisionsOverride,
                GlobalMaxJitterOverride = dto.GlobalMaxJitterOverride,
                IsEnabled = dto.IsEnabled,
                UnknownCertificatesReportingLimit = dto.UnknownCertificatesReportingLimit,
                DisallowedCertificatesReportingLimit = dto.DisallowedCertificatesReportingLimit,
                UACAgentPasswordInsertionRetryIntervalOverride = dto.UACAgentPasswordInsertionRetryIntervalOverride,
                UACAgentPasswordInsertionRetryCountOverride = dto.UACAgentPasswordInsertionRetryCountOverride,
                SettingsUpdatedAt = dto.SettingsUpdatedAt,
                RulesUpdatedAt = dto.RulesUpdatedAt,
                AutoBlockerRulesUpdatedAt = dto.AutoBlockerRulesUpdatedAt,
                ProcessesToMonitorUpdatedAt = dto.ProcessesToMonitorUpdatedAt,
                OfflinePublicKey = dto.OfflinePublicKey,
                PendingActions = this.MapEntities(dto.PendingActions),
                Endpoints = (dto.Endpoints != null) ? endpoints : null,
                EncryptedRealtimeEventsApiKey = dto.EncryptedRealtimeEventsApiKey
            };
        }

        /// <summary>
        /// Top-level envelope: the configuration is read from under a "configuration" key, not from
        /// the root of the body.
        /// </summary>
        public class ComputerConfigurationResponseDTO
        {
            [JsonProperty("configuration")]
            public ComputerConfigurationDTO Configuration { get; set; }
        }

        /// <summary>
        /// Wire shape of the configuration. The camelCase JSON names map through JsonProperty; for
        /// example, "uacAgentPasswordInsertionRetryIntervalOverride" fills
        /// UACAgentPasswordInsertionRetryIntervalOverride.
        /// </summary>
        public class ComputerConfigurationDTO
        {
            [JsonProperty("computerConfigurationPingIntervalOverride")]
            public int ComputerConfigurationPingIntervalOverride { get; set; }

            [JsonProperty("computerStatePingIntervalOverride")]
            public int ComputerStatePingIntervalOverride { get; set; }

            [JsonProperty("computerStateIdlePingIntervalOverride")]
            public int ComputerStateIdlePingIntervalOverride { get; set; }

            [JsonProperty("computerCheckInPingIntervalOverride")]
            public int ComputerCheckInPingIntervalOverride { get; set; }

            [JsonProperty("isErrorReportingEnabled")]
            public bool IsErrorReportingEnabled { get; set; }

            [JsonProperty("getActiveUsersInfoInterval")]
            public int GetActiveUsersInfoInterval { get; set; }

            [JsonProperty("retryLoginJammingSignalOverride")]
            public int RetryLoginJammingSignalOverride { get; set; }

            [JsonProperty("retryIntervalRegistrationMultiplierOverride")]
            public int RetryIntervalRegistrationMultiplierOverride { get; set; }

            [JsonProperty("retryIntervalRegistrationMaxJitterOverride")]
            public int RetryIntervalRegistrationMaxJitterOverride { get; set; }

            [JsonProperty("retryIntervalRegistrationMaxBackoffOverride")]
            public int RetryIntervalRegistrationMaxBackoffOverride { get; set; }

            [JsonProperty("retryIntervalRegistrationMaxCollisionsOverride")]
            public int RetryIntervalRegistrationMaxCollisionsOverride { get; set; }

            [JsonProperty("retryIntervalLoginMultiplierOverride")]
            public int RetryIntervalLoginMultiplierOverride { get; set; }

            [JsonProperty("retryIntervalLoginMaxJitterOverride")]
            public int RetryIntervalLoginMaxJitterOverride { get; set; }

            [JsonProperty("retryIntervalLoginMaxBackoffOverride")]
            public int RetryIntervalLoginMaxBackoffOverride { get; set; }

            [JsonProperty("retryIntervalLoginMaxCollisionsOverride")]
            public int RetryIntervalLoginMaxCollisionsOverride { get; set; }

            [JsonProperty("retryDownloadConfigurationJammingSignalOverride")]
            public int RetryDownloadConfigurationJammingSignalOverride { get; set; }

            [JsonProperty("retryIntervalDownloadConfigurationMultiplierOverride")]
            public int RetryIntervalDownloadConfigurationMultiplierOverride { get; set; }

            [JsonProperty("retryIntervalDownloadConfigurationMaxJitterOverride")]
            public int RetryIntervalDownloadConfigurationMaxJitterOverride { get; set; }

            [JsonProperty("retryIntervalDownloadConfigurationMaxBackoffOverride")]
            public int RetryIntervalDownloadConfigurationMaxBackoffOverride { get; set; }

            [JsonProperty("retryIntervalDownloadConfigurationMaxCollisionsOverride")]
            public int RetryIntervalDownloadConfigurationMaxCollisionsOverride { get; set; }

            [JsonProperty("globalMaxJitterOverride")]
            public int GlobalMaxJitterOverride { get; set; }

            [JsonProperty("isEnabled")]
            public bool IsEnabled { get; set; }

            [JsonProperty("unknownCertificatesReportingLimit")]
            public int UnknownCertificatesReportingLimit { get; set; }

            [JsonProperty("disallowedCertificatesReportingLimit")]
            public int DisallowedCertificatesReportingLimit { get; set; }

            [JsonProperty("uacAgentPasswordInsertionRetryIntervalOverride")]
            public int UACAgentPasswordInsertionRetryIntervalOverride { get; set; }

            [JsonProperty("uacAgentPasswordInsertionRetryCountOverride")]
            public int UACAgentPasswordInsertionRetryCountOverride { get; set; }

            /// <summary>
            /// The four UpdatedAt values are read as long, so values beyond the int range fit; a
            /// missing field becomes 0.
            /// </summary>
            [JsonProperty("settingsUpdatedAt")]
            public long SettingsUpdatedAt { get; set; }

            [JsonProperty("rulesUpdatedAt")]
            public long RulesUpdatedAt { get; set; }

            [JsonProperty("autoBlockerRulesUpdatedAt")]
            public long AutoBlockerRulesUpdatedAt { get; set; }

            [JsonProperty("processesToMonitorUpdatedAt")]
            public long ProcessesToMonitorUpdatedAt { get; set; }

            [JsonProperty("offlinePublicKey")]
            public string OfflinePublicKey { get; set; }

            [JsonProperty("pendingActions")]
            public List<PendingActionDTO> PendingActions { get; set; }

            [JsonProperty("endpoints")]
            public EndpointsConfigurationDTO Endpoints { get; set; }

            [JsonProperty("encryptedRealtimeEventsApiKey")]
            public string EncryptedRealtimeEventsApiKey { get; set; }
        }

        /// <summary>
        /// Each pending action is three strings, copied into PendingAction without parsing.
        /// </summary>
        public class PendingActionDTO
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }
        }

        /// <summary>
        /// Its properties deserialize straight into the Endpoint entity type rather than into a
        /// DTO; MapEntity then copies ResourceUrl and Version into fresh Endpoint instances.
        /// </summary>
        public class EndpointsConfigurationDTO
        {
            [JsonProperty("getSettings")]
            public Endpoint GetSettings { get; set; }

            [JsonProperty("getRules")]
            public Endpoint GetRules { get; set; }

            [JsonProperty("postCheckIn")]
            public Endpoint PostCheckIn { get; set; }

            [JsonProperty("getAutoBlockerRules")]
            public Endpoint GetAutoBlockerRules { get; set; }
        }

        public class EndpointDTO
        {
            [JsonProperty("resourceUrl")]
            public string ResourceUrl { get; set; }

            [JsonProperty("version")]
            public int Version { get; set; }
        }
    }
}
