using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;

namespace QuaroMex.Lib
{
    /// <summary>
    /// Add/remove a member of a *local* group by its SID, idempotently.
    /// </summary>
    public static class LocalGroupMembership
    {
        // ERROR_MEMBER_NOT_IN_ALIAS ("the specified account name is not a member of the
        // local group").
        private const int ERROR_MEMBER_NOT_IN_ALIAS = -2147023519;

        // ERROR_MEMBER_IN_ALIAS, thrown when adding a SID that is already a member.
        private const int ERROR_MEMBER_IN_ALIAS = -2147023518;

        /// <summary>
        /// The groups this account is a member of.
        /// </summary>
        public static List<GroupPrincipal> GroupsOf(UserPrincipal user)
        {
            // The search result collection is disposed here. The list holds the group principals
            // copied out of it.
            using (var groups = user.GetGroups())
            {
                return groups.OfType<GroupPrincipal>().ToList();
            }
        }

        /// <summary>
        /// Adds the user to the group unless it already is a member.
        /// </summary>
        /// <returns>true if the membership was added, false if it already existed.</returns>
        public static bool Add(GroupPrincipal group, SecurityIdentifier user)
        {
            return Invoke(group, "Add", user, unchangedError: ERROR_MEMBER_IN_ALIAS);
        }

        /// <summary>
        /// Removes the user from the group unless it already is not a member.
        /// </summary>
        /// <returns>true if the membership was removed, false if it was already absent.</returns>
        public static bool Remove(GroupPrincipal group, SecurityIdentifier user)
        {
            return Invoke(group, "Remove", user, unchangedError: ERROR_MEMBER_NOT_IN_ALIAS);
        }

        /// <summary>
        /// True when the exception is the "not a member" error.
        /// </summary>
        public static bool IsNotAMember(Exception ex)
        {
            // The inner exception is checked because DirectoryEntry.Invoke wraps the ADSI error in
            // a TargetInvocationException.
            return (ex.InnerException ?? ex).HResult == ERROR_MEMBER_NOT_IN_ALIAS;
        }

        /// <summary>
        /// The human-readable reason from an exception thrown by this class.
        /// </summary>
        public static string Reason(Exception ex)
        {
            return ex.InnerException?.Message ?? ex.Message;
        }

        private static bool Invoke(GroupPrincipal group, string method, SecurityIdentifier user, int unchangedError)
        {
            try
            {
                // The native ADSI object has to be reached because membership is changed through
                // its Add and Remove methods.
                var entry = (System.DirectoryServices.DirectoryEntry)group.GetUnderlyingObject();

                entry.Invoke(method, new object[] { "WinNT://" + user.Value });
                return true;
            }
            catch (Exception ex) when ((ex.InnerException ?? ex).HResult == unchangedError)
            {
                return false;
            }
        }
    }
}
