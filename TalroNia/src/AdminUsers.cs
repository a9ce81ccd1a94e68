using Microsoft.Win32;
using QuaroMex.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroNia
{
    /// <summary>
    /// The local log-in account of operating-system log-in requests and the temporary accounts
    /// they leave behind: password rotation, renaming, deletion, and restoring the logon values
    /// that a just-in-time logon changed (their originals are kept in AdminLoginSettings).
    /// </summary>
    public class AdminUsers
    {
        public Action<string> ChangePassword;
        public Action DeleteOldTemporaryProfiles;
        public Func<string, bool> DoesUserSessionExist;
        public Action<string, string> RenameLocalUser;
        public Action<Dictionary<string, string>> RestoreLastLoggedOnUser;
        public Action<string> RestorePrivacyExperience;
        public Action<string> RestoreWelcomeAnimation;

        public AdminUsers()
        {
            var userManagement = new QuaroMex.Adapters.UserManagement.DirectoryEntryUserManagement();
            var passwordGenerator = new QuaroMex.Adapters.PasswordGenerator.RNGCrypto();
            Action<string> writeLog = line => Core.GetCore().TemporaryUserRemovalLog.WriteLine(line);

            // A fresh 127-character password, so the one handed out for the log-in is spent.
            ChangePassword = username => userManagement.ChangePassword(username, passwordGenerator.Generate(127));

            // An inconclusive check counts as a session, so a possibly signed-in account is kept.
            DoesUserSessionExist = sid => Adapters.JitGroupStripsWindows.HasSession(sid, Core.GetCore().Sessions.GetAllWithUsers, writeLog) != false;

            RenameLocalUser = (oldName, newName) =>
            {
                using (var user = new System.DirectoryServices.DirectoryEntry("WinNT://" + Environment.MachineName + "/" + oldName + ",user"))
                {
                    user.Rename(newName);
                    user.CommitChanges();
                }
            };

            RestoreLastLoggedOnUser = saved => QuaroMex.Lib.LogonUi.RestoreLastLoggedOnUser(
                saved,
                new QuaroMex.Adapters.LogonUi.RegistryLogonUi(writeLog).SetLastLoggedOnUser,
                () => Core.GetCore().AdminLoginSettings.Set("LastLoggedOnUser", null));

            RestorePrivacyExperience = value => RestoreLogonPolicy(@"SOFTWARE\Policies\Microsoft\Windows\OOBE", "DisablePrivacyExperience", value);
            RestoreWelcomeAnimation = value => RestoreLogonPolicy(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableFirstLogonAnimation", value);

            DeleteOldTemporaryProfiles = () =>
            {
                var settings = Core.GetCore().AdminLoginSettings;
                var pending = (HashSet<string>)settings.Get("ProfilesToDelete") ?? new HashSet<string>();
                foreach (var sid in pending.ToList())
                {
                    if (DoesUserSessionExist(sid))
                    {
                        continue;
                    }
                    var payload = new TemporaryUserDeletedPayload { Sid = sid, Domain = Environment.MachineName };
                    try
                    {
                        using (var profile = new System.Management.ManagementObject("Win32_UserProfile.SID='" + new System.Security.Principal.SecurityIdentifier(sid).Value + "'"))
                        {
                            payload.Username = System.IO.Path.GetFileName((string)profile["LocalPath"]);
                            profile.Delete();
                        }
                        var account = Lib.AccountAuthority.FindBySid(sid);
                        if (account != null)
                        {
                            payload.Username = account.Name;
                            using (var root = new System.DirectoryServices.DirectoryEntry("WinNT://" + Environment.MachineName + ",computer"))
                            using (var user = root.Children.Find(account.Name, "user"))
                            {
                                root.Children.Remove(user);
                            }
                        }
                        pending.Remove(sid);
                        writeLog("Deleted temporary user [" + sid + "]");
                        Core.GetCore().EventLogging.TemporaryUserDeleted(payload);
                    }
                    catch (Exception ex)
                    {
                        writeLog("Deleting temporary user [" + sid + "] failed: " + ex.Message);
                        Core.GetCore().EventLogging.TemporaryUserDeletedError(payload);
                    }
                }
                settings.Set("ProfilesToDelete", pending);
            };
        }

        /// <summary>
        /// Puts back a logon policy value saved before a just-in-time logon changed it; "-1" means
        /// it did not exist. The saved value is cleared so it is restored once.
        /// </summary>
        private static void RestoreLogonPolicy(string path, string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(path, true))
            {
                if (value == "-1")
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, int.Parse(value), RegistryValueKind.DWord);
            }
            Core.GetCore().AdminLoginSettings.Set(name, null);
        }
    }
}
