/*
 * Windows helpers for just-in-time group handling on the local machine. HasSession matches a user
 * SID against the tokens of logged-on sessions. GroupSids turns group names into SIDs. Add and
 * Remove change one membership through a caller-supplied delegate, and RemoveFromAllLocalGroups
 * sweeps every local group. Machine-scoped PrincipalContext lookups are used throughout. A lazily
 * read registry flag tells whether the host is a domain controller, which decides which groups
 * count as local.
 */
using TalroNia.Lib;
using QuaroMex.Entities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace TalroNia.Adapters
{
    public static class JitGroupStripsWindows
    {
        /// <summary>
        /// Read once per process on first use and then cached; a ProductType of "LanmanNT" marks a
        /// domain controller, and a missing key or value reads as false.
        /// </summary>
        private static readonly Lazy<bool> isDomainController = new Lazy<bool>(delegate
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
            {
                return string.Equals(key?.GetValue("ProductType") as string, "LanmanNT", StringComparison.OrdinalIgnoreCase);
            }
        });

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns true if any named session's token belongs to userSid, false if every session was
        /// checked without a match, and null when the answer cannot be known.
        /// </summary>
        public static bool? HasSession(string userSid, Func<List<Session>> sessions, Action<string> log)
        {
            try
            {
                var inconclusive = false;
                // Sessions with no user name are skipped, so they never affect the result.
                foreach (var session in sessions().Where(s => !string.IsNullOrEmpty(s.UserName)))
                {
                    // A token that cannot be queried makes the result inconclusive instead of
                    // counting as "no match", and the loop goes on to the remaining sessions.
                    if (!WTSQueryUserToken(session.Id, out var token))
                    {
                        inconclusive = true;
                        continue;
                    }
                    try
                    {
                        using (var identity = new WindowsIdentity(token))
                        {
                            if (identity.User?.Value == userSid)
                            {
                                // An early return still runs the finally block, so the token
                                // handle is closed on every path.
                                return true;
                            }
                        }
                    }
                    finally
                    {
                        CloseHandle(token);
                    }
                }
                // For example, with two named sessions where one token query fails and the other
                // belongs to a different user, the result is null rather than false.
                return inconclusive ? null : (bool?)false;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the sessions delegate, is logged and
                // reported as inconclusive (null).
                log("JIT session check failed (" + ex.GetType().Name + ": " + ex.Message + ").");
                return null;
            }
        }

        /// <summary>
        /// Names that do not resolve to a local group are logged and skipped, so the result follows
        /// the input order and can be shorter than the input.
        /// </summary>
        public static List<string> GroupSids(IEnumerable<string> names, Action<string> log)
        {
            var sids = new List<string>();
            using (var machine = new PrincipalContext(ContextType.Machine))
            {
                foreach (var name in names)
                {
                    using (var group = GroupPrincipal.FindByIdentity(machine, name))
                    {
                        if (group?.Sid == null)
                        {
                            log("Group    [" + name + "] not found!");
                            continue;
                        }
                        sids.Add(group.Sid.Value);
                    }
                }
            }
            return sids;
        }

        /// <summary>
        /// A missing group throws instead of returning false, so the caller can tell "already a
        /// member" (false) apart from failure.
        /// </summary>
        public static bool Add(string groupSid, string userSid, Func<GroupPrincipal, SecurityIdentifier, bool> add, Action<string> log)
        {
            using (var machine = new PrincipalContext(ContextType.Machine))
            {
                using (var group = GroupPrincipal.FindByIdentity(machine, IdentityType.Sid, groupSid))
                {
                    if (group == null)
                    {
                        throw new JitLogonPreparationException("A local group was not found.");
                    }
                    // The delegate's result is taken to mean the user was newly added; it also
                    // selects between the two log messages.
                    var added = add(group, new SecurityIdentifier(userSid));
                    log(added ? "Added    [" + userSid + "] to [" + group.SamAccountName + "]" : "Existing [" + userSid + "] in [" + group.SamAccountName + "]");
                    return added;
                }
            }
        }

        /// <summary>
        /// Never throws for lookup or delegate failures: it maps the outcome to GroupGone, Removed
        /// or NotMember, and any exception to Error after logging the reason text from the
        /// delegate.
        /// </summary>
        public static JitGroupStripResult Remove(string groupSid, string userSid, Func<GroupPrincipal, SecurityIdentifier, bool> remove, Func<Exception, string> reason, Action<string> log)
        {
            try
            {
                using (var machine = new PrincipalContext(ContextType.Machine))
                {
                    using (var group = GroupPrincipal.FindByIdentity(machine, IdentityType.Sid, groupSid))
                    {
                        if (group == null)
                        {
                            return JitGroupStripResult.GroupGone;
                        }
                        return remove(group, new SecurityIdentifier(userSid)) ? JitGroupStripResult.Removed : JitGroupStripResult.NotMember;
                    }
                }
            }
            catch (Exception ex)
            {
                log("Error while removing [" + userSid + "] from [" + groupSid + "]: " + reason(ex));
                return JitGroupStripResult.Error;
            }
        }

        /// <summary>
        /// Groups without an account domain SID, such as built-in groups, always count as local; on
        /// a machine that is not a domain controller every non-null group counts, while on a domain
        /// controller groups carrying a domain SID are excluded.
        /// </summary>
        public static bool IsLocalGroup(SecurityIdentifier group, bool domainController)
        {
            return group != null && (group.AccountDomainSid == null || !domainController);
        }

        public static bool RemoveFromAllLocalGroups(string userSid, Func<GroupPrincipal, SecurityIdentifier, bool> remove, Func<Exception, string> reason, Action<string> log)
        {
            var sid = new SecurityIdentifier(userSid);
            var domainController = isDomainController.Value;
            var complete = true;
            using (var machine = new PrincipalContext(ContextType.Machine))
            {
                // A GroupPrincipal bound to the machine context acts as the query filter, so the
                // searcher lists every group on the local machine.
                using (var searcher = new PrincipalSearcher(new GroupPrincipal(machine)))
                {
                    List<GroupPrincipal> groups;
                    // The results are copied into a list before the result set is disposed, so
                    // each group can be used and disposed one at a time.
                    using (var results = searcher.FindAll())
                    {
                        groups = results.OfType<GroupPrincipal>().ToList();
                    }
                    foreach (var group in groups)
                    {
                        using (group)
                        {
                            if (!IsLocalGroup(group.Sid, domainController))
                            {
                                continue;
                            }
                            try
                            {
                                // Only actual removals are logged; groups the user did not belong
                                // to are passed over silently.
                                if (remove(group, sid))
                                {
                                    log("Removed  [" + userSid + "] from [" + group.SamAccountName + "]");
                                }
                            }
                            catch (Exception ex)
                            {
                                log("Error while removing [" + userSid + "] from [" + group.SamAccountName + "]: " + reason(ex));
                                // One failing group marks the sweep incomplete, but the loop still
                                // tries every remaining group.
                                complete = false;
                            }
                        }
                    }
                }
            }
            return complete;
        }
    }
}
