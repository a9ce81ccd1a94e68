/*
 * Adds a domain user to chosen local groups, adds one to the built-in Users group, or removes one
 * from built-in local groups, using System.DirectoryServices.AccountManagement. Each routine
 * resolves the user in the domain context, then opens a machine context to reach local groups, and
 * reports progress through the two log callbacks it is given. All return false when the user is
 * not found or a group save throws, and true otherwise, so callers get a single success flag
 * rather than per-group results.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace BradeLio.Lib
{
    public class DomainUserLocalGroups
    {
        /// <summary>
        /// Groups are processed in list order, and the first add that throws ends the call with
        /// false; groups saved before that keep the user. A group name that does not resolve is
        /// only logged and does not change the result.
        /// </summary>
        public static bool AddUser(
            Action<string> WriteTitleLineLog,
            Action<string> WriteLineLog,
            string userName,
            List<string> localGroups
        )
        {
            WriteTitleLineLog("AddUser");

            // An empty list succeeds without contacting the domain; a null list throws here
            // because Count is read unguarded.
            if(localGroups.Count == 0)
            {
                WriteLineLog("No local groups selected");
                return true;
            }

            // Progress lines are buffered here and written only after the loop, so on the error
            // path only the error line reaches the log.
            var messages = new List<string>();

            using (var context = new PrincipalContext(ContextType.Domain))
            using (var user = UserPrincipal.FindByIdentity(context, userName))
            {
                if (user == null)
                {
                    WriteLineLog("Domain user [" + userName + "] not found on local computer");
                    return false;
                }
                WriteLineLog("Domain user [" + userName + "] found on local computer");

                WriteLineLog("localGroups: " + string.Join(" | ", localGroups));

                using (PrincipalContext lcontext = new PrincipalContext(ContextType.Machine))
                using (PrincipalSearcher groupSearcher = new PrincipalSearcher(new GroupPrincipal(lcontext)))
                {
                    foreach (var localGroupName in localGroups)
                    {
                        using (GroupPrincipal localGroup = GroupPrincipal.FindByIdentity(lcontext, localGroupName))
                        {
                            if (localGroup != null)
                            {
                                // Membership is matched by SID, skipping members whose SID is
                                // null. When the user is already present, the group is neither
                                // changed nor saved.
                                if (localGroup.Members.Any(
                                    m => m.Sid != null
                                    && m.Sid.Equals(user.Sid)
                                ))
                                {
                                    messages.Add("Existing [" + userName + "] in [" + localGroup.SamAccountName + "]");
                                    continue;
                                }

                                try
                                {
                                    messages.Add("Adding   [" + userName + "] to [" + localGroup.SamAccountName + "]");
                                    // Members.Add only changes the in-memory collection; the
                                    // membership is written to the machine by Save.
                                    localGroup.Members.Add(user);
                                    localGroup.Save();
                                    messages.Add("Added    [" + userName + "] in [" + localGroup.SamAccountName + "]");
                                }
                                catch (Exception ex)
                                {
                                    WriteLineLog("Error while adding [" + userName + "] to [" + localGroup.SamAccountName + "]: " + ex.Message);
                                    return false;
                                }
                            }
                            else
                            {
                                messages.Add("Group    [" + localGroupName + "] not found!");
                            }
                        }
                    }
                }
            }

            foreach (var message in messages)
            {
                WriteLineLog(message);
            }

            return true;
        }

        /// <summary>
        /// Succeeds without any change when the user is already a member, and otherwise adds and
        /// saves. Returns false when the domain user or the Users group cannot be found, or when
        /// the save throws.
        /// </summary>
        public static bool AddUserToLocalUsersGroup(
            Action<string> WriteTitleLineLog,
            Action<string> WriteLineLog,
            string userName
        )
        {
            WriteTitleLineLog("AddUserToLocalUsersGroup");
            WriteLineLog("username: " + userName);

            using (var context = new PrincipalContext(ContextType.Domain))
            using (var user = UserPrincipal.FindByIdentity(context, userName))
            {
                if (user == null)
                {
                    WriteLineLog("Domain user [" + userName + "] not found on domain");
                    return false;
                }

                using (PrincipalContext lcontext = new PrincipalContext(ContextType.Machine))
                {
                    // The built-in Users group is located by its well-known SID, S-1-5-32-545,
                    // rather than by name, so the lookup does not depend on what the group is
                    // called on this machine.
                    string usersGroupSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Value;

                    using (GroupPrincipal usersGroup = GroupPrincipal.FindByIdentity(lcontext, IdentityType.Sid, usersGroupSid))
                    {
                        if (usersGroup == null)
                        {
                            WriteLineLog("Local Users group not found");
                            return false;
                        }

                        if (usersGroup.Members.Any(
                            m => m.Sid != null
                            && m.Sid.Equals(user.Sid)
                        ))
                        {
                            WriteLineLog("Existing [" + userName + "] in [" + usersGroup.SamAccountName + "]");
                            return true;
                        }

                        try
                        {
                            WriteLineLog("Adding [" + userName + "] to [" + usersGroup.SamAccountName + "]");
                            usersGroup.Members.Add(user);
                            usersGroup.Save();
                            WriteLineLog("Added [" + userName + "] to [" + usersGroup.SamAccountName + "]");
                            return true;
                        }
                        catch (Exception ex)
                        {
                            WriteLineLog("Error while adding [" + userName + "] to [" + usersGroup.SamAccountName + "]: " + ex.Message);
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Visits every group in the machine context and removes the user from each one that
        /// qualifies, saving each group as it goes. The first failed save returns false, and
        /// earlier removals stay in place.
        /// </summary>
        public static bool RemoveUserFromGroups(
            Action<string> WriteTitleLineLog,
            Action<string> WriteLineLog,
            string userName
        )
        {
            WriteTitleLineLog("RemoveUserFromGroups");
            WriteLineLog("username: " + userName);

            using (PrincipalContext context = new PrincipalContext(ContextType.Domain))
            using (UserPrincipal user = UserPrincipal.FindByIdentity(context, userName))
            {
                if (user == null)
                {
                    WriteLineLog("User [" + userName + "] not found on domain");
                    return false;
                }

                WriteLineLog("User [" + userName + "] found on domain");

                using (PrincipalContext lcontext = new PrincipalContext(ContextType.Machine))
                using (PrincipalSearcher groupSearcher = new PrincipalSearcher(new GroupPrincipal(lcontext)))
                {
                    foreach (GroupPrincipal g in groupSearcher.FindAll())
                    {
                        // AccountDomainSid is null for built-in SIDs such as S-1-5-32-544 and
                        // non-null for groups created on the machine (S-1-5-21-...), so only
                        // built-in groups are touched. A group with no SID also passes this test,
                        // because the null-conditional yields null.
                        if (g.Sid?.AccountDomainSid == null && g.Members.Contains(user))
                        {
                            try
                            {
                                WriteLineLog("Removing " + userName + " from [" + g.SamAccountName + "]");
                                g.Members.Remove(user);
                                g.Save();
                                WriteLineLog(userName + " removed from [" + g.SamAccountName + "]");
                            }
                            catch (Exception ex)
                            {
                                WriteLineLog("Error while removing [" + userName + "] from [" + g.SamAccountName + "]: " + ex.Message);
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }
    }
}
