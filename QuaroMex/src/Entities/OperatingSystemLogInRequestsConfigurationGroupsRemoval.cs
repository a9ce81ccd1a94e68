using System.Collections.Generic;

namespace QuaroMex.Entities {
    /// <summary>
    /// Names a primary domain group SID and usernames for group removal.
    /// </summary>
    public class OperatingSystemLogInRequestsConfigurationGroupsRemoval {
        public string PrimaryDomainGroupSid { get; set; }
        public List<string> Usernames { get; set; }
    }
}
