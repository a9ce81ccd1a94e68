/*
 * Gets the domain name from szName under the Group Policy machine data-store key, returning an
 * empty string when the key is missing and null when the value is.
 */
using Microsoft.Win32;

namespace TalroNia.Adapters.ComputerInfo
{
    class RegistryComputerInfo : IPort
    {
        public string GetDomain()
        {
            var computerInfo = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\DataStore\Machine\0", false);
            if (computerInfo == null)
                return "";

            string domain = computerInfo.GetValue("szName")?.ToString();

            computerInfo.Close();

            return domain;
        }
    }
}
