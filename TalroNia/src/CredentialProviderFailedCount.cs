using System;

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
            Get = () => (QuaroMex.Lib.CredentialProviderFailedCount.Get(null));

            Set = (int count) => {
                QuaroMex.Lib.CredentialProviderFailedCount.Set(count, null);
            };
        }
    }
}
