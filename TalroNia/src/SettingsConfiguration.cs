/*
 * Applies the settings fetched from the server to local state and to this machine. The constructor
 * builds a REST gateway and assigns each public delegate as a closure over the two paths and over
 * Core.GetCore(), which is looked up again on every call. SetConfiguration is the entry point for
 * a fetched configuration: it writes the plain values to State, then calls the other delegates for
 * event logging, the logo and log-in request handling. It reads those delegates from their fields
 * when it runs, so they may be assigned after it, provided nothing calls SetConfiguration before
 * the constructor finishes.
 */
using System;
using QuaroMex.Lib;
using QuaroMex.Adapters.Storage;
using QuaroMex.Entities;
using TalroNia.Lib;

namespace TalroNia
{
    public class SettingsConfiguration
    {
        public Func<string, bool> DownloadSquareLogo;
        public Func<TalroNia.Entities.SettingsConfiguration> GetConfiguration;
        public Action<OperatingSystemLogInRequestsConfiguration> HandleOperatingSystemLogInRequestsConfiguration;
        public Func<bool> HasSquareLogo;
        public Action<bool> SetAreLocalTempRequestsDenied;
        public Action<TalroNia.Entities.SettingsConfiguration> SetConfiguration;
        public Action<string> SetSquareLogoUrl;
        public Action<bool> SetWindowsEventLoggingEnabled;
        
