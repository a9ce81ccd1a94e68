using System;
using System.Security.Principal;

namespace TalroNia.Lib
{
    /// <summary>
    /// Looks up local accounts and groups of this computer (the WinNT container) by name, or
    /// accounts by SID.
    /// </summary>
    public static class AccountAuthority
    {
        public sealed class Account
        {
            public string Name { get; set; }
            public string Sid { get; set; }
        }

        /// <summary>
        /// Null, after logging why, when the account is not found.
        /// </summary>
        public static Account FindInContainer(string name, Action<string> log)
        {
            try
            {
                using (var root = new System.DirectoryServices.DirectoryEntry("WinNT://" + Environment.MachineName + ",computer"))
                using (var user = root.Children.Find(name))
                {
                    var sid = new SecurityIdentifier((byte[])user.Properties["objectSid"].Value, 0);
                    return new Account { Name = name, Sid = sid.Value };
                }
            }
            catch (Exception ex)
            {
                log("Account [" + name + "] not found (" + ex.GetType().Name + ").");
                return null;
            }
        }

        /// <summary>
        /// Null when the SID does not translate to an account of this computer.
        /// </summary>
        public static Account FindBySid(string sid)
        {
            try
            {
                var name = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).ToString();
                return new Account { Name = name.Substring(name.IndexOf('\\') + 1), Sid = sid };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
