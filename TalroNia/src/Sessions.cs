/*
 * Lists and looks up Windows sessions through the Cassia sessions adapter. GetAllWithUsers queries
 * the adapter, and the other list delegates hand the QuaroMex.Lib.Sessions helpers a delegate that
 * does the same. GetById goes straight to the adapter.
 */
using QuaroMex.Entities;
using System;
using System.Collections.Generic;

namespace TalroNia
{
    public class Sessions
    {
        public Func<List<int>> GetAllIds;
        public Func<List<Session>> GetAllActive;
        public Func<List<int>> GetAllActiveIds;
        public Func<List<int>> GetAllDisconnectedIds;
        public Func<List<Session>> GetAll;
        public Func<List<Session>> GetAllWithUsers;
        public Func<int, Session> GetById;

        public Sessions() {
            var sessionsManager = new QuaroMex.Adapters.Sessions.Cassia();

            GetAllWithUsers = () => { return sessionsManager.GetAllWithUsers(); };

            // Each lambda reads the GetAllWithUsers field when it runs, so every query enumerates
            // sessions afresh, and reassigning GetAllWithUsers also changes what these delegates
            // use.
            GetAllIds = () => { return QuaroMex.Lib.Sessions.GetAllIds(GetAllWithUsers); };
            GetAllActive = () => { return QuaroMex.Lib.Sessions.GetAllActive(GetAllWithUsers); };
            GetAllActiveIds = () => { return QuaroMex.Lib.Sessions.GetAllActiveIds(GetAllWithUsers); };
            GetAllDisconnectedIds = () => { return QuaroMex.Lib.Sessions.GetAllDisconnectedIds(GetAllWithUsers); };
            GetAll = () => { return QuaroMex.Lib.Sessions.GetAll(GetAllWithUsers); };
            GetById = (sessionId) => { return sessionsManager.GetById(sessionId); };
        }
    }
}