        public SettingsConfiguration
        (
            string _commonDataPath,
            string _squareLogoPath
        )
        {

            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            var webClient = new QuaroMex.Adapters.GatewayProtocol.WebClient();

            // The token is passed as a function, so it is read from State when the gateway calls
            // it rather than once here, and a token stored later is still used.
            var gateway = new Adapters.SettingsConfigurationGateway.REST(
             () => Core.GetCore().State.GetAuthToken()
            , webClient.Get
            , webClient.Send
            );

         
                DownloadSquareLogo = squareLogoUrl =>
                {
                    // A new System.Net.WebClient is made per call; the download to _squareLogoPath
                    // happens only if the library invokes the delegate, and the returned boolean
                    // is the library's.
                    System.Net.WebClient client = new System.Net.WebClient();
                    return Lib.SettingsConfiguration.DownloadSquareLogo(
                        Core.GetCore().ComputerConfigurationLog.WriteLine
                        , () => { client.DownloadFile(squareLogoUrl, _squareLogoPath); }
                        , squareLogoUrl
                    );
                };

                GetConfiguration = () => gateway.GetConfiguration(Core.GetCore().ApiEndpoint.API_GET_SETTNGS_CONFIGURATON_ENDPOINT);

                HasSquareLogo = () =>
                {
                    // An empty or null stored URL gives true even with no file, while a set URL
                    // with nothing at _squareLogoPath gives false.
                    return (string.IsNullOrEmpty(Core.GetCore().State.GetSquareLogoUrl()) || System.IO.File.Exists(_squareLogoPath));
                };

                HandleOperatingSystemLogInRequestsConfiguration = operatingSystemLogInRequestsConfiguration =>
                {
                    // The library gets the configuration OperatingSystemLogInRequests holds now,
                    // read at call time, beside the incoming one, along with the user-rename
                    // function and the State setter that stores the result.
                    Lib.SettingsConfiguration.HandleOperatingSystemLogInRequestsConfiguration(
                        Core.GetCore().OperatingSystemLogInRequests.GetConfiguration()
                        , Core.GetCore().AdminUsers.RenameLocalUser
                        , operatingSystemLogInRequestsConfiguration
                        , Core.GetCore().State.SetOperatingSystemLogInRequestsConfiguration
                    );
                };

                SetAreLocalTempRequestsDenied = areDenied =>
                {
                    Core.GetCore().EventLogging.AreLocalTempRequestsDeniedSettingChanged(areDenied);
                    Core.GetCore().State.SetAreLocalTempRequestsDenied(areDenied);
                };

                SetConfiguration = settingsConfiguration =>
                {
                    // The stored interval is 1000 times the received one: 300 is stored as 300000.
                    Core.GetCore().State.SetTechnicianModeTimeoutInterval(settingsConfiguration.TechnicianModeTimeoutInterval * 1000);
                    Core.GetCore().State.SetTechnicianModeAuthType(settingsConfiguration.TechnicianModeAuthType);
                    Core.GetCore().State.SetExcludedAdminUsers(settingsConfiguration.ExcludedAdminUsers);
                    Core.GetCore().State.SetAlertTitleMspName(settingsConfiguration.AlertTitleMspName);
                    Core.GetCore().State.SetRemoveAdminPrivileges(settingsConfiguration.RemoveAdminPrivileges);
                    Core.GetCore().State.SetCredentialInputMessageTitleOverride(settingsConfiguration.CredentialInputMessageTitleOverride);
                    Core.GetCore().State.SetCredentialInputMessageOverride(settingsConfiguration.CredentialInputMessageOverride);
                    Core.GetCore().State.SetIsUACLoadingOverlayEnabled(settingsConfiguration.IsUACLoadingOverlayEnabled);
                    Core.GetCore().State.SetIsSystemElevationFallbackEnabled(settingsConfiguration.IsSystemElevationFallbackEnabled);
                    Core.GetCore().State.SetIsUserElevationPasswordStorageEnabled(settingsConfiguration.IsUserElevationPasswordStorage);
                    Core.GetCore().State.SetIsTechnicianModeHotkeyEnabled(settingsConfiguration.IsTechnicianModeHotkeyEnabled);
                    Core.GetCore().State.SetCertificateAuthorityMode(settingsConfiguration.CertificateAuthorityMode);
                    // Zero or a negative override is not written, so the value already in State
                    // stays; a retry count of 0 from the server leaves the previous count override
                    // in place.
                    if (settingsConfiguration.UACAgentPasswordInsertionRetryIntervalOverride > 0)
                        Core.GetCore().State.SetUACAgentPasswordInsertionRetryIntervalOverride(settingsConfiguration.UACAgentPasswordInsertionRetryIntervalOverride);

                    if (settingsConfiguration.UACAgentPasswordInsertionRetryCountOverride > 0)
                        Core.GetCore().State.SetUACAgentPasswordInsertionRetryCountOverride(settingsConfiguration.UACAgentPasswordInsertionRetryCountOverride);

                    // These go through the delegates rather than straight to State, so the event
                    // log entry, the logo download and the log-in request handling all run as part
                    // of applying a configuration.
                    SetAreLocalTempRequestsDenied(settingsConfiguration.AreLocalTempRequestsDenied);

                    SetWindowsEventLoggingEnabled(settingsConfiguration.WindowsEventLoggingEnabled);
                    SetSquareLogoUrl(settingsConfiguration.SquareLogoUrl);
                    HandleOperatingSystemLogInRequestsConfiguration(settingsConfiguration.OperatingSystemLogInRequestsConfiguration);
                };

                    // File-system operations, both paths and the stored-URL getter and setter are
                    // handed to the library as delegates; DownloadSquareLogo is read from its
                    // field each time this runs.
                    SetSquareLogoUrl = newSquareLogoUrl =>
                    {
                        Lib.SettingsConfiguration.SetSquareLogoUrl(
                            Core.GetCore().State.GetSquareLogoUrl
                            , Core.GetCore().State.SetSquareLogoUrl
                            , _commonDataPath
                            , _squareLogoPath
                            , DownloadSquareLogo
                            , System.IO.File.Exists
                            , System.IO.File.Delete
                            , System.IO.Directory.CreateDirectory
                            , newSquareLogoUrl
                        );
                    };

                    SetWindowsEventLoggingEnabled = isEnabled =>
                    {
                        Lib.SettingsConfiguration.SetWindowsEventLoggingEnabled(isEnabled, Core.GetCore().State.SetWindowsEventLoggingEnabled);
                    };
        }
    }
}
