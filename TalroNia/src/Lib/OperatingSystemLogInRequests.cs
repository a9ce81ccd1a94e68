/*
 * Reacts to session logon and logoff, with every side effect passed in as a delegate.
 * CreateTechnicianModeSession acts only on logon and turns a taken request id into a technician
 * mode session. OnSessionChange restores saved logon-screen values on logoff, resets a credential
 * provider count on logon, and sweeps JIT groups on every logoff. Then, unless no temp users
 * remain and admin login is disabled, it deletes temporary profiles on logoff or changes the
 * user's password on logon.
 */
using System;
using System.Collections.Generic;
using QuaroMex.Entities;

namespace TalroNia.Lib
{
    public class OperatingSystemLogInRequests
    {
        /// <summary>
        /// SessionLogon: take a pending logon request, create a technician mode session from it
        /// and activate technician mode. If no session is returned, technician mode is skipped.
        /// </summary>
        public static void CreateTechnicianModeSession(
            Func<string, TechnicianModeSession> createTechnicianModeSession,
            Func<string> takeLogonRequest,
            bool isSessionLogon,
            Action<bool, string> setTechnicianMode,
            Action<TechnicianModeSession> setTechnicianModeSession,
            Action<object> writeEventLog,
            Action<string> writeLog)
        {
            if (!isSessionLogon)
            {
                return;
            }

            // takeLogonRequest is called only for a logon. A null or empty id ends the method with
            // no session created.
            string requestId = takeLogonRequest();
            if (string.IsNullOrEmpty(requestId))
            {
                return;
            }

            TechnicianModeSession session = createTechnicianModeSession(requestId);
            if (session == null)
            {
                writeLog("No technician mode session was returned for the consumed logon request; technician mode will not start.");
                return;
            }

            // The session is stored and written to the event log before technician mode is
            // switched on.
            setTechnicianModeSession(session);
            writeEventLog(session);
            setTechnicianMode(true, "OSLogin CreateTechSess (926547)");
        }
   
        public static void OnSessionChange(
                bool adminLoginDisabled,
                Action changeUserPassword,
                Action deleteOldTemporaryProfiles,
                string disablePrivacyExperience,
                string enableFirstLogonAnimation,
                Func<bool> hasRemainingTempUsersToDelete,
                bool isSessionLogoff,
                bool isSessionLogon,
                Dictionary<string, string> lastLoggedOnUser,
                Action resetCredentialProviderFailedCount,
                Action<Dictionary<string, string>> restoreLastLoggedOnUser,
                Action<string> restorePrivacyExperience,
                Action<string> restoreWelcomeAnimation,
                Action startLog,
                Action sweepJitGroups,
                string userName,
                Action<string> writeLog,
                Action<string> writeLogTitle)
        {
            // When no temp users remain and admin login is disabled, both log delegates become
            // no-ops. Nothing below then writes to the log, and startLog is never called.
            if (!hasRemainingTempUsersToDelete() && adminLoginDisabled)
            {
                writeLog = _ => { return; };
                writeLogTitle = _ => { return; };
            }
            else if (isSessionLogoff || isSessionLogon)
            {
                startLog();
                writeLogTitle("OnSessionChange");
            }

            // Each restore runs only for a non-null value, so a null parameter leaves that setting
            // untouched.
            if (isSessionLogoff)
            {
                if (enableFirstLogonAnimation != null)
                {
                    writeLog("Restoring EnableFirstLogonAnimation original value: [" + enableFirstLogonAnimation + "]");
                    restoreWelcomeAnimation(enableFirstLogonAnimation);
                }
                if (disablePrivacyExperience != null)
                {
                    writeLog("Restoring DisablePrivacyExperience original value: [" + disablePrivacyExperience + "]");
                    restorePrivacyExperience(disablePrivacyExperience);
                }
                if (lastLoggedOnUser != null)
                {
                    writeLog("Restoring LastLoggedOn* original values: [" + QuaroMex.Lib.LogonUi.Describe(lastLoggedOnUser) + "]");
                    restoreLastLoggedOnUser(lastLoggedOnUser);
                }
            }
            else if (isSessionLogon)
            {
                writeLog("Resetting Credential Provider Failed Count");
                resetCredentialProviderFailedCount();
            }

            // Sweep JIT groups on every logoff, even when the temp-user cleanup below bails out.
            if (isSessionLogoff)
            {
                sweepJitGroups();
            }

            // hasRemainingTempUsersToDelete is called again rather than reusing the earlier
            // result, so it sees the state after the steps above.
            if (!hasRemainingTempUsersToDelete() && adminLoginDisabled)
            {
                // If there aren't any temp users to delete and admin login is disabled, do nothing
                return;
            }

            // If both flags are set, the logoff branch wins; the logon branch runs only when
            // isSessionLogoff is false.
            if (isSessionLogoff)
            {
                writeLog("Session Log Off");
                writeLog("Deleting old temprary profiles");
                deleteOldTemporaryProfiles();
            }
            else if (isSessionLogon)
            {
                writeLog("Session Log On");
                writeLog("Changing password for " + userName + " user");
                changeUserPassword();
            }
        }
    }
}
