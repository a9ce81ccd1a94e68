/*
 * Holds antivirus, system restore and Windows Update status flags with a list of antivirus product
 * names, and offers a static check for Active Directory domain membership.
 */
using System.Collections.Generic;

namespace QuaroMex.Entities
{
    public class ComputerSecurityInfo
    {
        public bool isAntivirusEnabled;

        public bool isAntivirusUpToDate;

        public bool isSystemRestoreEnabled;

        public bool isWindowsUpdateEnabled;

        public List<string> antivirusProducts;

        public ComputerSecurityInfo()
        {
            antivirusProducts = new List<string>();
        }

        /// <summary>
        /// True when this computer is a member of an Active Directory domain.
        /// </summary>
        public static bool ComputerIsDomainJoined()
        {
            // GetComputerDomain throws when the machine is not in a domain. Any exception,
            // including unrelated failures, is reported here as not joined.
            try
            {
                System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
