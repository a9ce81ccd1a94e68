/*
 * Holds the technician-mode flag and session under one lock, with a generation counter bumped on
 * every change. Enable validates a grant outside the lock, through an offline policy or a server
 * lookup, then commits only if no change happened meanwhile, so a concurrent Disable or SetSession
 * wins. Every change invokes its log and publish callbacks inside the lock and swallows their
 * failures. Handlers let readers or the launcher query status, while only the launcher may enable
 * or disable.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaroMex.Entities;
using QuaroMex.Entities.AgentIpc;
using QuaroMex.Lib;
using QuaroMex.Lib.AgentIpc;

namespace TalroNia.Lib
{
    /// <summary>
    /// Owns the agent's technician-mode state; accepted changes are logged
    /// and published.
    /// </summary>
    public sealed class TechnicianModeAuthority
    {
        private readonly Func<string, TechnicianModeSession> getServerSession;
        private readonly Action<bool, string> logChanged;
        private readonly Action<bool> publishEnabled;
        private readonly Action<TechnicianModeSession> publishSession;
        private readonly Func<DateTime> utcNow;
        private readonly object sync = new object();
        private bool enabled;
        private TechnicianModeSession session;
        /// <summary>
        /// Incremented by SetEnabled and SetSession, and compared by Enable to detect changes made
        /// while it was validating.
        /// </summary>
        private int generation;

        /// <summary>
        /// Creates the authority with its server lookup, logging and publishing
        /// side effects supplied by the caller.
        /// </summary>
        public TechnicianModeAuthority(Func<string, TechnicianModeSession> getServerSession,
            Action<bool, string> logChanged,
            Action<bool> publishEnabled,
            Action<TechnicianModeSession> publishSession,
            Func<DateTime> utcNow = null)
        {
            this.getServerSession = getServerSession;
            this.logChanged = logChanged;
            this.publishEnabled = publishEnabled;
            this.publishSession = publishSession;
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Each getter returns a snapshot taken under the lock.
        /// </summary>
        public bool IsEnabled { get { lock (sync) return enabled; } }
        public TechnicianModeSession Session { get { lock (sync) return session; } }
        public TechnicianModeStatus Status
        {
            get
            {
                lock (sync)
                    return new TechnicianModeStatus { Enabled = enabled, Session = session };
            }
        }

        /// <summary>
        /// The state changes even when logging or publishing throws; publishing under the lock
        /// keeps notifications in the order of the changes.
        /// </summary>
        public void SetEnabled(bool value, string changedBy)
        {
            lock (sync)
            {
                try { logChanged(value, changedBy); } catch(System.Exception) { } enabled = value;
                generation++;
                try { publishEnabled(value); } catch (Exception) { }
            }
        }

        public void SetSession(TechnicianModeSession value)
        {
            lock (sync)
            {
                session = value;
                generation++;
                try { publishSession(value); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Enable runs on the thread pool because Confirm may perform a server lookup.
        /// </summary>
        public void RegisterHandlers(AgentRequestDispatcher dispatcher,
            Func<AgentCaller, bool> reader, Func<AgentCaller, bool> launcher)
        {
            dispatcher.Register<TechnicianModeQuery, TechnicianModeStatus>(
                TechnicianModeOperations.GetStatus,
                TechnicianModeOperations.RequestTimeout,
                caller => reader(caller) || launcher(caller),
                _ => true, (caller, request, token) =>
                    Task.FromResult(Status));
            dispatcher.Register<TechnicianModeGrant, bool>(
                TechnicianModeOperations.Enable,
                TechnicianModeOperations.EnableTimeout, launcher, g => IsValid(g) &&
                    g.Session != null,
                (caller, request, token) => Task.Run(() => Enable(request, token), token));
            dispatcher.Register<TechnicianModeChange, bool>(
                TechnicianModeOperations.Disable,
                TechnicianModeOperations.RequestTimeout, launcher, IsValid,
                (caller, request, token) => Task.FromResult(Disable(request)));
        }

        /// <summary>
        /// ChangedBy must be non-blank, at most 64 characters and without control characters, since
        /// it reaches logChanged.
        /// </summary>
        private static bool IsValid(TechnicianModeChange change) =>
            !string.IsNullOrWhiteSpace(change.ChangedBy) &&
            change.ChangedBy.Length <= 64 &&
            !change.ChangedBy.Any(char.IsControl);

        /// <summary>
        /// Authenticates or accepts a grant only while the authority generation
        /// remains unchanged, then publishes the resulting state.
        /// </summary>
        public bool Enable(TechnicianModeGrant grant, CancellationToken cancellation)
        {
            int startedAt;
            // Captured before validation so a change made during a slow server lookup can be
            // detected.
            lock (sync) startedAt = generation;
            var authenticated = TechnicianModeSessionPolicy.IsOfflineGrant(grant.Session)
                ? TechnicianModeSessionPolicy.CreateOfflineGrant(utcNow())
                : Confirm(grant.Session.Id);
            if (authenticated == null) return false;
            lock (sync)
            {
                cancellation.ThrowIfCancellationRequested();
                // For example, Enable reads generation 4, Disable meanwhile raises it to 6, and
                // the grant is dropped with false.
                if (generation != startedAt) return false;
                // The lock is reentrant, so both setters run inside this section and no other
                // change can come between them.
                SetSession(authenticated);
                SetEnabled(true, grant.ChangedBy);
            }
            return true;
        }

        /// <summary>
        /// Returns the server's session only for a matching id in the authenticated state (any
        /// letter case); a blank id returns null without a lookup.
        /// </summary>
        private TechnicianModeSession Confirm(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            var server = getServerSession(id);
            return server != null && server.Id == id &&
                string.Equals(server.State, "authenticated",
                    StringComparison.OrdinalIgnoreCase) ? server : null;
        }

        /// <summary>
        /// Always returns true; disabling is logged and published before the session is cleared.
        /// </summary>
        public bool Disable(TechnicianModeChange change)
        {
            lock (sync)
            {
                SetEnabled(false, change.ChangedBy);
                SetSession(null);
            }
            return true;
        }
    }
}
