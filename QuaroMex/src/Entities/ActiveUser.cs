/*
 * Plain data for a signed-in user: session id, name, domain, groups that each have a SID and a
 * name, and an associated admin name. Nothing is initialized, so Groups starts null.
 */
using System.Collections.Generic;

namespace QuaroMex.Entities
{
    public class ActiveUser
    {
        public int SessionId { get; set; }
        public string Name { get; set; }
        public string Domain { get; set; }
        public List<ActiveUserGroup> Groups { get; set; }

        public string AssociatedAdminUserName { get; set; }
    }

    public class ActiveUserGroup
    {
        public string Sid { get; set; }
        public string Name { get; set; }
    }
}
