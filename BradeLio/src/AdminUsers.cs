/*
 * Bundles account operations for the given domain as delegates. Password changes go to a
 * directory-entry user manager and new passwords come from a random generator. Session checks
 * translate SIDs to account names before handing the current session list to the library.
 * GetDomain returns the constructor's domain string unchanged.
 */
using QuaroMex.Adapters.Logs;
using QuaroMex.Adapters.PasswordGenerator;
using QuaroMex.Adapters.Sessions;
using QuaroMex.Adapters.UserManagement;
using QuaroMex.Entities;
using System;
using System.Security.Principal;

namespace BradeLio
{
    public class AdminUsers
    {
        public Action<string, string> ChangePasswordForUser;
        public Func<string, bool> DoesUserSessionExist;
        public Func<string> GeneratePassword;
        public Func<string> GetDomain;
        public Action<string> Hide;
        public Action<string> Reveal;

        public AdminUsers(
            string domain
        )
        {
            IPort userManagement = new DirectoryEntryUserManagement();
            RNGCrypto passwordGenerator = new RNGCrypto();

            ChangePasswordForUser = (adminUsername, newPassword) =>
            {
                userManagement.ChangePasswordForUser(adminUsername, newPassword);
            };

            DoesUserSessionExist = sid =>
            {
                // Translates a SID to its account, e.g. HOST\svcadmin, and keeps the part after
                // the backslash, svcadmin. Any failure yields null instead of an exception,
                // including a malformed SID, an untranslatable one or a name with no backslash.
                Func<string, string> SIDToUserName = (string sdd) =>
                {
                    try
                    {
                        return new SecurityIdentifier(sdd)
                            .Translate(typeof(NTAccount))
                            .ToString()
                            .Split('\\')[1];
                    }
                    catch
                    {
                        return null;
                    }
                };

                return QuaroMex.Lib.AdminUsers.DoesUserSessionExist(
                    Core.GetCore().Sessions.GetAllWithUsers,
                    SIDToUserName,
                    sid
                );
            };

            GeneratePassword = () => passwordGenerator.Generate(127);

            GetDomain = () => domain;

            Hide = (userName) => QuaroMex.Lib.AdminUsers.Hide(userName);
        }
    }
}
