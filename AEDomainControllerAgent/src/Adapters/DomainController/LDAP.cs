/*
 * Manages Active Directory users, their group memberships and a removal-queue group, and binds
 * every LDAP path and principal context to the local domain controller's FQDN. Public methods log
 * through the two injected callbacks and report success as a bool, not by throwing, except
 * ListRemovalQueue, which has no catch. RemoveUserFromGroups first pins the primary group to
 * Domain Users through SetPrimaryGroup, then removes every other membership except the queue
 * groups. A user's membership in the queue group marks a pending strip. EnsureRemovalQueueGroup
 * creates and locks down that group, AddToRemovalQueue and RemoveFromRemovalQueue edit its
 * members, and ListRemovalQueue reads members with their queue times from the group's replication
 * value metadata.
 */
using QuaroMex.Lib;
using AEDomainControllerAgent.Entities;
using AEDomainControllerAgent.Lib;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AEDomainControllerAgent.Adapters.DomainController
{
    /// <summary>
    /// Holds no directory connection between calls: each method opens and disposes its own
    /// DirectoryEntry, searcher or PrincipalContext. The only cross-call state is
    /// removalQueueGroupSeen.
    /// </summary>
    public class LDAP : IPort
    {
        /// <summary>
        /// Per-line log sink; every method writes progress and errors here rather than throwing to
        /// the caller.
        /// </summary>
        private Action<string> WriteLineLog;
        /// <summary>
        /// Section-heading log sink, called once at the start of most public methods to mark which
        /// operation the following lines belong to.
        /// </summary>
        private Action<string> WriteTitleLineLog;
        /// <summary>
        /// Null when the FQDN lookup failed in the constructor; read only through LocalServer,
        /// which throws in that case.
        /// </summary>
        private readonly string localServer;
        /// <summary>
        /// Set by ListRemovalQueue once a queue group has been found, so that a later empty search
        /// is reported as a lost group exactly once instead of on every poll.
        /// </summary>
        private bool removalQueueGroupSeen;

        /// <summary>
        /// Relative ID compared against the last SID segment in SetPrimaryGroup and written to
        /// primaryGroupID in CreateUser.
        /// </summary>
        private const int DOMAIN_USERS_GROUP_RID = 513;
        /// <summary>
        /// Matched by FindRemovalQueueGroups both as an exact cn and as the prefix of a
        /// conflict-renamed cn.
        /// </summary>
        private const string REMOVAL_QUEUE_GROUP_CN = "ALTEVEL JIT Removal Queue";
        /// <summary>
        /// Used as the sAMAccountName when the group is created and as one of the three search
        /// clauses when it is looked up.
        /// </summary>
        private const string REMOVAL_QUEUE_GROUP_SAM = "ValnoRioJITRemovalQueue";
        /// <summary>
        /// Written as the groupType of a newly created queue group.
        /// </summary>
        private const int GROUP_TYPE_GLOBAL_SECURITY = -2147483646;

        /// <summary>
        /// Resolves the FQDN once; the object can still be constructed when that fails, and every
        /// later directory call then fails through LocalServer.
        /// </summary>
        public LDAP(Action<string> writeTitleLineLog, Action<string> writeLineLog)
        {
            WriteTitleLineLog = writeTitleLineLog;
            WriteLineLog = writeLineLog;
            localServer = LocalComputer.GetFqdn();
            // Never fall back to a serverless bind; directory operations fail instead.
            if (localServer == null)
            {
                // Logs at construction so that the reason is visible before the first operation
                // throws.
                WriteLineLog("Error: could not determine the local FQDN. Directory operations will fail rather than bind to another domain controller.");
            }
        }

        // Pinning the FQDN stops an unpinned bind from resolving to a different domain controller.
        private string LocalServer => localServer ?? throw new InvalidOperationException("Could not determine the local FQDN; refusing a serverless directory bind");

        private string LdapPath(string distinguishedName) => "LDAP://" + LocalServer + "/" + distinguishedName;

        // Pins a principal-directory search to this domain controller.
        private PrincipalContext CreatePrincipalContext() => new PrincipalContext(ContextType.Domain, LocalServer);

        /// <summary>
        /// The organizationalUnit parameter is not read. A missing user returns false, but a
        /// missing group returns true, so AddUserToGroups moves on past an unknown group name
        /// rather than stopping.
        /// </summary>
        public bool AddUserToGroup(string distinguishedNameOfUser, string organizationalUnit, string groupName)
        {
            WriteLineLog($"Adding user [{distinguishedNameOfUser}] to group [{groupName}]");
            try
            {
                // FindByIdentity is given the raw string without an IdentityType, so the value may
                // match any identity form the library accepts, not only a distinguished name.
                using (PrincipalContext pc = CreatePrincipalContext())
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pc, distinguishedNameOfUser))
                using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(pc, groupName))
                {
                    if (userPrincipal == null)
                    {
                        WriteLineLog($"User [{distinguishedNameOfUser}] not found");
                        return false;
                    }
                    if (groupPrincipal == null)
                    {
                        WriteLineLog($"Group [{groupName}] not found");
                        // Returns success here, so callers such as SetPrimaryGroup see a missing
                        // group as "nothing to do" rather than as an error.
                        return true;
                    }
                    WriteLineLog($"User and group [{groupName}] found");
                    try
                    {
                        // Add and Save together write the member change; PrincipalExistsException
                        // from either is treated as success, so calling this twice for the same
                        // pair is harmless.
                        groupPrincipal.Members.Add(userPrincipal);
                        groupPrincipal.Save();
                        WriteLineLog($"User [{distinguishedNameOfUser}] added to [{groupName}]");
                    }
                    catch (PrincipalExistsException)
                    {
                        WriteLineLog($"User [{distinguishedNameOfUser}] is already a member of [{groupName}]");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Catches lookup and save failures alike, including the InvalidOperationException
                // from LocalServer when no FQDN is known.
                WriteLineLog($"Error adding [{distinguishedNameOfUser}] to [{groupName}]: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Stops at the first group that fails and returns false; groups added before that failure
        /// stay added. For example, with ["A","B","C"] and a failure on B, the user ends up in A
        /// only.
        /// </summary>
        public bool AddUserToGroups(string userName, string organizationalUnit, List<string> domainGroups)
        {
            WriteTitleLineLog("AddUserToGroups");
            // A null list and an empty list are both treated as success.
            if (domainGroups == null || domainGroups.Count == 0)
            {
                // an empty group list is a no-op
                WriteLineLog("No domain groups selected; skipping group assignment");
                return true;
            }
            WriteLineLog($"Selected groups: [{string.Join(" | ", domainGroups)}]");
            foreach (string group in domainGroups)
            {
                // A group name that does not exist counts as success here, because AddUserToGroup
                // returns true for it.
                if (!AddUserToGroup(userName, organizationalUnit, group)) return false;
            }
            return true;
        }

        /// <summary>
        /// Moves the user directly under either CN=Users or a single OU just below the domain root;
        /// nested OU paths cannot be expressed, because organizationalUnit becomes one escaped RDN
        /// value.
        /// </summary>
        public bool AssignUserToOrganizationalUnit(string userName, string organizationalUnit)
        {
            WriteTitleLineLog("AssignUserToOrganizationalUnit");
            WriteLineLog($"userName: [{userName}]");
            WriteLineLog($"organizationalUnit: [{organizationalUnit}]");
            string targetOuPath;

            try
            {
                if (string.IsNullOrWhiteSpace(organizationalUnit))
                    targetOuPath = LdapPath($"CN=Users,{GetDefaultNamingContext()}");
                else
                    targetOuPath = LdapPath($"OU={LdapEscaping.EscapeAdsPathRdnValue(organizationalUnit)},{GetDefaultNamingContext()}");
                WriteLineLog($"Moving user to [{targetOuPath}]");
                // The target DirectoryEntry is created without a bind, so a nonexistent OU
                // surfaces as an exception from MoveTo and lands in the catch below.
                using (PrincipalContext pc = CreatePrincipalContext())
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pc, userName))
                using (DirectoryEntry targetOu = new DirectoryEntry(targetOuPath))
                {
                    if (userPrincipal == null)
                    {
                        WriteLineLog($"User [{userName}] not found");
                        return false;
                    }
                    if (targetOu == null)
                    {
                        WriteLineLog($"Organizational Unit [{organizationalUnit}] not found");
                        return false;
                    }
                    WriteLineLog($"User [{userName}] found");
                    // The underlying entry is owned by the UserPrincipal, so it is not wrapped in
                    // its own using block.
                    DirectoryEntry userDe = (DirectoryEntry)userPrincipal.GetUnderlyingObject();
                    WriteLineLog($"userDe.Parent.Path: [{userDe.Parent.Path == null}] [{userDe.Parent.Path}]");
                    WriteLineLog($"targetOu.Path: [{targetOu.Path == null}] [{targetOu.Path}]");
                    // paths are compared case-insensitively
                    if (string.Equals(userDe.Parent.Path, targetOu.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        WriteLineLog("Organizational Unit has not changed");
                        return true;
                    }
                    // MoveTo performs the move; the following CommitChanges calls flush any
                    // pending property changes on both entries.
                    userDe.MoveTo(targetOu);
                    userDe.CommitChanges();
                    targetOu.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                // The inner exception is logged as well, because the COM errors from
                // DirectoryServices often carry the useful detail there.
                WriteLineLog($"Error: {ex.Message}");
                WriteLineLog($"InnerException: {ex.InnerException?.Message}");
                return false;
            }
            WriteLineLog($"User [{userName}] moved to [{targetOuPath}]");
            return true;
        }

        /// <summary>
        /// Finds the user only by constructed DN, so the account's CN must equal userName and the
        /// account must sit directly in CN=Users, or in the named top-level OU; any other location
        /// fails with an exception and returns false.
        /// </summary>
        public bool ChangeUserPassword(string userName, string password, string organizationalUnit)
        {
            WriteTitleLineLog("ChangeUserPassword");
            try
            {
                string targetOuPath;
                // Same container choice as AssignUserToOrganizationalUnit; both RDN values are
                // escaped, so a comma in the username stays part of the CN.
                if (string.IsNullOrWhiteSpace(organizationalUnit))
                    targetOuPath = LdapPath($"CN={LdapEscaping.EscapeAdsPathRdnValue(userName)},CN=Users,{GetDefaultNamingContext()}");
                else
                    targetOuPath = LdapPath($"CN={LdapEscaping.EscapeAdsPathRdnValue(userName)},OU={LdapEscaping.EscapeAdsPathRdnValue(organizationalUnit)},{GetDefaultNamingContext()}");
                WriteLineLog($"targetOuPath: [{targetOuPath}]");
                WriteLineLog($"Changing User Password of: [{userName}]");
                using (DirectoryEntry user = new DirectoryEntry(targetOuPath))
                {
                    // Calls the ADSI SetPassword method, which sets the password without knowing
                    // the old one; the password is never logged.
                    user.Invoke("SetPassword", new object[] { password });
                    user.CommitChanges();
                    WriteLineLog("User password changed");
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteLineLog($"Error: {ex.Message}");
                WriteLineLog($"InnerException: {ex.InnerException?.Message}");
                return false;
            }
        }

        /// <summary>
        /// Creates the account directly under the domain root, not under CN=Users. The steps run in
        /// order: commit the bare object with its sAMAccountName, set the password, set
        /// userAccountControl, then set the primary group.
        /// </summary>
        public bool CreateUser(string userName, string password)
        {
            WriteTitleLineLog("CreateUser");
            try
            {
                WriteLineLog($"Creating User: [{userName}]");
                using (DirectoryEntry domainDirEntry = new DirectoryEntry(LdapPath(GetDefaultNamingContext())))
                {
                    // escape the CN RDN value so commas or plus signs in the username stay part of the name
                    DirectoryEntry entry = domainDirEntry.Children.Add("CN=" + LdapEscaping.EscapeAdsPathRdnValue(userName), "user");
                    // A null userName is stored as an empty sAMAccountName rather than passed to
                    // the property as null.
                    entry.Properties["samAccountName"].Value = userName ?? "";
                    // The object has to exist on the server before SetPassword can be invoked on
                    // it, hence this first commit.
                    entry.CommitChanges();
                    try
                    {
                        // The password is set before userAccountControl changes, and any failure
                        // in either step removes the object entirely.
                        entry.Invoke("SetPassword", new object[] { password });
                        entry.CommitChanges();
                        entry.Properties["userAccountControl"].Value = 512;
                        entry.CommitChanges();
                    }
                    catch
                    {
                        // Remove the half-created object so a later attempt creates it from scratch.
                        domainDirEntry.Children.Remove(entry);
                        // Rethrows after cleanup so the outer catch logs the original error and
                        // returns false.
                        throw;
                    }
                    // Pin the primary group to Domain Users; a failure here is only a warning.
                    try
                    {
                        // Runs after the account is otherwise complete; a failure leaves the
                        // account in place with whatever primary group the directory assigned.
                        entry.Properties["primaryGroupID"].Value = DOMAIN_USERS_GROUP_RID;
                        entry.CommitChanges();
                    }
                    catch (Exception pgex)
                    {
                        WriteLineLog($"Warning: could not pin primary group to Domain Users ({DOMAIN_USERS_GROUP_RID}): {pgex.Message}");
                    }
                    WriteLineLog("User created");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Matches the exception by type name and message text so that recreating an
                // existing account returns true; any other error, including a different message
                // wording, returns false.
                if (ex.GetType().FullName.Contains("System.DirectoryServices.DirectoryServicesCOMException")
                    && ex.Message.Contains("The object already exists."))
                {
                    WriteLineLog("User already exists");
                    return true;
                }
                WriteLineLog($"Error: {ex.GetType().FullName} - {ex.Message}");
                WriteLineLog($"InnerException: {ex.InnerException?.Message}");
                return false;
            }
        }

        /// <summary>
        /// Deletes only an object named CN=&lt;userName&gt; directly inside CN=Users; an account
        /// elsewhere, or one whose CN differs from userName, makes Delete throw and the method
        /// return false.
        /// </summary>
        public bool DeleteUser(string userName)
        {
            WriteTitleLineLog("DeleteUser");
            try
            {
                WriteLineLog($"Deleting User. [{userName}]");
                using (DirectoryEntry domainDirEntry = new DirectoryEntry(LdapPath("CN=Users," + GetDefaultNamingContext())))
                {
                    // Delete is invoked on the parent container with the object's class and
                    // escaped RDN.
                    domainDirEntry.Invoke("Delete", new object[] { "user", "CN=" + LdapEscaping.EscapeAdsPathRdnValue(userName) });
                    domainDirEntry.CommitChanges();
                    WriteLineLog("User deleted");
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteLineLog($"Error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads the domain's naming context from rootDSE on the pinned server; this is one LDAP
        /// round trip per call and is not cached, so methods that call it in loops repeat the
        /// lookup. It throws when the attribute is missing, and callers rely on their own catch.
        /// </summary>
        private string GetDefaultNamingContext()
        {
            using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://" + LocalServer + "/rootDSE"))
            {
                string defaultNamingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                WriteLineLog($"defaultNamingContext: [{defaultNamingContext}]");
                return defaultNamingContext;
            }
        }

        /// <summary>
        /// Sets the user's primaryGroupID to Domain Users and reports that RID through the out
        /// parameter. Every failure path sets it to -1 and returns false.
        /// </summary>
        public bool SetPrimaryGroup(string userName, out int primaryGroupId)
        {
            WriteTitleLineLog("SetPrimaryGroup");
            WriteLineLog("username: " + userName);
            // Rejected before any directory call, because FindByIdentity with an empty value would
            // fail with an exception rather than return null.
            if (string.IsNullOrEmpty(userName))
            {
                WriteLineLog("username can not be null or empty");
                primaryGroupId = -1;
                return false;
            }
            // The context is created outside the try, so an unresolved FQDN propagates from here
            // to the caller; RemoveUserFromGroups catches it.
            using (PrincipalContext pc = CreatePrincipalContext())
            {
                try
                {
                    using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pc, userName))
                    {
                        if (userPrincipal == null)
                        {
                            WriteLineLog($"User [{userName}] not found");
                            primaryGroupId = -1;
                            return false;
                        }
                        // Domain Users of the user's own domain, resolved by SID rather than by name.
                        SecurityIdentifier domainUsersSid = new SecurityIdentifier(
                            WellKnownSidType.AccountDomainUsersSid, userPrincipal.Sid.AccountDomainSid);
                        // The group is looked up by SID so that a renamed or localized Domain
                        // Users group is still found.
                        GroupPrincipal domainUsersGroup = GroupPrincipal.FindByIdentity(
                            pc, IdentityType.Sid, domainUsersSid.Value);
                        try
                        {
                            if (domainUsersGroup == null)
                            {
                                WriteLineLog($"Domain Users group [{domainUsersSid.Value}] not found");
                                primaryGroupId = -1;
                                return false;
                            }
                            // Takes the RID as the last dash-separated SID segment; for example,
                            // "S-1-5-21-x-y-z-513" yields 513.
                            int domainUsersGroupId = int.Parse(domainUsersGroup.Sid.Value.Split('-').Last());
                            string domainUsersGroupName = domainUsersGroup.SamAccountName;
                            WriteLineLog($"Group [{domainUsersGroupName}] and user [{userName}] found");

                            // A guard on the SID-derived lookup: anything other than RID 513 stops
                            // the method before primaryGroupID is written.
                            if (domainUsersGroupId != DOMAIN_USERS_GROUP_RID)
                            {
                                // never pin a primary group that is not actually Domain Users
                                WriteLineLog($"Refusing to pin primary group: resolved RID [{domainUsersGroupId}] ([{domainUsersGroupName}]), expected Domain Users ({DOMAIN_USERS_GROUP_RID})");
                                primaryGroupId = -1;
                                return false;
                            }

                            DirectoryEntry userDe = (DirectoryEntry)userPrincipal.GetUnderlyingObject();
                            // Convert.ToInt32 turns a missing value into 0, which never equals 513
                            // and so forces a write below.
                            int currentGroupId = Convert.ToInt32(userDe.Properties["primaryGroupID"].Value);

                            // Ensure the user is a member of Domain Users before pointing
                            // primaryGroupID at it; a failure here is logged but not fatal.
                            if (!AddUserToGroup(userName, null, domainUsersGroupName))
                            {
                                WriteLineLog($"Warning: could not confirm [{userName}] is a member of [{domainUsersGroupName}]");
                            }

                            WriteLineLog($"domainUsersGroupId: [{domainUsersGroupId}] [{domainUsersGroupName}]");
                            WriteLineLog($"currentGroupId: [{currentGroupId}]");
                            primaryGroupId = domainUsersGroupId;
                            // Writes only when the value differs, so a second call is a no-op
                            // apart from the membership check.
                            if (domainUsersGroupId != currentGroupId)
                            {
                                userDe.Properties["primaryGroupID"].Value = primaryGroupId;
                                userDe.CommitChanges();
                                WriteLineLog($"Primary Group for [{userName}] now is [{domainUsersGroupName}] with id [{primaryGroupId}]");
                            }
                            else
                            {
                                WriteLineLog($"User [{userName}] already has [{domainUsersGroupName}] with id [{primaryGroupId}] as Primary Group");
                            }
                        }
                        finally
                        {
                            // The group principal is disposed in finally because it was not
                            // created in a using block, and every return path above runs through
                            // here.
                            domainUsersGroup?.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLineLog($"Error: {ex.Message}");
                    primaryGroupId = -1;
                    return false;
                }
                // Reached only when the inner block completed without returning, that is, after a
                // successful write or the already-set case.
                return true;
            }
        }

        /// <summary>
        /// Thin wrapper that turns any exception from the core logic, including PrincipalContext or
        /// search failures, into false with one log line.
        /// </summary>
        public bool RemoveUserFromGroups(string userName)
        {
            WriteTitleLineLog("RemoveUserFromGroups");
            WriteLineLog("username: " + userName);
            try
            {
                return RemoveUserFromGroupsCore(userName);
            }
            catch (Exception ex)
            {
                WriteLineLog($"Error while removing [{userName}] from groups: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Order matters: SetPrimaryGroup runs first so that the one group that cannot be left
        /// through a member list is Domain Users, whose RID is then skipped in the loop below. If
        /// the primary group cannot be pinned, no membership is touched.
        /// </summary>
        private bool RemoveUserFromGroupsCore(string userName)
        {
            if (!SetPrimaryGroup(userName, out int primaryGroupId))
            {
                return false;
            }

            // Collects the GUIDs of every queue group, including conflict copies, so a user stays
            // queued while the user's other memberships are stripped.
            HashSet<Guid> queueGroupGuids = new HashSet<Guid>(FindRemovalQueueGroups().Select(group => group.ObjectGuid));

            WriteTitleLineLog($"Removing [{userName}] from groups...");

            using (PrincipalContext pc = CreatePrincipalContext())
            using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pc, userName))
            {
                if (userPrincipal == null)
                {
                    WriteLineLog($"User [{userName}] not found");
                    return false;
                }

                WriteLineLog($"User [{userName}] found; enumerating groups");
                // GetGroups returns the groups the user belongs to, including the primary group.
                PrincipalSearchResult<Principal> groups = userPrincipal.GetGroups(pc);
                try
                {
                    // The result is materialized before iterating so that removing memberships
                    // cannot disturb the enumeration.
                    foreach (Principal group in groups.ToList())
                    {
                        try
                        {
                            SecurityIdentifier sidGroup = group.Sid;
                            // A group without a SID cannot be compared by RID below, so it is
                            // skipped rather than parsed.
                            if (sidGroup == null)
                            {
                                WriteLineLog($"Skipping well known group [{group.SamAccountName}]");
                                continue;
                            }

                            // Everyone and Authenticated Users are implicit memberships that
                            // cannot be removed through a member list, so they are skipped.
                            if (sidGroup.IsWellKnown(WellKnownSidType.WorldSid)
                                || sidGroup.IsWellKnown(WellKnownSidType.AuthenticatedUserSid))
                            {
                                WriteLineLog($"Skipping well known group [{group.SamAccountName}]");
                                continue;
                            }

                            // Same last-segment RID parse as in SetPrimaryGroup; for example,
                            // Domain Users gives 513, which equals primaryGroupId and is skipped.
                            int groupRid = int.Parse(group.Sid.Value.Split('-').Last());
                            // The primary group is held in the user's primaryGroupID attribute,
                            // not in the group's member list, so removing the user from it through
                            // Members is not attempted.
                            if (groupRid == primaryGroupId)
                            {
                                WriteLineLog($"Skipping primary group [{group.SamAccountName}] with id [{primaryGroupId}]");
                                continue;
                            }

                            // Compared by GUID, so conflict-renamed copies of the queue group are
                            // recognised even though their names differ.
                            if (group.Guid.HasValue && queueGroupGuids.Contains(group.Guid.Value))
                            {
                                WriteLineLog("Skipping removal queue group [" + group.SamAccountName + "]");
                                continue;
                            }

                            // Only GroupPrincipal instances can have their members edited; any
                            // other Principal type is passed over silently.
                            if (group is GroupPrincipal groupPrincipal)
                            {
                                WriteLineLog($"Removing {userName} from [{group.SamAccountName}]");
                                groupPrincipal.Members.Remove(userPrincipal);
                                groupPrincipal.Save();
                                WriteLineLog($"{userName} removed from [{group.SamAccountName}]");
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLineLog($"Error while removing [{userName}] from [{group.SamAccountName}]: {ex.Message}");
                            // The first failed removal aborts the sweep and returns false; groups
                            // already processed stay removed and later groups keep the user.
                            return false;
                        }
                    }
                    return true;
                }
                finally
                {
                    // The search result holds directory resources and is disposed here on every
                    // path, including the early return inside the loop.
                    groups?.Dispose();
                }
            }
        }

        /// <summary>
        /// Searches only the immediate children of CN=Users for a group matching the queue's
        /// sAMAccountName, its exact cn, or its cn followed by the conflict-mangling suffix that
        /// replication appends when two copies collide. It returns all matches, so callers see
        /// every duplicate.
        /// </summary>
        private List<RemovalQueueGroup> FindRemovalQueueGroups()
        {
            using (DirectoryEntry usersContainer = new DirectoryEntry(LdapPath("CN=Users," + GetDefaultNamingContext())))
            using (DirectorySearcher searcher = new DirectorySearcher(usersContainer)
            {
                Filter = "(&(objectCategory=group)(|(sAMAccountName=" + REMOVAL_QUEUE_GROUP_SAM + ")(cn=" + REMOVAL_QUEUE_GROUP_CN + ")(cn=" + REMOVAL_QUEUE_GROUP_CN + "\\0aCNF:*)))",
                SearchScope = SearchScope.OneLevel,
                PageSize = 500
            })
            {
                // Only these three attributes are fetched; each result then indexes [0] on all
                // three, so a result missing any of them throws out of this method.
                searcher.PropertiesToLoad.Add("distinguishedName");
                searcher.PropertiesToLoad.Add("objectGUID");
                searcher.PropertiesToLoad.Add("whenCreated");
                List<RemovalQueueGroup> groups = new List<RemovalQueueGroup>();
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        // objectGUID arrives as a 16-byte array and is turned into a Guid, which
                        // later keys the GUID-based binds and the membership lookups.
                        groups.Add(new RemovalQueueGroup
                        {
                            DistinguishedName = result.Properties["distinguishedName"][0].ToString(),
                            ObjectGuid = new Guid((byte[])result.Properties["objectGUID"][0]),
                            WhenCreated = (DateTime)result.Properties["whenCreated"][0]
                        });
                    }
                    return groups;
                }
            }
        }

        /// <summary>
        /// Binds by objectGUID instead of by DN, so the entry still resolves after a conflict
        /// rename or a move.
        /// </summary>
        private DirectoryEntry OpenRemovalQueueGroup(RemovalQueueGroup group)
        {
            return new DirectoryEntry(LdapPath($"<GUID={group.ObjectGuid}>"));
        }

        /// <summary>
        /// Selection among duplicates is delegated to JitGroupRemoval; EnsureRemovalQueueGroup's
        /// log describes the chosen group as the oldest.
        /// </summary>
        private RemovalQueueGroup FindCanonicalRemovalQueueGroup()
        {
            return JitGroupRemoval.SelectCanonicalQueueGroup(FindRemovalQueueGroups());
        }

        /// <summary>
        /// Idempotent setup: it reuses the chosen queue group if one exists, creates one in
        /// CN=Users otherwise, and in both cases then enforces its owner and ACL. It returns false
        /// if the permissions cannot be verified.
        /// </summary>
        public bool EnsureRemovalQueueGroup()
        {
            try
            {
                List<RemovalQueueGroup> queueGroups = FindRemovalQueueGroups();
                RemovalQueueGroup queueGroup = JitGroupRemoval.SelectCanonicalQueueGroup(queueGroups);
                // Duplicates are logged but left in place; grants go only to the selected group,
                // while RemoveFromRemovalQueue and ListRemovalQueue read all of them.
                if (queueGroups.Count > 1)
                {
                    WriteLineLog($"Found {queueGroups.Count} removal queue groups (replication conflict); grants use the oldest [{queueGroup.DistinguishedName}], sweeps read all");
                }
                if (queueGroup == null)
                {
                    string usersContainerDn = "CN=Users," + GetDefaultNamingContext();
                    WriteLineLog("Creating removal queue group [CN=" + REMOVAL_QUEUE_GROUP_CN + "," + usersContainerDn + "]");
                    using (DirectoryEntry usersContainer = new DirectoryEntry(LdapPath(usersContainerDn)))
                    using (DirectoryEntry newGroup = usersContainer.Children.Add("CN=" + REMOVAL_QUEUE_GROUP_CN, "group"))
                    {
                        newGroup.Properties["sAMAccountName"].Value = REMOVAL_QUEUE_GROUP_SAM;
                        newGroup.Properties["groupType"].Value = GROUP_TYPE_GLOBAL_SECURITY;
                        newGroup.Properties["description"].Value = "ValnoRio JIT admin-group removal queue. Membership means a strip is owed. Do not grant permissions or nest this group.";
                        // The group is committed before the search below runs, because its
                        // objectGUID exists only once the server has created it.
                        newGroup.CommitChanges();
                        WriteLineLog("Removal queue group created");
                        // The group is searched for again so that a RemovalQueueGroup with its
                        // server-assigned GUID is available for the GUID bind that follows.
                        queueGroup = FindCanonicalRemovalQueueGroup();
                        if (queueGroup == null)
                        {
                            WriteLineLog("Error: the removal queue group was created but cannot be found");
                            return false;
                        }
                    }
                }
                using (DirectoryEntry groupEntry = OpenRemovalQueueGroup(queueGroup))
                {
                    // Runs on every call, not only after creation, so permissions changed by hand
                    // are reset on the next call.
                    return EnsureRemovalQueueGroupProtected(groupEntry);
                }
            }
            catch (Exception ex)
            {
                WriteLineLog("Error ensuring removal queue group: " + ex.Message);
                WriteLineLog($"InnerException: {ex.InnerException?.Message}");
                return false;
            }
        }

        /// <summary>
        /// Brings the queue group's security descriptor to a fixed state: inheritance blocked and
        /// inherited rules dropped, owner SYSTEM, Domain Admins or BUILTIN\Administrators, and
        /// exactly three explicit rules. It commits only when something differed.
        /// </summary>
        private bool EnsureRemovalQueueGroupProtected(DirectoryEntry group)
        {
            // Domain Admins is a domain-relative SID, so without the domain SID the expected rules
            // cannot be built and the method refuses rather than commit partial rules.
            SecurityIdentifier domainSid = GetDomainSid();
            if (domainSid == null)
            {
                WriteLineLog("Could not resolve the domain SID; refusing to use a removal queue group whose permissions cannot be verified");
                return false;
            }
            SecurityIdentifier localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier domainAdmins = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid);
            SecurityIdentifier authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            SecurityIdentifier builtinAdministrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // The target ACL: full control for SYSTEM and Domain Admins and read access for
            // authenticated users; nothing else may remain.
            ActiveDirectoryAccessRule[] expectedRules = new ActiveDirectoryAccessRule[]
            {
                new ActiveDirectoryAccessRule(localSystem, ActiveDirectoryRights.GenericAll, AccessControlType.Allow),
                new ActiveDirectoryAccessRule(domainAdmins, ActiveDirectoryRights.GenericAll, AccessControlType.Allow),
                new ActiveDirectoryAccessRule(authenticatedUsers, ActiveDirectoryRights.GenericRead, AccessControlType.Allow)
            };
            ActiveDirectorySecurity security = group.ObjectSecurity;
            bool changed = false;
            if (!security.AreAccessRulesProtected)
            {
                // The first argument blocks inheritance from the parent; false for the second
                // discards the inherited rules rather than copying them in as explicit ones.
                security.SetAccessRuleProtection(true, false);
                changed = true;
            }
            IdentityReference owner = security.GetOwner(typeof(SecurityIdentifier));
            // Any of the three administrative owners is accepted as it stands; any other owner is
            // replaced with Domain Admins.
            if (!new[] { localSystem, domainAdmins, builtinAdministrators }.Any(identity => identity.Equals(owner)))
            {
                security.SetOwner(domainAdmins);
                changed = true;
            }
            // The comparison covers explicit rules only, matching what ReplaceRules writes, so a
            // correct ACL does not cause a commit on every call.
            if (!HasExactlyRules(security, expectedRules))
            {
                ReplaceRules(security, expectedRules);
                changed = true;
            }
            if (changed)
            {
                // A single commit writes the protection, owner and rule changes together.
                group.CommitChanges();
                WriteLineLog("Removal queue group permissions applied");
            }
            return true;
        }

        /// <summary>
        /// True only when the explicit rule count equals the expected count and each expected rule
        /// has a match. For example, three expected rules plus a fourth extra rule gives a count of
        /// 4, not 3, and so false.
        /// </summary>
        private static bool HasExactlyRules(ActiveDirectorySecurity security, ActiveDirectoryAccessRule[] expectedRules)
        {
            List<ActiveDirectoryAccessRule> actualRules = security
                .GetAccessRules(true, false, typeof(SecurityIdentifier))
                .Cast<ActiveDirectoryAccessRule>()
                .ToList();
            return actualRules.Count == expectedRules.Length
                && expectedRules.All(expected => actualRules.Any(actual => IsSameRule(actual, expected)));
        }

        /// <summary>
        /// Compares identity, allow or deny type, rights, object flags and inheritance type; object
        /// and inherited-object type GUIDs are not compared.
        /// </summary>
        private static bool IsSameRule(ActiveDirectoryAccessRule actual, ActiveDirectoryAccessRule expected)
        {
            return actual.IdentityReference.Equals(expected.IdentityReference)
                && actual.AccessControlType == expected.AccessControlType
                && actual.ActiveDirectoryRights == expected.ActiveDirectoryRights
                && actual.ObjectFlags == expected.ObjectFlags
                && actual.InheritanceType == expected.InheritanceType;
        }

        /// <summary>
        /// Purges every explicit rule for each identity that has one, then adds the target rules,
        /// so the result holds the three given rules and nothing else explicit.
        /// </summary>
        private static void ReplaceRules(ActiveDirectorySecurity security, ActiveDirectoryAccessRule[] rules)
        {
            foreach (ActiveDirectoryAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            {
                security.PurgeAccessRules(rule.IdentityReference);
            }
            foreach (ActiveDirectoryAccessRule rule in rules)
            {
                security.AddAccessRule(rule);
            }
        }

        /// <summary>
        /// Queues a user by adding them to the selected queue group only; it returns false when no
        /// queue group exists, so EnsureRemovalQueueGroup has to have run first.
        /// </summary>
        public bool AddToRemovalQueue(string userName)
        {
            WriteTitleLineLog("AddToRemovalQueue");
            try
            {
                RemovalQueueGroup queueGroup = FindCanonicalRemovalQueueGroup();
                if (queueGroup == null)
                {
                    WriteLineLog("Removal queue group not found; cannot queue [" + userName + "]");
                    return false;
                }
                // The user is looked up explicitly by sAMAccountName and the group by GUID, so
                // neither lookup can match a different identity form.
                using (PrincipalContext pc = CreatePrincipalContext())
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, userName))
                using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(pc, IdentityType.Guid, queueGroup.ObjectGuid.ToString()))
                {
                    if (userPrincipal == null || groupPrincipal == null)
                    {
                        WriteLineLog("User [" + userName + "] or removal queue group [" + queueGroup.DistinguishedName + "] not found");
                        return false;
                    }
                    try
                    {
                        // A user already in the queue raises PrincipalExistsException, which is
                        // swallowed so that re-queueing reports success.
                        groupPrincipal.Members.Add(userPrincipal);
                        groupPrincipal.Save();
                    }
                    catch (PrincipalExistsException)
                    {
                    }
                    WriteLineLog("[" + userName + "] added to removal queue [" + queueGroup.DistinguishedName + "]");
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteLineLog("Error queuing [" + userName + "]: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the user from every queue group, including conflict duplicates, so a stale copy
        /// cannot keep the user listed.
        /// </summary>
        public bool RemoveFromRemovalQueue(string userName)
        {
            WriteTitleLineLog("RemoveFromRemovalQueue");
            try
            {
                using (PrincipalContext pc = CreatePrincipalContext())
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, userName))
                {
                    // A user that no longer exists cannot be queued, so this counts as dequeued
                    // and returns true.
                    if (userPrincipal == null)
                    {
                        WriteLineLog("User [" + userName + "] not found; treating as dequeued");
                        return true;
                    }
                    bool dequeued = false;
                    foreach (RemovalQueueGroup queueGroup in FindRemovalQueueGroups())
                    {
                        using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(pc, IdentityType.Guid, queueGroup.ObjectGuid.ToString()))
                        {
                            // Members.Remove returns false when the user is not a member, in which
                            // case the group is not saved.
                            if (groupPrincipal != null && groupPrincipal.Members.Remove(userPrincipal))
                            {
                                groupPrincipal.Save();
                                dequeued = true;
                                WriteLineLog("Dequeued [" + userName + "] from removal queue [" + queueGroup.DistinguishedName + "]");
                            }
                        }
                    }
                    if (!dequeued)
                    {
                        WriteLineLog("[" + userName + "] was not in the removal queue; nothing to dequeue");
                    }
                    // Success whether or not any membership was removed; only exceptions return
                    // false.
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteLineLog("Error dequeuing [" + userName + "]: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns one entry per queued user, merged across all queue groups. Each entry's time
        /// comes from JitGroupRemoval.LatestQueuedAt over that user's per-group times, and a group
        /// without readable metadata contributes null.
        /// </summary>
        public List<QueuedRemoval> ListRemovalQueue()
        {
            WriteTitleLineLog("ListRemovalQueue");
            List<RemovalQueueGroup> queueGroups = FindRemovalQueueGroups();
            if (queueGroups.Count == 0)
            {
                // Reports the loss once after a group had been seen, then clears the flag so later
                // empty polls stay silent until a group reappears.
                if (removalQueueGroupSeen)
                {
                    WriteLineLog("Error: the removal queue group [" + REMOVAL_QUEUE_GROUP_SAM + "] was deleted or renamed. Accounts queued in it lost their pending removal. The next grant recreates the group.");
                    removalQueueGroupSeen = false;
                }
                return new List<QueuedRemoval>();
            }
            removalQueueGroupSeen = true;

            // Keyed by DN, case-insensitively, so a user queued in two duplicate groups becomes
            // one entry holding two queue times.
            Dictionary<string, (string Username, List<long?> QueuedAt)> members =
                new Dictionary<string, (string Username, List<long?> QueuedAt)>(StringComparer.OrdinalIgnoreCase);
            foreach (RemovalQueueGroup queueGroup in queueGroups)
            {
                // Queue times are read per group, because each group has its own value metadata
                // for the same member.
                Dictionary<string, long> queuedAtByDn = ReadMemberQueuedAt(queueGroup);
                using (DirectoryEntry domainEntry = new DirectoryEntry(LdapPath(GetDefaultNamingContext())))
                using (DirectorySearcher searcher = new DirectorySearcher(domainEntry)
                {
                    Filter = "(&(objectCategory=person)(objectClass=user)(memberOf=" + LdapEscaping.EscapeSearchFilterValue(queueGroup.DistinguishedName) + "))",
                    SearchScope = SearchScope.Subtree,
                    PageSize = 500
                })
                {
                    searcher.PropertiesToLoad.Add("sAMAccountName");
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            string samAccountName = result.Properties["sAMAccountName"]?.Count > 0 ? result.Properties["sAMAccountName"][0]?.ToString() : null;
                            string distinguishedName = result.Properties["distinguishedName"]?.Count > 0 ? result.Properties["distinguishedName"][0]?.ToString() : null;
                            // Results missing either attribute cannot be keyed or reported, so
                            // they are dropped.
                            if (string.IsNullOrEmpty(samAccountName) || string.IsNullOrEmpty(distinguishedName))
                            {
                                continue;
                            }
                            // Null marks an unknown queue time, which the log below treats as
                            // already due.
                            long? queuedAt = null;
                            if (queuedAtByDn.TryGetValue(distinguishedName, out long queuedAtValue))
                            {
                                queuedAt = queuedAtValue;
                            }
                            else
                            {
                                WriteLineLog("No queue time for [" + samAccountName + "] in [" + queueGroup.DistinguishedName + "]; treating it as due");
                            }
                            if (!members.TryGetValue(distinguishedName, out var member))
                            {
                                member = (samAccountName, new List<long?>());
                                members[distinguishedName] = member;
                            }
                            // Appends this group's time; for example, a user in two groups ends up
                            // with a list such as [t1, null].
                            member.QueuedAt.Add(queuedAt);
                        }
                    }
                }
            }
            return members.Values
                .Select(member => new QueuedRemoval
                {
                    Username = member.Username,
                    QueuedAtUnixMs = JitGroupRemoval.LatestQueuedAt(member.QueuedAt)
                })
                .ToList();
        }

        /// <summary>
        /// Reads msDS-ReplValueMetaData from the group with ranged retrieval and hands the raw
        /// values to JitGroupRemoval.ParseMemberQueuedAt, which yields a map from member DN to
        /// time. Any error returns an empty map, so the group's members all appear as due.
        /// </summary>
        private Dictionary<string, long> ReadMemberQueuedAt(RemovalQueueGroup queueGroup)
        {
            try
            {
                using (DirectoryEntry groupEntry = OpenRemovalQueueGroup(queueGroup))
                {
                    List<string> metadataValues = new List<string>();
                    // Index of the first value requested in the current chunk; it grows by the
                    // size of each returned chunk.
                    int rangeStart = 0;
                    while (true)
                    {
                        // A base-scope search on the group itself; the attribute is requested as
                        // "msDS-ReplValueMetaData;range=N-*" so the server returns as many values
                        // as it allows from N onward.
                        using (DirectorySearcher searcher = new DirectorySearcher(
                            groupEntry,
                            "(objectClass=*)",
                            new[] { $"msDS-ReplValueMetaData;range={rangeStart}-*" },
                            SearchScope.Base))
                        {
                            SearchResult result = searcher.FindOne();
                            // The server renames the returned attribute to show the range it sent,
                            // for example ";range=0-1499", so the name is found by prefix instead
                            // of being looked up exactly.
                            string propertyName = result?.Properties.PropertyNames
                                .Cast<string>()
                                .FirstOrDefault(name => name.StartsWith("msds-replvaluemetadata", StringComparison.OrdinalIgnoreCase));
                            // No such attribute in the result means no more values are available,
                            // which also covers a group with no members.
                            if (propertyName == null)
                            {
                                break;
                            }
                            ResultPropertyValueCollection values = result.Properties[propertyName];
                            metadataValues.AddRange(values.Cast<object>().Select(value => value?.ToString()));
                            // Ends the loop on the last chunk, marked by a range ending in "-*",
                            // on an empty chunk, or when the server sent the whole attribute
                            // without a range suffix.
                            if (propertyName.EndsWith("-*")
                                || values.Count == 0
                                || propertyName.IndexOf(";range=", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                break;
                            }
                            // For example, a first chunk "range=0-1499" holds 1500 values, so the
                            // next request asks for "range=1500-*".
                            rangeStart += values.Count;
                        }
                    }
                    return JitGroupRemoval.ParseMemberQueuedAt(metadataValues);
                }
            }
            catch (Exception ex)
            {
                WriteLineLog("Could not read queue times of [" + queueGroup.DistinguishedName + "]: " + ex.Message + "; its members are treated as due");
                return new Dictionary<string, long>();
            }
        }

        /// <summary>
        /// Reads the binary objectSid of the domain root; any failure is logged and returns null,
        /// which EnsureRemovalQueueGroupProtected treats as a reason to refuse.
        /// </summary>
        private SecurityIdentifier GetDomainSid()
        {
            try
            {
                using (DirectoryEntry domainEntry = new DirectoryEntry(LdapPath(GetDefaultNamingContext())))
                {
                    // The SID bytes start at offset 0 of the returned attribute value.
                    return new SecurityIdentifier((byte[])domainEntry.Properties["objectSid"][0], 0);
                }
            }
            catch (Exception ex)
            {
                WriteLineLog("Could not resolve domain SID: " + ex.Message);
                return null;
            }
        }
    }
}
