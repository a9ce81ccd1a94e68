/*
 * Lists sessions with their users by delegating to one Cassia adapter created per instance.
 */
using QuaroMex.Adapters.Sessions;
using QuaroMex.Entities;
using System;
using System.Collections.Generic;

namespace BradeLio
{
    public class Sessions
    {
        public Func<List<Session>> GetAllWithUsers;

        public Sessions()
        {
            Cassia sessionsManager = new Cassia();

            GetAllWithUsers = () => sessionsManager.GetAllWithUsers();
        }
    }
}
