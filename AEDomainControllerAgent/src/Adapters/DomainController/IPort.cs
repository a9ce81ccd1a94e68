/*
 * Declares the directory operations for managing user accounts: group membership, account
 * creation, password and organizational-unit changes, deletion, and a queue of pending removals.
 * Every mutating call reports its outcome as a bool, and ListRemovalQueue returns the queued
 * entries as QueuedRemoval objects.
 */
using System.Collections.Generic;
using AEDomainControllerAgent.Entities;

namespace AEDomainControllerAgent.Adapters.DomainController
{
    interface IPort
    {
        // Membership management
        bool AddUserToGroups(string userName, string organizationalUnit, List<string> domainGroups);
        /// <summary>
        /// Unlike AddUserToGroups, this takes the user's distinguished name rather than a user
        /// name, and a single group.
        /// </summary>
        bool AddUserToGroup(string distinguishedNameOfUser, string organizationalUnit, string groupName);

        // User lifecycle
        bool AssignUserToOrganizationalUnit(string userName, string organizationalUnit);
        bool ChangeUserPassword(string userName, string password, string organizationalUnit);
        bool CreateUser(string userName, string password);
        bool DeleteUser(string userName);
        bool RemoveUserFromGroups(string userName);

        // Removal queue
        bool EnsureRemovalQueueGroup();
        bool AddToRemovalQueue(string userName);
        bool RemoveFromRemovalQueue(string userName);
        List<QueuedRemoval> ListRemovalQueue();
    }
}
