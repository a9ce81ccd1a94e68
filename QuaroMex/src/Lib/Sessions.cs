using QuaroMex.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaroMex.Lib
{
    /// <summary>
    /// Queries over the session list. Each takes the enumerator, not its result, so every call
    /// reads the sessions afresh.
    /// </summary>
    public static class Sessions
    {
        public static List<Session> GetAll(Func<List<Session>> getAllWithUsers)
        {
            return getAllWithUsers();
        }

        public static List<int> GetAllIds(Func<List<Session>> getAllWithUsers)
        {
            return getAllWithUsers().Select(session => session.Id).ToList();
        }

        /// <summary>
        /// Status holds the connection state's name, so "Active" is a session in use at a console
        /// or remote desktop.
        /// </summary>
        public static List<Session> GetAllActive(Func<List<Session>> getAllWithUsers)
        {
            return getAllWithUsers().Where(session => session.Status == "Active").ToList();
        }

        public static List<int> GetAllActiveIds(Func<List<Session>> getAllWithUsers)
        {
            return GetAllActive(getAllWithUsers).Select(session => session.Id).ToList();
        }

        public static List<int> GetAllDisconnectedIds(Func<List<Session>> getAllWithUsers)
        {
            return getAllWithUsers().Where(session => session.Status == "Disconnected").Select(session => session.Id).ToList();
        }

        public static Session GetForCurrentProcess(Func<Session> getForCurrentProcess)
        {
            return getForCurrentProcess();
        }
    }
}
