using System.Collections.Generic;

namespace QuaroMex.Entities
{
    /// <summary>
    /// Security state of the computer; the lowercase public fields are serialized under these exact
    /// names.
    /// </summary>
    public class ComputerSecurityInfo
    {
        public bool isAntivirusEnabled;

        public bool isAntivirusUpToDate;

        public bool isSystemRestoreEnabled;

        public bool isWindowsUpdateEnabled;

        public List<string> antivirusProducts;

        public ComputerSecurityInfo()
        {
            // Created empty so the list is never null on a new instance.
            antivirusProducts = new List<string>();
        }
    }
}
