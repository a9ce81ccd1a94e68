/*
 * A technician mode session: id, state, ticket details, technician name, origin, and an optional
 * UTC time for an offline grant.
 */
using System;

namespace QuaroMex.Entities
{
    public class TechnicianModeSession
    {
        public String Id { get; set; }

        public string State { get; set; }

        public TicketingInfo TicketingInfo { get; set; }

        public string TechnicianFullName { get; set; }

        public string Origin { get; set; }

        public DateTime? OfflineGrantedAtUtc { get; set; }
    }
}
