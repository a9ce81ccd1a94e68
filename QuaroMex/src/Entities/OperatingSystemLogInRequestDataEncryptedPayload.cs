/*
 * Content carried in the encrypted form of a log-in request: credentials and the selected local
 * groups.
 */
using System.Collections.Generic;

namespace QuaroMex.Entities
{
    public class OperatingSystemLogInRequestDataEncryptedPayload
    {
        public OperatingSystemLogInRequestDataEncryptedPayloadLoginCredentials LoginCredentials { get; set; }

        public List<string> SelectedLocalGroups { get; set; }
    }
}
