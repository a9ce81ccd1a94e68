// Stand-in for the terminal-services session library (not served by any package registry). It
// knows one session: the one this process runs in, with the user running it.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Cassia
{
    public enum ConnectionState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadowing,
        Disconnected,
        Idle,
        Listening,
        Reset,
        Down,
        Initializing
    }

    public interface ITerminalServicesSession
    {
        int SessionId { get; }
        string UserName { get; }
        string DomainName { get; }
        ConnectionState ConnectionState { get; }
        string WindowStationName { get; }
    }

    public interface ITerminalServer
    {
        void Open();
        void Close();
        IList<ITerminalServicesSession> GetSessions();
        ITerminalServicesSession GetSession(int sessionId);
    }

    public interface ITerminalServicesManager
    {
        ITerminalServer GetLocalServer();
    }

    public class TerminalServicesManager : ITerminalServicesManager
    {
        public ITerminalServer GetLocalServer() => new LocalServer();
    }

    internal class LocalServer : ITerminalServer
    {
        private bool open;

        public void Open() => open = true;

        public void Close() => open = false;

        public IList<ITerminalServicesSession> GetSessions()
        {
            if (!open)
                throw new InvalidOperationException("The server is not open.");
            return new List<ITerminalServicesSession> { CurrentSession.Read() };
        }

        public ITerminalServicesSession GetSession(int sessionId)
        {
            var session = GetSessions()[0];
            if (session.SessionId != sessionId)
                throw new ArgumentException($"No session with id {sessionId} on this machine.", nameof(sessionId));
            return session;
        }
    }

    internal class CurrentSession : ITerminalServicesSession
    {
        public int SessionId { get; private set; }
        public string UserName { get; private set; }
        public string DomainName { get; private set; }
        public ConnectionState ConnectionState { get; private set; }
        public string WindowStationName { get; private set; }

        internal static CurrentSession Read()
        {
            int sessionId;
            try
            {
                sessionId = Process.GetCurrentProcess().SessionId;
            }
            catch (Exception)
            {
                sessionId = 0;
            }
            return new CurrentSession
            {
                SessionId = sessionId,
                UserName = Environment.UserName,
                DomainName = Environment.UserDomainName,
                ConnectionState = ConnectionState.Active,
                WindowStationName = sessionId == 0 ? "Services" : "Console"
            };
        }
    }
}
