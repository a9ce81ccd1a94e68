/*
 * Sets the password of a local account on this machine through the ADSI WinNT provider.
 */
using System;
using System.DirectoryServices;
using System.Security;

namespace QuaroMex.Adapters.UserManagement
{
    public class DirectoryEntryUserManagement : IPort
    {
        public void ChangePassword(string username, string password)
        {
            var directoryEntry = new DirectoryEntry($"WinNT://{Environment.MachineName},computer");            
            var userEntry = directoryEntry.Children.Find(username, "user");
            // When no user entry is returned, the method does nothing and reports nothing.
            if (userEntry != null)
            {
                userEntry.Invoke("SetPassword", password);
                userEntry.CommitChanges();
            }            
        }
    }
}
