/*
 * Reads Windows terminal-services sessions on the local machine through the Cassia library and
 * copies each one into a QuaroMex Session entity. Every query opens the local server, reads and
 * maps the sessions, then closes it. The two convenience methods build on GetAllSessions and
 * GetById.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace QuaroMex.Adapters.Sessions
{
    public class Cassia : IPort
    {
        /// <summary>
        /// One manager instance is shared by all instances of this class, and each call gets its
        /// own server handle from it.
        /// </summary>
        private static readonly global::Cassia.ITerminalServicesManager manager = new global::Cassia.TerminalServicesManager();

        public List<QuaroMex.Entities.Session> GetAllSessions()
        {
            var sessions = new List<QuaroMex.Entities.Session>();

            global::Cassia.ITerminalServer server = manager.GetLocalServer();
            server.Open();
            var serverSessions = server.GetSessions();

            foreach (var item in serverSessions)
            {
                QuaroMex.Entities.Session session = new QuaroMex.Entities.Session()
                {
                    Id = item.SessionId,
                    UserName = item.UserName,
                    DomainName = item.DomainName,
                    Status = item.ConnectionState.ToString(),
                    WindowStationName = item.WindowStationName
                };
                sessions.Add(session);
            }
            server.Close();

            return sessions;
        }

        public QuaroMex.Entities.Session GetById(int Id)
        {
            global::Cassia.ITerminalServer server = manager.GetLocalServer();
            server.Open();
            var serverSession = server.GetSession(Id);

            QuaroMex.Entities.Session session = new QuaroMex.Entities.Session();
            session.Id = serverSession.SessionId;
            session.UserName = serverSession.UserName;
            session.DomainName = serverSession.DomainName;
            // Status holds the name of the ConnectionState enum value, not its number.
            session.Status = serverSession.ConnectionState.ToString();
            session.WindowStationName = serverSession.WindowStationName;

            server.Close();
            return session;
        }

        /// <summary>
        /// The sessions that have a user logged on.
        /// </summary>
        public List<QuaroMex.Entities.Session> GetAllWithUsers()
        {
            // This runs a full GetAllSessions call, so it opens and closes the server once per
            // call.
            return GetAllSessions().Where(session => !string.IsNullOrEmpty(session.UserName)).ToList();
        }

        /// <summary>
        /// The session this process runs in.
        /// </summary>
        public QuaroMex.Entities.Session GetForCurrentProcess()
        {
            // Looks up the session by the Windows session id of the current process, and this also
            // opens and closes the server.
            return GetById(Process.GetCurrentProcess().SessionId);
        }
    }
}
