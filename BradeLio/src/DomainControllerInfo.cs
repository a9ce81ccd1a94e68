/*
 * Exposes the LDAP adapter's GetDomainName result as GetDomainControllerName and routes the
 * adapter's log lines to the core credential provider log, which is looked up on each line.
 */
using System;

namespace BradeLio
{
    public class DomainControllerInfo
    {
        public Func<string> GetDomainControllerName;

        public DomainControllerInfo()
        {
            QuaroMex.Adapters.DomainControllerInfo.LDAP info = new QuaroMex.Adapters.DomainControllerInfo.LDAP((line) => Core.GetCore().CredentialProviderLog.WriteLine(line));

            GetDomainControllerName = () => info.GetDomainName();
        }
    }
}
