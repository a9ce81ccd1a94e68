using System.Net.NetworkInformation;

namespace QuaroMex.Lib
{
    /// <summary>
    /// This computer's own name.
    /// </summary>
    /// <remarks>
    /// The canonical name is HostName + "." + DomainName; on a host where either part
    /// is empty there is no name, and "." is not one.
    /// </remarks>
    public static class LocalComputer
    {
        /// <summary>
        /// This computer's canonical (FQDN) name, or null when the host has no parent
        /// domain and so no canonical name at all.
        /// </summary>
        public static string GetFqdn()
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();

            // Both parts are required, so no result like "." or "pc." is ever returned. Host "pc"
            // with domain "corp.example" gives "pc.corp.example".
            if (string.IsNullOrEmpty(properties.HostName) || string.IsNullOrEmpty(properties.DomainName))
            {
                return null;
            }

            return properties.HostName + "." + properties.DomainName;
        }
    }
}
