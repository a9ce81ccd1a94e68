/*
 * Settings for OS log-in requests: whether they and domain log-in are enabled, a log-in user name,
 * a credential tile label override, and whether to delete the user at log-off.
 */
namespace QuaroMex.Entities
{
    public class OperatingSystemLogInRequestsConfiguration
    {
        public string CredentialTileLabelOverride { get; set; }

        public bool DeleteUserOnLogOff { get; set; }

        public bool IsDomainLogInEnabled { get; set; }

        public bool IsEnabled { get; set; }

        public string LogInUsername { get; set; }
    }
}
