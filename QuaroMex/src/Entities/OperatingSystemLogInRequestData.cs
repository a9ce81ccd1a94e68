/*
 * Fields of an OS log-in request. They cover keys and signatures for the agent and the mobile
 * device, a plain and an encrypted payload, and the user name and domain. They also cover the
 * selected groups, the organizational unit and the log-in type.
 */
using System.Collections.Generic;

namespace QuaroMex.Entities
{
    public class OperatingSystemLogInRequestData
    {
        public string AgentPublicKey { get; set; }
        public string CertificateAuthorityFingerprint { get; set; }
        public string DomainName { get; set; }
        public string EncryptedPayload { get; set; }
        public long IssuedAt { get; set; }
        /// <summary>
        /// Nullable, so a request can carry no log-in type.
        /// </summary>
        public OperatingSystemLogInType? LogInType { get; set; }
        public string MobileDevicePublicKey { get; set; }
        public string MobileDevicePublicKeySignature { get; set; }
        public string Payload { get; set; }
        public string PayloadSignature { get; set; }
        public List<string> SelectedDomainGroups { get; set; }
        public List<string> SelectedLocalGroups { get; set; }
        public string SelectedOrganizationalUnit { get; set; }
        public string Username { get; set; }
    }
}
