/*
 * Turns Windows session change notifications into calls on Lib.OperatingSystemLogInRequests, which
 * holds the decision logic. Each delegate gathers its inputs from Core.GetCore() when it runs:
 * settings, admin login settings, admin user operations and the log-in request log. It passes them
 * on as plain values or as callbacks. Nothing is kept between calls, so every session change
 * rereads the configuration.
 */
using QuaroMex.Entities;
using QuaroMex.Lib;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;

namespace TalroNia
{
    public class OperatingSystemLogInRequests
    {
        public Action<SessionChangeDescription> CreateTechnicianModeSession;
        public Func<OperatingSystemLogInRequestsConfiguration> GetConfiguration;
        public Action<SessionChangeDescription> OnSessionChange;

        public OperatingSystemLogInRequests()
        {
            CreateTechnicianModeSession = changeDescription =>
            {
                // Taking the JIT logon request is wrapped in a lambda so the library decides
                // whether and when to take it. The boolean tells it that the change was a logon.
                Lib.OperatingSystemLogInRequests.CreateTechnicianModeSession(
                    Core.GetCore().TechnicianModeSessions.CreateFromOperatingSystemLogInRequest,
                    () => Core.GetCore().TakeJitLogonRequest(changeDescription.SessionId),
                    changeDescription.Reason == SessionChangeReason.SessionLogon,
                    Core.GetCore().State.SetTechnicianMode,
                    Core.GetCore().State.SetTechnicianModeSession,
                    Core.GetCore().EventLogging.TechnicianModeAuthenticated,
                    Core.GetCore().OperatingSystemLogInRequestsLog.WriteLine);
            };

            GetConfiguration = () => {
                // This is a hard cast. A missing setting yields null, while a stored value of
                // another type throws InvalidCastException.
                return (OperatingSystemLogInRequestsConfiguration)Core.GetCore().Settings.Get("OperatingSystemLogInRequestsConfiguration");
            };

            OnSessionChange = changeDescription =>
            {
                var changeReason = changeDescription.Reason;
                var config = (OperatingSystemLogInRequestsConfiguration)Core.GetCore().Settings.Get("OperatingSystemLogInRequestsConfiguration");
                // A missing configuration, or one whose IsEnabled is null or false, counts as not
                // enabled, because only an explicit true passes the comparison.
                var notEnabled = config?.IsEnabled != true;
                var username = ObjectOperations.ObjectToString(config?.LogInUsername);
                // The username is read once, before the callback exists, and the password change
                // only happens if the library invokes restorePassword.
                Action restorePassword = () => Core.GetCore().AdminUsers.ChangePassword(username);
                var disablePrivacyExperienceValue = ObjectOperations.ObjectToString(Core.GetCore().AdminLoginSettings.Get("DisablePrivacyExperience"));
                var enableFirstLogonAnimationValue = ObjectOperations.ObjectToString(Core.GetCore().AdminLoginSettings.Get("EnableFirstLogonAnimation"));
                var lastLoggedOnUserValues = (Dictionary<string, string>)Core.GetCore().AdminLoginSettings.Get("LastLoggedOnUser");
                Action deleteOldTemporaryProfiles = () =>
                {
                    // Profile deletion runs on its own thread, so the session change handler does
                    // not wait for it to finish.
                    var deleteThread = new Thread(() => Core.GetCore().AdminUsers.DeleteOldTemporaryProfiles());
                    deleteThread.Start();
                };
                Action resetCredentialProviderFailedCount = () => Core.GetCore().CredentialProviderFailedCount.Set(0);
                // A missing ProfilesToDelete entry is treated as an empty set, so the check
                // returns false instead of throwing.
                Func<bool> hasProfilesToDelete = () => ((HashSet<string>)Core.GetCore().AdminLoginSettings.Get("ProfilesToDelete") ?? new HashSet<string>()).Count > 0;

                // Logoff and logon become separate flags, and any other change reason sets both to
                // false. The restore steps, the log start and the JIT group sweep are passed as
                // core delegates so the library can order them.
                Lib.OperatingSystemLogInRequests.OnSessionChange(
                    notEnabled,
                    restorePassword,
                    deleteOldTemporaryProfiles,
                    disablePrivacyExperienceValue,
                    enableFirstLogonAnimationValue,
                    hasProfilesToDelete,
                    changeReason == SessionChangeReason.SessionLogoff,
                    changeReason == SessionChangeReason.SessionLogon,
                    lastLoggedOnUserValues,
                    resetCredentialProviderFailedCount,
                    Core.GetCore().AdminUsers.RestoreLastLoggedOnUser,
                    Core.GetCore().AdminUsers.RestorePrivacyExperience,
                    Core.GetCore().AdminUsers.RestoreWelcomeAnimation,
                    Core.GetCore().OperatingSystemLogInRequestsLog.Start,
                    Core.GetCore().SweepJitGroupsAfterLogoff,
                    username,
                    Core.GetCore().OperatingSystemLogInRequestsLog.WriteLine,
                    Core.GetCore().OperatingSystemLogInRequestsLog.WriteTitleLine
                    );
            };
        }
    }
}
