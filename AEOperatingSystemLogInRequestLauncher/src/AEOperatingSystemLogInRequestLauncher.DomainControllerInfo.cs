/*
 * Exposes directory lookups as replaceable delegates, all backed by one LDAP adapter made in the
 * constructor, whose log lines go to the Core singleton's diagnostic log.
 */
using System;
using System.Collections.Generic;

namespace AEOperatingSystemLogInRequestLauncher
{
    public class DomainControllerInfo
    {
        /// <summary>
        /// Public fields, so another implementation can be assigned after construction; the
        /// login-request gateway receives these delegates themselves and decides when to call them.
        /// </summary>
        public Func<List<string>> GetAllDomainGroups;
        public Func<List<string>> GetAllOrganizationalUnits;
        public Func<string> GetDomainControllerGuid;
        public Func<string> GetDomainControllerName;
        public Func<string> GetDomainGuid;

        public DomainControllerInfo() {
            {
                var info = new QuaroMex.Adapters.DomainControllerInfo.LDAP(
                    line => Core.GetCore().OperatingSystemLogInRequestLauncherLog.WriteLine(line));

                GetAllDomainGroups =
                    () => info.GetAllDomainGroups();

                GetAllOrganizationalUnits =
                    () => info.GetAllOrganizationalUnits();

                GetDomainControllerGuid =
                    () => info.GetConnectedDomainControllerGuid();

                GetDomainControllerName =
                    () => info.GetDomainName();

                GetDomainGuid =
                    () => info.GetDomainGuid();
            }
        }
    }
}
