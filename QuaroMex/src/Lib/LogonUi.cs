using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaroMex.Lib
{
    /// <summary>
    /// LogonUI LastLoggedOn* helpers.
    /// </summary>
    /// <remarks>
    /// These are pure transformations over delegates, so they can be tested without
    /// either a desktop session or the registry.
    /// </remarks>
    public class LogonUi
    {
        /// <summary>
        /// Records the LastLoggedOn* values, so the original user can be restored later.
        /// </summary>
        /// <remarks>
        /// Write-once: when a snapshot is already held it is kept and the current values
        /// are not saved.
        /// </remarks>
        public static void SaveLastLoggedOnUser(
            Func<Dictionary<string, string>> getLastLoggedOnUser,
            Func<Dictionary<string, string>> getSavedLastLoggedOnUser,
            Action<Dictionary<string, string>> setSavedLastLoggedOnUser,
            Action<string> writeLog)
        {
            // The snapshot is write-once, so a second save in a later session cannot overwrite the
            // original user with a temporary one.
            if (getSavedLastLoggedOnUser() != null)
            {
                writeLog("LastLoggedOn* snapshot already held from an earlier session; keeping it");
                return;
            }

            // A null result means the values could not be read. An empty dictionary is still
            // saved.
            var current = getLastLoggedOnUser();

            if (current == null)
            {
                writeLog("LastLoggedOn* values could not be read; nothing saved");
                return;
            }

            writeLog("Saving LastLoggedOn* original values: [" + Describe(current) + "]");
            setSavedLastLoggedOnUser(current);
        }

        /// <summary>
        /// Puts the saved values back and clears the snapshot.
        /// </summary>
        public static void RestoreLastLoggedOnUser(
            Dictionary<string, string> savedLastLoggedOnUser,
            Action<Dictionary<string, string>> setLastLoggedOnUser,
            Action clearSavedLastLoggedOnUser)
        {
            if (savedLastLoggedOnUser == null)
            {
                return;
            }

            // The values are written before the snapshot is cleared, so if the write fails the
            // snapshot stays for a retry.
            setLastLoggedOnUser(savedLastLoggedOnUser);
            clearSavedLastLoggedOnUser();
        }

        /// <summary>
        /// A stable, single-line rendering of the LastLoggedOn* values for the log.
        /// </summary>
        public static string Describe(Dictionary<string, string> lastLoggedOnUser)
        {
            if (lastLoggedOnUser == null)
            {
                // Null renders as an empty string, the same as an empty dictionary.
                return "";
            }

            // Sorted so a line read from the log diffs cleanly against another one.
            return string.Join(", ", lastLoggedOnUser
                .OrderBy(pair => pair.Key)
                .Select(pair => pair.Key + "=" + (pair.Value ?? "<absent>")));
        }
    }
}
