/*
 * Works like the domain-user routines but resolves the user in the machine context, so both the
 * user and its groups are local. AddUser places the user into named local groups, buffering
 * progress lines until the end. RemoveUserFromGroups takes the user out of every local group that
 * contains it. Both report through the supplied log callbacks and return false on a missing user
 * or at the first failed save.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;

namespace BradeLio.Lib
{
    public class LocalUserLocalGroups
    {
        /// <summary>
        /// Processes groups in list order. An unresolved group name is logged and skipped, a group
        /// already holding the user's SID is left unsaved, and the first add that throws returns
        /// false with earlier additions kept.
        /// </summary>
        public static bool AddUser(
            Action<string> WriteTitleLineLog,
            Action<string> WriteLineLog,
            string userName,
            List<string> localGroups
        )
        {
            WriteTitleLineLog("AddUser");

            // No groups means nothing to do, so the call succeeds before any lookup; a null list
            // throws on Count.
            if(localGroups.Count == 0)
            {
                WriteLineLog("No local groups selected");
                return true;
            }

            // Buffered so the full report is written in one block after all groups are handled; an
            // early false return writes only the error line.
            var messages = new List<string>();

            using (var context = new PrincipalContext(ContextType.Machine))
            using (var user = UserPrincipal.FindByIdentity(context, userName))
            {
                if (user == null)
                {
                    WriteLineLog("Local user [" + userName + "] not found on local computer");
                    return false;
                }
                WriteLineLog("Local user [" + userName + "] found on local computer");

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
                                    // Save persists the membership change; until then only the
                                    // in-memory Members collection is altered.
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
                                continue;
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
        /// Removes the user from each local group that contains it, with no filter on built-in
        /// groups, so on success the user is left in none of the enumerated groups. Returns false
        /// at the first group whose save throws, and earlier removals stay saved.
        /// </summary>
        public static bool RemoveUserFromGroups(
            Action<string> WriteTitleLineLog,
            Action<string> WriteLineLog,
            string userName
        )
        {
            WriteTitleLineLog("RemoveUserFromGroups");
            WriteLineLog("username: " + userName);

            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            using (UserPrincipal user = UserPrincipal.FindByIdentity(context, userName))
            {
                if (user == null)
                {
                    WriteLineLog("User [" + userName + "] not found on machine");
                    return false;
                }

                WriteLineLog("User [" + userName + "] found on machine");

                using (PrincipalContext lcontext = new PrincipalContext(ContextType.Machine))
                using (PrincipalSearcher groupSearcher = new PrincipalSearcher(new GroupPrincipal(lcontext)))
                {
                    foreach (GroupPrincipal g in groupSearcher.FindAll())
                    {
                        // Unlike the domain variant, every group qualifies here, including groups
                        // created on the machine.
                        if (g.Members.Contains(user))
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
