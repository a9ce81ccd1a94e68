using Microsoft.Win32;

namespace QuaroMex.Lib
{
    /// <summary>
    /// How many times in a row the credential provider failed to load, kept as a DWORD
    /// "CredentialProviderFailedCount" under SOFTWARE\ValnoRio. A null root means HKLM.
    /// </summary>
    public static class CredentialProviderFailedCount
    {
        public static int Get(RegistryKey root)
        {
            using (var key = (root ?? Registry.LocalMachine).OpenSubKey(@"SOFTWARE\ValnoRio"))
            {
                // A missing key or value reads as no failures.
                return key?.GetValue("CredentialProviderFailedCount") is int count ? count : 0;
            }
        }

        public static void Set(int count, RegistryKey root)
        {
            using (var key = (root ?? Registry.LocalMachine).CreateSubKey(@"SOFTWARE\ValnoRio"))
            {
                key.SetValue("CredentialProviderFailedCount", count, RegistryValueKind.DWord);
            }
        }
    }
}
