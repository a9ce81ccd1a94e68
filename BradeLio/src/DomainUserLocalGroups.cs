/*
 * Adapts the static group routines in BradeLio.Lib to delegates by supplying the title and line
 * writers of the core credential provider log. Core.GetCore() is read inside each delegate, so the
 * log used is whichever one the core holds at call time, not at construction. Each delegate
 * returns the library's bool unchanged.
 */
using System;
using System.Collections.Generic;

namespace BradeLio
{
    public class DomainUserLocalGroups
    {
        public Func<string, List<string>, bool> AddUser;
        public Func<string, bool> AddUserToLocalUsersGroup;
        public Func<string, bool> RemoveUserFromGroups;

        public DomainUserLocalGroups()
        {
            AddUser = (string userName, List<string> localGroups) =>
            {
                return Lib.DomainUserLocalGroups.AddUser(
                    Core.GetCore().CredentialProviderLog.WriteTitleLine,
                    Core.GetCore().CredentialProviderLog.WriteLine,
                    userName,
                    localGroups
                );
            };

            // Only the built-in Users group is targeted; the library resolves the user name
            // against the domain.
            AddUserToLocalUsersGroup = (string userName) =>
            {
                return Lib.DomainUserLocalGroups.AddUserToLocalUsersGroup(
                    Core.GetCore().CredentialProviderLog.WriteTitleLine,
                    Core.GetCore().CredentialProviderLog.WriteLine,
                    userName
                );
            };

            RemoveUserFromGroups = (string userName) =>
            {
                return Lib.DomainUserLocalGroups.RemoveUserFromGroups(
                    Core.GetCore().CredentialProviderLog.WriteTitleLine,
                    Core.GetCore().CredentialProviderLog.WriteLine,
                    userName
                );
            };
        }
    }
}
