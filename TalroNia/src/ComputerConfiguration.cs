/*
 * Connects the computer-configuration REST API to the shared Core. The constructor builds one
 * gateway, which performs check-in and configuration download. The other delegates copy a
 * downloaded configuration or an endpoint set into Core state and its retry settings. Each
 * delegate calls Core.GetCore(null, null) when it runs, not at construction, so it always works on
 * the Core instance and endpoint values that exist at that moment. GetConfiguration returns the
 * same entity type that SetComputerConfiguration accepts.
 */
using System;

namespace TalroNia
{
    public class ComputerConfiguration
    {
        public Action CheckInWithApi;

        public Func<TalroNia.Entities.ComputerConfiguration> GetConfiguration;

        public Action<TalroNia.Entities.ComputerConfiguration> SetComputerConfiguration;

        public Action<TalroNia.Entities.EndpointsConfiguration> SetEndpoints;

        public ComputerConfiguration()
        {
            var webClient = new QuaroMex.Adapters.GatewayProtocol.WebClient();
            // The gateway is given a function for the auth token rather than a token value, so
            // each time it calls that function it gets the token currently held in Core state.
            // webClient.Get and webClient.Send are passed as method groups, so all gateway traffic
            // goes through this one WebClient.
            var gateway = new TalroNia.Adapters.ComputerConfigurationGateway.REST(() => (global::TalroNia.Core.GetCore(null, null).State.GetAuthToken()), webClient.Get, webClient.Send);
            CheckInWithApi = () => {
                // The check-in endpoint is read when the delegate runs, so a value written by
                // SetEndpoints is used by the next check-in.
                gateway.CheckInWithApi(Core.GetCore(null, null).ApiEndpoint.API_POST_COMPUTER_CHECK_IN_ENDPOINT);
            };
            GetConfiguration = () => {
                return gateway.GetConfiguration(Core.GetCore(null, null).ApiEndpoint.API_COMPUTER_CONFIGURATION_ENDPOINT);
            };
            // A null configuration throws NullReferenceException at the first property read,
            // before any state has been changed.
            SetComputerConfiguration = (TalroNia.Entities.ComputerConfiguration computerConfiguration) => {
                Core.GetCore(null, null).State.SetIsEnabled(computerConfiguration.IsEnabled);
                Core.GetCore(null, null).State.SetIsErrorReportingEnabled(computerConfiguration.IsErrorReportingEnabled);
                Core.GetCore(null, null).State.SetUnknownCertificatesReportingLimit(computerConfiguration.UnknownCertificatesReportingLimit);
                Core.GetCore(null, null).State.SetDisallowedCertificatesReportingLimit(computerConfiguration.DisallowedCertificatesReportingLimit);
                Core.GetCore(null, null).State.SetOfflinePublicKey(computerConfiguration.OfflinePublicKey);
                // The two UAC overrides are applied only when positive. A value of 0 or below
                // leaves the current State value unchanged.
                if ((computerConfiguration.UACAgentPasswordInsertionRetryIntervalOverride > 0))
                {
                    Core.GetCore(null, null).State.SetUACAgentPasswordInsertionRetryIntervalOverride(computerConfiguration.UACAgentPasswordInsertionRetryIntervalOverride);
                }

                if ((computerConfiguration.UACAgentPasswordInsertionRetryCountOverride > 0))
                {
                    Core.GetCore(null, null).State.SetUACAgentPasswordInsertionRetryCountOverride(computerConfiguration.UACAgentPasswordInsertionRetryCountOverride);
                }

                // Unlike the UAC overrides, every retry value is written without any check,
                // including 0. Multiplier, jitter and backoff are scaled by 1000, so an override
                // of 5 is stored as 5000. The collision counts are copied unscaled.
                Core.GetCore(null, null).RetryInterval.registrationMultiplier = (computerConfiguration.RetryIntervalRegistrationMultiplierOverride * 1000);
                Core.GetCore(null, null).RetryInterval.registrationMaxJitter = (computerConfiguration.RetryIntervalRegistrationMaxJitterOverride * 1000);
                Core.GetCore(null, null).RetryInterval.registrationMaxBackoff = (computerConfiguration.RetryIntervalRegistrationMaxBackoffOverride * 1000);
                Core.GetCore(null, null).RetryInterval.registrationMaxCollisions = computerConfiguration.RetryIntervalRegistrationMaxCollisionsOverride;
                Core.GetCore(null, null).RetryInterval.loginMultiplier = (computerConfiguration.RetryIntervalLoginMultiplierOverride * 1000);
                Core.GetCore(null, null).RetryInterval.loginMaxJitter = (computerConfiguration.RetryIntervalLoginMaxJitterOverride * 1000);
                Core.GetCore(null, null).RetryInterval.loginMaxBackoff = (computerConfiguration.RetryIntervalLoginMaxBackoffOverride * 1000);
                Core.GetCore(null, null).RetryInterval.loginMaxCollisions = computerConfiguration.RetryIntervalLoginMaxCollisionsOverride;
                Core.GetCore(null, null).RetryInterval.downloadConfigurationMultiplier = (computerConfiguration.RetryIntervalDownloadConfigurationMultiplierOverride * 1000);
                Core.GetCore(null, null).RetryInterval.downloadConfigurationMaxJitter = (computerConfiguration.RetryIntervalDownloadConfigurationMaxJitterOverride * 1000);
                Core.GetCore(null, null).RetryInterval.downloadConfigurationMaxBackoff = (computerConfiguration.RetryIntervalDownloadConfigurationMaxBackoffOverride * 1000);
                Core.GetCore(null, null).RetryInterval.downloadConfigurationMaxCollisions = computerConfiguration.RetryIntervalDownloadConfigurationMaxCollisionsOverride;
            };
            SetEndpoints = (TalroNia.Entities.EndpointsConfiguration endpointsConfiguration) => {
                // Only these four endpoints are replaced. API_COMPUTER_CONFIGURATION_ENDPOINT,
                // which GetConfiguration reads, is not changed here.
                Core.GetCore(null, null).ApiEndpoint.API_CHECKIN_RULES_ENDPOINT = endpointsConfiguration.GetRules;
                Core.GetCore(null, null).ApiEndpoint.API_GET_SETTNGS_CONFIGURATON_ENDPOINT = endpointsConfiguration.GetSettings;
                Core.GetCore(null, null).ApiEndpoint.API_POST_COMPUTER_CHECK_IN_ENDPOINT = endpointsConfiguration.PostCheckIn;
                Core.GetCore(null, null).ApiEndpoint.API_AUTO_BLOCKER_CHECKIN_RULES_ENDPOINT = endpointsConfiguration.GetAutoBlockerRules;
            };
        }
    }
}
