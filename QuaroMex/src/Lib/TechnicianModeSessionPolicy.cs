using QuaroMex.Entities;
using System;

namespace QuaroMex.Lib
{
    /// <summary>
    /// Technician mode granted offline, through the challenge/response, has no server session: it
    /// is marked by its origin and the time it was granted.
    /// </summary>
    public static class TechnicianModeSessionPolicy
    {
        public const string OfflineOrigin = "offline";

        public static TechnicianModeSession CreateOfflineGrant(DateTime utcNow)
        {
            return new TechnicianModeSession
            {
                State = "authenticated",
                Origin = OfflineOrigin,
                OfflineGrantedAtUtc = utcNow
            };
        }

        public static bool IsOfflineGrant(TechnicianModeSession session)
        {
            return session != null && session.Origin == OfflineOrigin && session.OfflineGrantedAtUtc != null;
        }
    }
}
