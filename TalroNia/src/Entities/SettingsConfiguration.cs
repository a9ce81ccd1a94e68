/*
 * Carries settings as plain settable properties with no logic, including a nested
 * OperatingSystemLogInRequestsConfiguration.
 */
using QuaroMex.Entities;
using System.Collections.Generic;

namespace TalroNia.Entities
{
    public class SettingsConfiguration
    {
        public int TechnicianModeTimeoutInterval { get; set; }

        public string TechnicianModeAuthType { get; set; }

        public List<string> ExcludedAdminUsers { get; set; }

        public string AlertTitleMspName { get; set; }

        public bool RemoveAdminPrivileges { get; set; }

        public string CredentialInputMessageTitleOverride { get; set; }

        public string CredentialInputMessageOverride { get; set; }

        /// <summary>
        /// These two overrides have the same names and types as properties in
        /// ComputerConfiguration, but the two classes keep them as separate values.
        /// </summary>
        public int UACAgentPasswordInsertionRetryIntervalOverride { get; set; }

        public int UACAgentPasswordInsertionRetryCountOverride { get; set; }

        public bool IsUACLoadingOverlayEnabled { get; set; }

        public bool IsSystemElevationFallbackEnabled { get; set; }

        public bool IsUserElevationPasswordStorage { get; set; }

        public bool IsTechnicianModeHotkeyEnabled { get; set; }

        public bool AreLocalTempRequestsDenied { get; set; }

        public bool WindowsEventLoggingEnabled { get; set; }

        public string SquareLogoUrl { get; set; }

        public string CertificateAuthorityMode { get; set; }

        /// <summary>
        /// JitLogonPreparation reads a configuration of this type for IsEnabled,
        /// IsDomainLogInEnabled, LogInUsername and DeleteUserOnLogOff.
        /// </summary>
        public OperatingSystemLogInRequestsConfiguration OperatingSystemLogInRequestsConfiguration { get; set; }
    }
}
