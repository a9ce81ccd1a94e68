/*
 * Exposes the local-user group routines in BradeLio.Lib as delegates, supplying the title and line
 * writers of the core credential provider log. The core is fetched inside each delegate, so
 * logging uses whatever log the core holds when the delegate runs. The library's bool result is
 * returned as is.
 */
using System;
using System.Collections.Generic;

namespace BradeLio
{
    public class LocalUserLocalGroups
    {
        public Func<string, List<string>, bool> AddUser;
        public Func<string, bool> RemoveUserFromGroups;

        public LocalUserLocalGroups()
        {
            AddUser = (string userName, List<string> localGroups) =>
            {
                return Lib.LocalUserLocalGroups.AddUser(
                    Core.GetCore().CredentialProviderLog.WriteTitleLine,
                    Core.GetCore().CredentialProviderLog.WriteLine,
                    userName,
                    localGroups
                );
            };

            RemoveUserFromGroups = (string userName) =>
            {
                return Lib.LocalUserLocalGroups.RemoveUserFromGroups(
                    Core.GetCore().CredentialProviderLog.WriteTitleLine,
                    Core.GetCore().CredentialProviderLog.WriteLine,
                    userName
                );
            };
        }
    }
}
