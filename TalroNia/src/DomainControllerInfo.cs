/*
 * Exposes domain-controller and domain queries from one LDAP adapter as delegates. Each delegate
 * runs its LDAP query when invoked and caches nothing here. The adapter's diagnostic output goes
 * to ComputerStateLog.
 */
using System;

using QuaroMex.Adapters.DomainControllerInfo;

namespace TalroNia
{
    public class DomainControllerInfo
    {
        public Func<string> GetDomainControllerGuid;

        public Func<string> GetDomainControllerName;

        public Func<string> GetDomainGuid;

        public Func<bool?> GetDomainControllerIsWriteable;

        public DomainControllerInfo()
        {
            // Core is looked up each time a line is written, not when this object is constructed,
            // so the adapter uses whichever ComputerStateLog the Core holds at that moment.
            Action<string> WriteLine = (line) => global::TalroNia.Core.GetCore(null, null).ComputerStateLog.WriteLine(line);

            var info = new LDAP(WriteLine);
            GetDomainControllerGuid = () => (info.GetLocalDomainControllerGuid());
            GetDomainControllerName = () => (info.GetLocalDomainName());
            GetDomainGuid = () => (info.GetLocalDomainGuid());
            GetDomainControllerIsWriteable = () => (info.GetLocalDomainControllerIsWriteable());
        }
    }
}
