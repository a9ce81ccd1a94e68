using QuaroMex.Lib;
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace QuaroMex.Adapters.DomainControllerInfo
{
    /// <summary>
    /// Reads domain details through LDAP. A serverless bind lets the locator pick the domain
    /// controller this computer is connected to; the "Local" lookups bind to this computer's own
    /// FQDN. Single values come back null when the directory cannot be read (off a domain, or no
    /// domain controller reachable); the list lookups let the error through to the caller.
    /// </summary>
    public class LDAP : IPort
    {
        private readonly Action<string> WriteLineLog;

        public LDAP(Action<string> writeLineLog)
        {
            WriteLineLog = writeLineLog;
        }

        private static string RootDsePath(string server) =>
            server == null ? "LDAP://RootDSE" : "LDAP://" + server + "/RootDSE";

        private static string ObjectPath(string server, string distinguishedName) =>
            server == null ? "LDAP://" + distinguishedName : "LDAP://" + server + "/" + distinguishedName;

        private static string ReadRootDse(string server, string attribute)
        {
            using (var rootDse = new DirectoryEntry(RootDsePath(server)))
            {
                return rootDse.Properties[attribute][0].ToString();
            }
        }

        private static string ReadObjectGuid(string server, string distinguishedName)
        {
            using (var entry = new DirectoryEntry(ObjectPath(server, distinguishedName)))
            {
                return entry.Guid.ToString();
            }
        }

        /// <summary>
        /// "DC=corp,DC=example" gives "corp.example".
        /// </summary>
        private static string DnsNameOf(string defaultNamingContext)
        {
            var labels = new List<string>();
            foreach (var part in defaultNamingContext.Split(','))
            {
                var rdn = part.Trim();
                if (rdn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    labels.Add(rdn.Substring(3));
                }
            }
            return string.Join(".", labels);
        }

        private string TryRead(string what, Func<string> read)
        {
            try
            {
                var value = read();
                WriteLineLog($"{what}: {value}");
                return value;
            }
            catch (Exception ex)
            {
                WriteLineLog($"Could not read {what}: {ex.GetType().Name} - {ex.Message}");
                return null;
            }
        }

        private List<string> Search(string filter, string property, SearchScope scope)
        {
            var names = new List<string>();
            using (var domain = new DirectoryEntry(ObjectPath(null, ReadRootDse(null, "defaultNamingContext"))))
            using (var searcher = new DirectorySearcher(domain, filter, new[] { property }, scope))
            {
                searcher.PageSize = 1000;
                using (var results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        if (result.Properties[property].Count > 0)
                        {
                            names.Add(result.Properties[property][0].ToString());
                        }
                    }
                }
            }
            WriteLineLog($"{filter}: {names.Count} found");
            return names;
        }

        /// <summary>
        /// Groups by sAMAccountName, the name the domain controller agent finds them by.
        /// </summary>
        public List<string> GetAllDomainGroups() =>
            Search("(objectCategory=group)", "sAMAccountName", SearchScope.Subtree);

        /// <summary>
        /// Organizational units directly under the domain root, by name, as the domain controller
        /// agent builds "OU=name,&lt;domain&gt;" from them.
        /// </summary>
        public List<string> GetAllOrganizationalUnits() =>
            Search("(objectCategory=organizationalUnit)", "ou", SearchScope.OneLevel);

        /// <summary>
        /// The GUID of the domain controller's NTDS Settings object (its directory service agent).
        /// </summary>
        public string GetConnectedDomainControllerGuid() =>
            TryRead("domain controller GUID", () => ReadObjectGuid(null, ReadRootDse(null, "dsServiceName")));

        public string GetDomainName() =>
            TryRead("domain name", () => DnsNameOf(ReadRootDse(null, "defaultNamingContext")));

        public string GetDomainGuid() =>
            TryRead("domain GUID", () => ReadObjectGuid(null, ReadRootDse(null, "defaultNamingContext")));

        public string GetLocalDomainControllerGuid() =>
            TryRead("local domain controller GUID", () => ReadObjectGuid(LocalServer(), ReadRootDse(LocalServer(), "dsServiceName")));

        public string GetLocalDomainName() =>
            TryRead("local domain name", () => DnsNameOf(ReadRootDse(LocalServer(), "defaultNamingContext")));

        public string GetLocalDomainGuid() =>
            TryRead("local domain GUID", () => ReadObjectGuid(LocalServer(), ReadRootDse(LocalServer(), "defaultNamingContext")));

        /// <summary>
        /// False on a read-only domain controller, null when it cannot be told.
        /// </summary>
        public bool? GetLocalDomainControllerIsWriteable()
        {
            var isReadOnly = TryRead("local domain controller msDS-isRODC", () =>
            {
                using (var ntdsSettings = new DirectoryEntry(ObjectPath(LocalServer(), ReadRootDse(LocalServer(), "dsServiceName"))))
                {
                    ntdsSettings.RefreshCache(new[] { "msDS-isRODC" });
                    return ntdsSettings.Properties["msDS-isRODC"][0].ToString();
                }
            });
            return isReadOnly == null ? (bool?)null : !bool.Parse(isReadOnly);
        }

        // Pinned to this computer's FQDN so a "Local" lookup never lands on another domain
        // controller.
        private static string LocalServer() =>
            LocalComputer.GetFqdn() ?? throw new InvalidOperationException("This computer has no FQDN");
    }
}
