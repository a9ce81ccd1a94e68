/*
 * Fetches the settings configuration for an endpoint and turns it into the TalroNia settings
 * entity. GetConfiguration calls the injected GET delegate with a token from GetAuthorizationToken
 * plus the endpoint's ResourceUrl and Version. It deserializes the returned JSON into
 * AESettingsConfigurationResponseDTO and passes the nested settings object to MapEntity, which
 * copies each field across. The nested DTO classes fix the JSON field names that the response must
 * use.
 */
using TalroNia.Entities;
using QuaroMex.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TalroNia.Adapters.SettingsConfigurationGateway
{
    public class REST : IPort
    {
        Func<string> GetAuthorizationToken;
        /// <summary>
        /// Called as (token, resource URL, version) and expected to return the response body as
        /// JSON.
        /// </summary>
        Func<string, string, int, string> GET;
        Func<string, string, string> POST;

        public REST(Func<string> _getAuthorizationToken, Func<string, string, int, string> _get, Func<string, string, string> _post)
        {
            GetAuthorizationToken = _getAuthorizationToken;
            GET = _get;
            POST = _post;
        }

        /// <summary>
        /// A new token is requested on every call. A body with no settings object leaves
        /// response.Settings null, and a body of null leaves response null; either makes this call
        /// throw NullReferenceException.
        /// </summary>
        public TalroNia.Entities.SettingsConfiguration GetConfiguration(Endpoint endpoint)
        {
            string settingsConfigurationJson = GET(GetAuthorizationToken(), endpoint.ResourceUrl, endpoint.Version);

            AESettingsConfigurationResponseDTO response = JsonConvert.DeserializeObject<AESettingsConfigurationResponseDTO>(settingsConfigurationJson);
          
            return MapEntity(response.Settings);
        }

        /// <summary>
        /// Copies the DTO field by field; ExcludedAdminUsers shares the DTO's list rather than
        /// copying it, and a null nested log-in configuration stays null in the entity.
        /// </summary>
        private TalroNia.Entities.SettingsConfiguration MapEntity(SettingsConfigurationDTO dto)
        {
            OperatingSystemLogInRequestsConfiguration operatingSystemLogInConfig = null;
            if (dto.OperatingSystemLogInRequestsConfiguration != null)
            {
                operatingSystemLogInConfig = new OperatingSystemLogInRequestsConfiguration()
                {
                    DeleteUserOnLogOff = dto.OperatingSystemLogInRequestsConfiguration.DeleteUserOnLogOff,
                    IsEnabled = dto.OperatingSystemLogInRequestsConfiguration.IsEnabled,
                    LogInUsername = dto.OperatingSystemLogInRequestsConfiguration.LogInUsername,
                    CredentialTileLabelOverride = dto.OperatingSystemLogInRequestsConfiguration.CredentialTileLabelOverride,
                    IsDomainLogInEnabled = dto.OperatingSystemLogInRequestsConfiguration.IsDomainLogInEnabled
                };
            }

            // Int and bool fields absent from the JSON arrive as 0 and false, because the DTO
            // types are not nullable, and are copied as such.
            TalroNia.Entities.SettingsConfiguration settingsConfiguration = new TalroNia.Entities.SettingsConfiguration
            {
                TechnicianModeTimeoutInterval = dto.TechnicianModeTimeoutInterval,
                TechnicianModeAuthType = dto.TechnicianModeAuthType,
                ExcludedAdminUsers = dto.ExcludedAdminUsers,
                AlertTitleMspName = dto.AlertTitleMspName,
                RemoveAdminPrivileges = dto.RemoveAdminPrivileges,
                CredentialInputMessageTitleOverride = dto.CredentialInputMessageTitleOverride,
                CredentialInputMessageOverride = dto.CredentialInputMessageOverride,
                UACAgentPasswordInsertionRetryIntervalOverride = dto.UACAgentPasswordInsertionRetryIntervalOverride,
                UACAgentPasswordInsertionRetryCountOverride = dto.UACAgentPasswordInsertionRetryCountOverride,
                IsUACLoadingOverlayEnabled = dto.IsUACLoadingOverlayEnabled,
                IsSystemElevationFallbackEnabled = dto.IsSystemElevationFallbackEnabled,
                IsUserElevationPasswordStorage = dto.IsUserElevationPasswordStorage,
                IsTechnicianModeHotkeyEnabled = dto.IsTechnicianModeHotkeyEnabled,
                AreLocalTempRequestsDenied = dto.AreLocalTempRequestsDenied,
                WindowsEventLoggingEnabled = dto.WindowsEventLoggingEnabled,
                SquareLogoUrl = dto.SquareLogoUrl,
                CertificateAuthorityMode = dto.CertificateAuthorityMode,
                OperatingSystemLogInRequestsConfiguration = dto.OperatingSystemLogInRequestsConfiguration != null ? operatingSystemLogInConfig : null
            };

            return settingsConfiguration;
        }

        /// <summary>
        /// The settings sit under a top-level settings property in the response body.
        /// </summary>
        public class AESettingsConfigurationResponseDTO
        {
            [JsonProperty("settings")]
            public SettingsConfigurationDTO Settings { get; set; }
        }

        /// <summary>
        /// Each property is bound to the camelCase JSON name in its JsonProperty attribute, so
        /// renaming a property keeps the wire format, while changing an attribute breaks the match
        /// with the response.
        /// </summary>
        public class SettingsConfigurationDTO
        {
            /// <summary>
            /// Must be a JSON integer; a missing value deserializes as 0.
            /// </summary>
            [JsonProperty("technicianModeTimeoutInterval")]
            public int TechnicianModeTimeoutInterval { get; set; }

            [JsonProperty("technicianModeAuthType")]
            public string TechnicianModeAuthType { get; set; }

            [JsonProperty("excludedAdminUsers")]
            public List<string> ExcludedAdminUsers { get; set; }

            [JsonProperty("alertTitleMspName")]
            public string AlertTitleMspName { get; set; }

            [JsonProperty("removeAdminPrivileges")]
            public bool RemoveAdminPrivileges { get; set; }

            [JsonProperty("credentialInputMessageTitleOverride")]
            public string CredentialInputMessageTitleOverride { get; set; }

            [JsonProperty("credentialInputMessageOverride")]
            public string CredentialInputMessageOverride { get; set; }

            [JsonProperty("uacAgentPasswordInsertionRetryIntervalOverride")]
            public int UACAgentPasswordInsertionRetryIntervalOverride { get; set; }

            [JsonProperty("uacAgentPasswordInsertionRetryCountOverride")]
            public int UACAgentPasswordInsertionRetryCountOverride { get; set; }

            [JsonProperty("isUACLoadingOverlayEnabled")]
            public bool IsUACLoadingOverlayEnabled { get; set; }

            [JsonProperty("isSystemElevationFallbackEnabled")]
            public bool IsSystemElevationFallbackEnabled { get; set; }

            /// <summary>
            /// The JSON name ends in Enabled while the property name does not; MapEntity copies the
            /// value into IsUserElevationPasswordStorage.
            /// </summary>
            [JsonProperty("isUserElevationPasswordStorageEnabled")]
            public bool IsUserElevationPasswordStorage { get; set; }

            [JsonProperty("isTechnicianModeHotkeyEnabled")]
            public bool IsTechnicianModeHotkeyEnabled { get; set; }

            [JsonProperty("areLocalTempRequestsDenied")]
            public bool AreLocalTempRequestsDenied { get; set; }

            [JsonProperty("windowsEventLoggingEnabled")]
            public bool WindowsEventLoggingEnabled { get; set; }

            [JsonProperty("squareLogoUrl")]
            public string SquareLogoUrl { get; set; }

            [JsonProperty("certificateAuthorityMode")]
            public string CertificateAuthorityMode { get; set; }

            [JsonProperty("operatingSystemLogInRequestsConfiguration")]
            public OperatingSystemLogInRequestsConfigurationDTO OperatingSystemLogInRequestsConfiguration { get; set; }
        }

        /// <summary>
        /// Optional block; when the response omits it, the entity's
        /// OperatingSystemLogInRequestsConfiguration is null.
        /// </summary>
        public class OperatingSystemLogInRequestsConfigurationDTO
        {
            [JsonProperty("credentialTileLabelOverride")]
            public string CredentialTileLabelOverride { get; set; }

            [JsonProperty("deleteUserOnLogOff")]
            public bool DeleteUserOnLogOff { get; set; }

            [JsonProperty("isEnabled")]
            public bool IsEnabled { get; set; }

            [JsonProperty("logInUsername")]
            public string LogInUsername { get; set; }

            [JsonProperty("isDomainLogInEnabled")]
            public bool IsDomainLogInEnabled { get; set; }
        }
    }
}
