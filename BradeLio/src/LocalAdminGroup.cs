/*
 * Passes a user name to QuaroMex.Lib.LocalAdminGroup.AddUser together with the domain from the
 * core's AdminUsers and the core log writer, all fetched at call time, and returns the library's
 * result.
 */
using System;

namespace BradeLio
{
    public class LocalAdminGroup
    {
        public Func<string, bool> AddUser;

        public LocalAdminGroup()
        {
            AddUser = (string userName) =>
            {
                return QuaroMex.Lib.LocalAdminGroup.AddUser(
                    Core.GetCore().CredentialProviderLog.WriteLine,
                    Core.GetCore().AdminUsers.GetDomain(),
                    userName
                );
            };
        }
    }
}
