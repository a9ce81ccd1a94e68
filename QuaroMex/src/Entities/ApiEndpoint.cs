using Microsoft.Win32;

namespace QuaroMex.Entities
{
    /// <summary>
    /// Addresses of the REST API. Every path sits under Deployment, the base URL read from the
    /// registry value HKLM\SOFTWARE\ValnoRio\Deployment (for example "http://127.0.0.1:5000") each
    /// time an address is built, so a changed value is picked up without rebuilding this object.
    /// Members that take an id return the address of that resource. The four endpoints the computer
    /// configuration may replace (see SetEndpoints in 002) are settable; while unset or set to
    /// null they are built from Deployment.
    /// </summary>
    public class ApiEndpoint
    {
        public const int DEFAULT_VERSION = 1;

        /// <summary>
        /// Base URL without a trailing slash; null when the registry value is absent.
        /// </summary>
        public string Deployment
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio", false)) {
                    return rk?.GetValue("Deployment")?.ToString()?.TrimEnd('/');
                }
            }
        }

        string Url(string path)
        {
            return Deployment + path;
        }

        Endpoint At(string path)
        {
            return new Endpoint() { ResourceUrl = Url(path), Version = DEFAULT_VERSION };
        }

        // Computer configuration, check-in, settings and rules.
        Endpoint checkInRulesEndpoint;
        Endpoint settingsConfigurationEndpoint;
        Endpoint computerCheckInEndpoint;
        Endpoint autoBlockerCheckInRulesEndpoint;

        public Endpoint API_COMPUTER_CONFIGURATION_ENDPOINT => At("/api/computer/configuration");

        public Endpoint API_POST_COMPUTER_CHECK_IN_ENDPOINT
        {
            get { return computerCheckInEndpoint ?? At("/api/computer/checkIn"); }
            set { computerCheckInEndpoint = value; }
        }

        public Endpoint API_GET_SETTNGS_CONFIGURATON_ENDPOINT
        {
            get { return settingsConfigurationEndpoint ?? At("/api/computer/settings"); }
            set { settingsConfigurationEndpoint = value; }
        }

        public Endpoint API_CHECKIN_RULES_ENDPOINT
        {
            get { return checkInRulesEndpoint ?? At("/api/computer/rules"); }
            set { checkInRulesEndpoint = value; }
        }

        public Endpoint API_AUTO_BLOCKER_CHECKIN_RULES_ENDPOINT
        {
            get { return autoBlockerCheckInRulesEndpoint ?? At("/api/computer/autoBlockerRules"); }
            set { autoBlockerCheckInRulesEndpoint = value; }
        }

        public string API_AUTO_BLOCKER_PROCESSES_TO_MONITOR_ENDPOINT => Url("/api/computer/processesToMonitor");

        public string API_AUTO_BLOCKER_EVENTS_ENDPOINT => Url("/api/computer/autoBlockerEvents");

        public string API_GET_ROOT_CERTIFICATES_ENDPOINT => Url("/api/computer/rootCertificates");

        // Operating-system log-in requests.
        public string API_OPERATING_SYSTEM_LOGIN_REQUESTS_CREATE_ENDPOINT()
        {
            return Url("/api/operatingSystemLogInRequests");
        }

        public string API_OPERATING_SYSTEM_LOGIN_REQUESTS_GET_BY_ID_ENDPOINT(string id)
        {
            return Url("/api/operatingSystemLogInRequests/" + id);
        }

        public string API_OPERATING_SYSTEM_LOGIN_REQUESTS_REQUEST_APPROVAL_ENDPOINT(string id)
        {
            return Url("/api/operatingSystemLogInRequests/" + id + "/requestApproval");
        }

        public string API_OPERATING_SYSTEM_LOGIN_REQUESTS_WITHDRAW_ENDPOINT(string id)
        {
            return Url("/api/operatingSystemLogInRequests/" + id + "/withdraw");
        }

        public Endpoint API_OPERATING_SYSTEM_LOG_IN_REQUESTS_GET_ALL_AUTHENTICATED_PROCESSING_REQUESTS => At("/api/operatingSystemLogInRequests/authenticatedProcessing");

        public Endpoint API_OPERATING_SYSTEM_LOG_IN_REQUEST_AUTHENTICATED_PROCESSED(string id)
        {
            return At("/api/operatingSystemLogInRequests/" + id + "/processed");
        }

        public Endpoint API_OPERATING_SYSTEM_LOG_IN_REQUEST_FAILED(string id)
        {
            return At("/api/operatingSystemLogInRequests/" + id + "/failed");
        }

        // Technician-mode sessions.
        public Endpoint API_CREATE_TECHNICIAN_MODE_SESSION_ENDPOINT => At("/api/technicianModeSessions");

        public string API_GET_TECHNICIAN_MODE_SESSION_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id);
        }

        public string API_TECHNICIAN_MODE_SESSION_REQUEST_APPROVAL_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/requestApproval");
        }

        public string API_GET_TECHNICIAN_MODE_SESSION_TICKETING_CONFIG_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/ticketingConfig");
        }

        public string API_GET_TECHNICIAN_MODE_SESSION_TICKET_GROUPS_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/ticketGroups");
        }

        public string API_GET_TECHNICIAN_MODE_SESSION_TICKET_TYPES_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/ticketTypes");
        }

        public string API_GET_TECHNICIAN_MODE_SESSION_TICKET_STATUSES_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/ticketStatuses");
        }

        public string API_GET_TECHNICIAN_MODE_SESSION_AGREEMENTS_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/agreements");
        }

        public string API_GET_TECHNICIAN_MODE_SESSION_TEAMS_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/teams");
        }

        public Endpoint API_GET_TECHNICIAN_MODE_SESSION_TICKETS_ENDPOINT(string id)
        {
            return At("/api/technicianModeSessions/" + id + "/tickets");
        }

        public string API_GET_TECHNICIAN_MODE_SESSION_LAST_TIME_ENTRY_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/lastTimeEntry");
        }

        public string API_TECHNICIAN_MODE_SESSION_START_TIME_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/startTime");
        }

        public string API_TECHNICIAN_MODE_SESSION_STOP_TIME_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/stopTime");
        }

        public string API_TECHNICIAN_MODE_SESSION_CREATE_NOTE_ENDPOINT(string id)
        {
            return Url("/api/technicianModeSessions/" + id + "/notes");
        }
    }
}
