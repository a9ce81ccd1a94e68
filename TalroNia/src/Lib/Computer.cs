using System;
using QuaroMex.Entities;

namespace TalroNia.Lib
{
    public class Computer
    {
        /// <summary>
        /// A device counts as idle when no user is signed in at the active console session
        /// and no other user session is active.
        /// </summary>
        public static bool IsIdle(Func<int?> getActiveConsoleSessionId, Func<int, string> getSessionUserName, Func<bool> hasAnyActiveUserSession)
        {
            try
            {
                int? consoleSessionId = getActiveConsoleSessionId();
                // A named user at the console means the device is not idle, whatever other
                // sessions exist.
                if (consoleSessionId != null && !string.IsNullOrWhiteSpace(getSessionUserName(consoleSessionId.Value)))
                {
                    return false;
                }
                return !hasAnyActiveUserSession();
            }
            catch (Exception)
            {
            }
            // Any exception from the callbacks is treated as idle.
            return true;
        }

        public static string GetDomain(Func<string> GetDomain)
        {
            return GetDomain();
        }

        public static string GetMaxDotNetVersion(Func<string> getVersion)
        {
            try
            {
                return getVersion();
            }
            catch (Exception)
            {

            }
            // Null means the version could not be read.
            return null;
        }
    }
}
