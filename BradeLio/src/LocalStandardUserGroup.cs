/*
 * Passes a user name to QuaroMex.Lib.LocalStandardUserGroup.AddUser together with the domain from
 * the core's AdminUsers and the core log writer, both read on each call, and returns the library's
 * bool.
 */
using System;

namespace BradeLio
{
    public class LocalStandardUserGroup
    {
        public Func<string, bool> AddUser;

        public LocalStandardUserGroup()
        {
            AddUser = (string userName) =>
            {
                return QuaroMex.Lib.LocalStandardUserGroup.AddUser(
                    Core.GetCore().CredentialProviderLog.WriteLine,
                    Core.GetCore().AdminUsers.GetDomain(),
                    userName
                );
            };
        }
    }
}
