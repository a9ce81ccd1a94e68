using System;
using Microsoft.Win32;

namespace TalroNia
{
    /// <summary>
    /// Reads and writes the credential provider failure counter through QuaroMex.
    /// </summary>
    public class CredentialProviderFailedCount
    {
        public Func<int> Get;

        public Action<int> Set;

        public CredentialProviderFailedCount()
        {
            // The null key is passed with an explicit RegistryKey cast so the call resolves to the
            // overload that takes a key.
            Get = () => (QuaroMex.Lib.CredentialProviderFailedCount.Get((RegistryKey)null));

            Set = (int count) => {
                QuaroMex.Lib.CredentialProviderFailedCount.Set(count, (RegistryKey)null);
            };
        }
    }
}
