using System;
using System.Security.Principal;

namespace QuaroMex.Lib
{
    /// <summary>
    /// Membership of an account in the local Administrators group (well-known SID S-1-5-32-544,
    /// whose name depends on the system language).
    /// </summary>
    public static class LocalAdminGroup
    {
        /// <summary>
        /// Returns false, after logging why, when the account could not be removed; an account
        /// that was no member counts as removed.
        /// </summary>
        public static bool RemoveUser(Action<string> writeLog, string domain, string user)
        {
            try
            {
                var groupName = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                    .Translate(typeof(NTAccount)).ToString().Split('\\')[1];
                using (var group = new System.DirectoryServices.DirectoryEntry("WinNT://" + Environment.MachineName + "/" + groupName + ",group"))
                {
                    group.Invoke("Remove", new object[] { "WinNT://" + domain + "/" + user });
                }
                writeLog("Removed [" + domain + "\\" + user + "] from the local administrators group");
                return true;
            }
            catch (Exception ex)
            {
                if (LocalGroupMembership.IsNotAMember(ex))
                {
                    return true;
                }
                writeLog("Could not remove [" + domain + "\\" + user + "] from the local administrators group: " + LocalGroupMembership.Reason(ex));
                return false;
            }
        }
    }
}
