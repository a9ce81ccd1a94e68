using QuaroMex.Entities;
using QuaroMex.Lib.State;

namespace PelneTia.Lib
{
    public class Authentication
    {
        /// <summary>
        /// Indicates whether technician identity verification is needed.
        /// </summary>
        /// <param name="authType">Authentication type. </param>
        /// <param name="activeUser">Technician.</param>
        public static bool ShouldAuthenticate(TECHNICIAN_MODE_AUTH_TYPE authType, ActiveUser activeUser)
        {
            // Under ADMIN_GROUP_TECHNICIANS, verification is required when nothing is known about the
            // user's groups, or when any group is the built-in Administrators group. Otherwise
            // this returns true only for ALL_TECHNICIANS.
            if (authType == TECHNICIAN_MODE_AUTH_TYPE.ADMIN_GROUP_TECHNICIANS)
            {
                if (activeUser == null || activeUser.Groups == null || activeUser.Groups.Count == 0)
                    return true;
                else
                {
                    foreach (var group in activeUser.Groups)
                    {
                        // S-1-5-32-544 is the well-known SID of the built-in Administrators group.
                        // The check is an exact, case-sensitive string match.
                        if (group.Sid == "S-1-5-32-544")
                            return true;
                    }

                    return false;
                }
            }
            else
                return authType == TECHNICIAN_MODE_AUTH_TYPE.ALL_TECHNICIANS;
        }
    }
}
