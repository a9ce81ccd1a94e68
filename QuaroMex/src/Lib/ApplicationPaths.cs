using System;
using System.IO;

namespace QuaroMex.Lib
{
    /// <summary>
    /// Folders the programs share on this machine.
    /// </summary>
    public static class ApplicationPaths
    {
        /// <summary>
        /// The ValnoRio folder under the temp path, created if missing. Programs signal each other
        /// by dropping files here.
        /// </summary>
        public static string GetTempDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ValnoRio")).FullName;
        }

        public static string GetTempFilePath(string fileName)
        {
            return Path.Combine(GetTempDirectory(), fileName);
        }

        /// <summary>
        /// The ValnoRio folder under the machine-wide application data folder (ProgramData).
        /// </summary>
        public static string GetDefaultCommonDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValnoRio");
        }
    }
}
