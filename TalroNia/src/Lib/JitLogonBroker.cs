/*
 * Hands a prepared logon credential from a background preparation step to a session's credential
 * provider, with a separately launched process supplying the approval in between. A provider calls
 * WaitForLogonAsync, which reuses its session's unsubmitted attempt or creates one and starts
 * RunAsync. RunAsync launches the launcher, waits for ReportAuthentication, prepares a credential
 * and marks it Prepared, after which the provider takes it once through Collect and the attempt
 * becomes a Submitted handoff. TakeLogonRequest later consumes that handoff when the session signs
 * in. All attempt state lives in one dictionary guarded by sync, a one-second timer sweeps dead
 * attempts, and Remove is the shared teardown path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaroMex.Entities;
using QuaroMex.Entities.AgentIpc;
using QuaroMex.Lib.AgentIpc;

namespace TalroNia.Lib
{
    /// <summary>
    /// Mediates a bounded handoff between a session's credential provider
    /// and its elevated launcher.
    /// </summary>
    public sealed class JitLogonBroker : IDisposable
    {
        /// <summary>
        /// Per-attempt state, changed under the broker's sync lock; the two completion sources let
        /// background and request code wait without holding the lock.
        /// </summary>
        private sealed class Attempt
        {
            /// <summary>
            /// Dictionary key, and RunAsync rejects any prepared credential whose AttemptId differs
            /// from it.
            /// </summary>
            public Guid Id = Guid.NewGuid();
            public AgentCaller Provider;
            public AgentCaller Launcher;
            /// <summary>
            /// Guards against calling close twice, since both RunAsync's finally block and Remove
            /// call CloseLauncher.
            /// </summary>
            public bool LauncherClosed;
            /// <summary>
            /// Moves from Waiting to Prepared in RunAsync and from Prepared to Submitted in
            /// Collect, or to Failed when RunAsync throws while the attempt is still registered.
            /// </summary>
            public JitLogonPhase Phase = JitLogonPhase.Waiting;
            /// <summary>
            /// Remove cancels this token, so a Prepare call still in progress sees cancellation.
            /// </summary>
            public readonly CancellationTokenSource Lifetime = new CancellationTokenSource();
            /// <summary>
            /// Completed by ReportAuthentication inside the lock; asynchronous continuations keep
            /// RunAsync from resuming on that thread while the lock is held, and Remove cancels it
            /// to abort a waiting RunAsync.
            /// </summary>
            public readonly TaskCompletionSource<JitLogonAuthentication> Approval =
                new TaskCompletionSource<JitLogonAuthentication>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Set in RunAsync's finally block and canceled by Remove; WaitForLogonAsync returns or
            /// throws on whichever comes first.
            /// </summary>
            public readonly TaskCompletionSource<bool> Finished =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            public JitLogonStart Parameters;
            public JitLogonAuthentication Authentication;
            public JitLogonCredential Credential;
            /// <summary>
            /// A non-null value marks the attempt as a handoff; it outlives Credential, which
            /// Collect clears.
            /// </summary>
            public string SubmittedUserSid;
            public string Error;
            /// <summary>
            /// Starts at Lifetime from creation and is reset to HandoffLifetime by Collect; any
            /// time at or before now makes the attempt inactive.
            /// </summary>
            public DateTime Expires;
        }

        /// <summary>
        /// Read and written only under sync; WaitForLogonAsync refuses to add a 65th entry.
        /// </summary>
        private readonly Dictionary<Guid, Attempt> attempts = new Dictionary<Guid, Attempt>();
        private readonly Func<AgentCaller, Guid, AgentCaller> launch;
        private readonly Action<AgentCaller> close;
        private readonly Func<AgentCaller, bool> hasExited;
        private readonly Func<IJitLogonPreparation> createPreparation;
        private readonly Func<DateTime> utcNow;
        private readonly Action<string> log;
        private readonly object sync = new object();
        private readonly Timer timer;
        private bool disposed;

        /// <summary>
        /// Initializes the broker with the launcher start, close and exit-check
        /// primitives and the credential preparation factory.
        /// </summary>
        public JitLogonBroker(
            Func<AgentCaller, Guid, AgentCaller> launch,
            Action<AgentCaller> close,
            Func<AgentCaller, bool> hasExited,
            Func<IJitLogonPreparation> createPreparation,
            Func<DateTime> utcNow = null,
            Action<string> log = null)
        {
            this.launch = launch;
            this.close = close;
            this.hasExited = hasExited;
            this.createPreparation = createPreparation;
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
            this.log = log ?? (_ => { });
            // Sweeps every 1000 ms, the first time one second after construction.
            timer = new Timer(_ => Sweep(), null, 1000, 1000);
        }

        void Log(string message)
        {
            // Logger failures are swallowed so logging inside a locked section cannot abort a
            // state change.
            try { log(message); } catch (System.Exception) { }
        }

        /// <summary>
        /// The provider predicate admits WaitForLogon, Collect and Cancel, and the launcher
        /// predicate admits GetParameters and ReportAuthentication; WaitForLogon gets the attempt
        /// lifetime as its timeout because it blocks until the attempt finishes.
        /// </summary>
        public void RegisterHandlers(AgentRequestDispatcher dispatcher,
            Func<AgentCaller, bool> provider, Func<AgentCaller, bool> launcher)
        {
            dispatcher.Register<JitLogonWait, JitLogonStatus>(
                JitLogonOperations.WaitForLogon,
                JitLogonOperations.Lifetime, provider, _ => true, WaitForLogonAsync);
            dispatcher.Register<JitLogonAttempt, JitLogonCredential>(
                JitLogonOperations.Collect,
                JitLogonOperations.RequestTimeout, provider, ValidAttempt,
                (caller, request, token) => Task.FromResult(
                    Collect(caller, request)));
            dispatcher.Register<JitLogonAttempt, JitLogonStart>(
                JitLogonOperations.GetParameters,
                JitLogonOperations.RequestTimeout, launcher, ValidAttempt,
                (caller, request, token) => Task.FromResult(
                    GetParameters(caller, request)));
            // The request id must be non-blank, at most 128 characters and free of control
            // characters, because TakeLogonRequest later returns it.
            dispatcher.Register<JitLogonAuthentication, bool>(
                JitLogonOperations.ReportAuthentication,
                JitLogonOperations.RequestTimeout, launcher,
                p => ValidAttempt(p) && !string.IsNullOrWhiteSpace(p.RequestId) &&
                    p.RequestId.Length <= 128 &&
                    !p.RequestId.Any(System.Char.IsControl),
                (caller, request, token) => Task.FromResult(
                    ReportAuthentication(caller, request)));
            dispatcher.Register<JitLogonAttempt, bool>(
                JitLogonOperations.Cancel,
                JitLogonOperations.RequestTimeout, provider, ValidAttempt,
                (caller, request, token) => Task.FromResult(
                    Cancel(caller, request)));
        }

        /// <summary>
        /// Returns the attempt's final phase once RunAsync ends, or Unavailable at once when no
        /// attempt exists and StartIfMissing is false.
        /// </summary>
        public async Task<JitLogonStatus> WaitForLogonAsync(AgentCaller caller,
            JitLogonWait request, CancellationToken cancellation)
        {
            Attempt attempt;
            lock (sync)
            {
                cancellation.ThrowIfCancellationRequested();
                if (disposed) throw new ObjectDisposedException("JitLogonBroker");
                // Sweeping first keeps an expired or orphaned attempt from being reused or counted
                // toward the cap.
                SweepLocked();
                // Submitted attempts are skipped, so a new attempt can start while an earlier
                // handoff is still pending.
                attempt = attempts.Values.FirstOrDefault(candidate =>
                    candidate.Provider.SessionId == caller.SessionId &&
                    candidate.Phase != JitLogonPhase.Submitted);
                if (attempt == null)
                {
                    if (!request.StartIfMissing)
                        return new JitLogonStatus { Phase = JitLogonPhase.Unavailable };
                    if (attempts.Count >= 64)
                        throw new System.InvalidOperationException(
                            "Too many JIT attempts.");
                    attempt = new Attempt { Provider = caller,
                        Expires = utcNow() + JitLogonOperations.Lifetime };
                    attempts.Add(attempt.Id, attempt);
                    // Started without awaiting; RunAsync catches its own exceptions and blocks on
                    // the lock until this section exits.
                    _ = Task.Run(() => RunAsync(attempt));
                }
                else if (!SameProcess(caller, attempt.Provider))
                    throw new System.UnauthorizedAccessException();
            }
            var disconnected = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellation.Register(() => disconnected.TrySetCanceled()))
            {
                // The outer await picks the first task to finish; the inner await rethrows, so an
                // attempt removed through Remove surfaces as a cancellation to the caller.
                await (await Task.WhenAny(attempt.Finished.Task,
                    disconnected.Task).ConfigureAwait(false)).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
            }
            lock (sync)
            {
                // The attempt may have expired or been removed while waiting, in which case this
                // throws instead of reporting a stale phase.
                RequireProvider(caller, attempt.Id);
                return new JitLogonStatus { AttemptId = attempt.Id,
                    Phase = attempt.Phase, Error = attempt.Error };
            }
        }

        /// <summary>
        /// Runs one attempt from launch to Prepared or Failed; every exit path closes the launcher
        /// and releases WaitForLogonAsync.
        /// </summary>
        private async Task RunAsync(Attempt attempt)
        {
            JitLogonCredential credential = null;
            try
            {
                using (var preparation = createPreparation())
                {
                    var parameters = preparation.Start(attempt.Id);
                    lock (sync)
                    {
                        // Launching only while the attempt is still registered, and under the
                        // lock, means Launcher is set before any launcher request can be
                        // authorized against it.
                        RequireAttempt(attempt.Id);
                        attempt.Parameters = parameters;
                        attempt.Launcher = launch(attempt.Provider, attempt.Id);
                        // The launched process must run as LocalSystem in the provider's session;
                        // otherwise the catch marks the attempt Failed and the finally closes it.
                        if (attempt.Launcher == null ||
                            attempt.Launcher.SessionId != attempt.Provider.SessionId ||
                            !attempt.Launcher.IsLocalSystem)
                            throw new InvalidOperationException(
                                "JIT launcher did not start in the requested session.");
                    }
                    // Throws if Remove cancels Approval first.
                    var authentication = await attempt.Approval.Task.ConfigureAwait(false);
                    credential = preparation.Prepare(authentication,
                        attempt.Lifetime.Token);
                    // Accepts only SIDs of the form S-1-5-21 followed by four numeric parts, at
                    // most 184 characters: S-1-5-21-1-2-3-1001 passes, while S-1-5-18 fails.
                    if (credential == null || !credential.IsComplete() ||
                        credential.AttemptId != attempt.Id ||
                        credential.UserSid.Length > 184 ||
                        !System.Text.RegularExpressions.Regex.IsMatch(
                            credential.UserSid, @"^S-1-5-21-\d+-\d+-\d+-\d+$"))
                        throw new InvalidOperationException(
                            "Invalid prepared JIT credential.");
                    lock (sync)
                    {
                        // If the attempt was removed during Prepare this throws, and the finally
                        // wipes the still-local password.
                        RequireAttempt(attempt.Id);
                        attempt.Credential = credential;
                        // Ownership passes to the attempt, so the finally must not wipe this
                        // credential's password.
                        credential = null;
                        attempt.Phase = JitLogonPhase.Prepared;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type is logged.
                Log($"JIT attempt {attempt.Id:N} ended ({ex.GetType().Name}).");
                lock (sync)
                {
                    // Remove may already have completed this task's source when
                    // its session disconnected or the requester timed out.
                    if (attempts.ContainsKey(attempt.Id))
                    {
                        ClearCredential(attempt);
                        attempt.Phase = JitLogonPhase.Failed;
                        // Only a JitLogonPreparationException message is reported to the provider;
                        // any other failure leaves Error null.
                        attempt.Error = ex is JitLogonPreparationException
                            ? ex.Message : null;
                    }
                }
            }
            finally
            {
                // Wipes a credential that failed validation or was never stored on the attempt.
                if (credential != null) credential.Password = null;
                lock (sync)
                {
                    // The launcher's role ends here whatever the outcome; if Remove already
                    // canceled Finished, TrySetResult does nothing.
                    attempt.Parameters = null;
                    CloseLauncher(attempt);
                    attempt.Finished.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// Available to the launching process only between launch and its authentication report.
        /// </summary>
        public JitLogonStart GetParameters(AgentCaller caller, JitLogonAttempt request)
        {
            lock (sync)
            {
                var attempt = RequireLauncher(caller, request.AttemptId);
                if (attempt.Parameters == null || attempt.Authentication != null)
                    throw new InvalidOperationException(
                        "JIT parameters are no longer available.");
                return attempt.Parameters;
            }
        }

        /// <summary>
        /// Only the first report counts; later ones return false. Clearing Parameters makes further
        /// GetParameters calls fail.
        /// </summary>
        public bool ReportAuthentication(AgentCaller caller,
            JitLogonAuthentication request)
        {
            lock (sync)
            {
                var attempt = RequireLauncher(caller, request.AttemptId);
                if (attempt.Authentication != null) return false;
                attempt.Authentication = request;
                attempt.Parameters = null;
                return attempt.Approval.TrySetResult(request);
            }
        }

        /// <summary>
        /// Returns the prepared credential once to the provider that owns the attempt and keeps the
        /// attempt as a Submitted handoff with the shorter HandoffLifetime expiry.
        /// </summary>
        public JitLogonCredential Collect(AgentCaller caller, JitLogonAttempt request)
        {
            lock (sync)
            {
                var attempt = RequireProvider(caller, request.AttemptId);
                if (attempt.Phase != JitLogonPhase.Prepared ||
                    attempt.Credential == null)
                    throw new InvalidOperationException(
                        "JIT credential is not available.");
                var credential = attempt.Credential;
                attempt.Credential = null;
                attempt.SubmittedUserSid = credential.UserSid;
                attempt.Phase = JitLogonPhase.Submitted;
                attempt.Expires = utcNow() + JitLogonOperations.HandoffLifetime;
                // Other Submitted handoffs in the same session are dropped, so the newest collect
                // replaces earlier ones; ToArray lets Remove change the dictionary during the
                // loop.
                foreach (var stale in attempts.Values.ToArray().Where(candidate =>
                    candidate != attempt &&
                    candidate.Phase == JitLogonPhase.Submitted &&
                    candidate.Provider.SessionId == attempt.Provider.SessionId))
                {
                    Log($"JIT attempt {stale.Id:N}: handoff replaced by attempt {attempt.Id:N} in session {attempt.Provider.SessionId}.");
                    Remove(stale.Id);
                }
                return credential;
            }
        }

        /// <summary>
        /// Consumes the provider's handoff for one session's logon and returns
        /// the request id only when the account that signed in matches the
        /// submitted SID and did not authenticate offline.
        /// </summary>
        public string TakeLogonRequest(int sessionId, string userSid)
        {
            lock (sync)
            {
                SweepLocked();
                // Takes the first submitted handoff for the session.
                var attempt = attempts.Values.FirstOrDefault(a =>
                    a.Provider.SessionId == sessionId && a.SubmittedUserSid != null);
                if (attempt == null)
                {
                    Log($"JIT session {sessionId}: no submitted logon handoff remains; technician mode will not start.");
                    return null;
                }
                bool resolved = !string.IsNullOrEmpty(userSid);
                bool match = resolved && string.Equals(userSid,
                    attempt.SubmittedUserSid, StringComparison.Ordinal);
                // For example, a matching SID with Offline false yields the stored request id,
                // while a matching SID with Offline true yields null.
                string requestId = match && !attempt.Authentication.Offline
                    ? attempt.Authentication.RequestId
                    : null;
                if (requestId == null)
                {
                    string reason = !resolved ? "the account that signed in could not be resolved to a SID"
                        : match ? "authenticated offline"
                        : "a different account signed in";
                    Log($"JIT attempt {attempt.Id:N}: handoff discarded in session {sessionId} ({reason}).");
                }
                // The handoff is consumed whether or not it matched, so only the first logon after
                // a collect can use it.
                Remove(attempt.Id);
                return requestId;
            }
        }

        public bool HasPendingLogon(int sessionId)
        {
            lock (sync)
            {
                // Checks expiry directly instead of sweeping.
                return attempts.Values.Any(a => a.Provider.SessionId == sessionId &&
                    a.SubmittedUserSid != null && a.Expires > utcNow());
            }
        }

        /// <summary>
        /// Reports whether a live attempt has been approved and is still waiting,
        /// holds a prepared credential for the account, or has a submitted
        /// handoff waiting on that account's logon.
        /// </summary>
        public bool HoldsUser(string userSid)
        {
            lock (sync)
            {
                return attempts.Values.Any(a => a.Expires > utcNow() &&
                    ((a.Phase == JitLogonPhase.Waiting && a.Authentication != null) ||
                     (a.Phase == JitLogonPhase.Prepared && a.Credential?.UserSid == userSid) ||
                     (a.Phase == JitLogonPhase.Submitted && a.SubmittedUserSid == userSid)));
            }
        }

        /// <summary>
        /// Returns false rather than throwing for an unknown attempt or a caller that is not its
        /// provider; Submitted attempts can be canceled too.
        /// </summary>
        public bool Cancel(AgentCaller caller, JitLogonAttempt request)
        {
            lock (sync)
            {
                if (!attempts.TryGetValue(request.AttemptId, out var attempt) ||
                    !SameProcess(caller, attempt.Provider)) return false;
                Remove(request.AttemptId);
                return true;
            }
        }

        /// <summary>
        /// Callers hold sync; throws unless the attempt is active and the caller is the process
        /// that created it.
        /// </summary>
        private Attempt RequireProvider(AgentCaller caller, Guid id)
        {
            var attempt = RequireAttempt(id);
            if (!SameProcess(caller, attempt.Provider))
                throw new UnauthorizedAccessException();
            return attempt;
        }

        /// <summary>
        /// Callers hold sync; before launch Launcher is null, so SameProcess fails and the request
        /// is refused.
        /// </summary>
        private Attempt RequireLauncher(AgentCaller caller, Guid id)
        {
            var attempt = RequireAttempt(id);
            if (!SameProcess(caller, attempt.Launcher))
                throw new UnauthorizedAccessException();
            return attempt;
        }

        private Attempt RequireAttempt(Guid id)
        {
            // An expired attempt is treated as missing even before a sweep removes it.
            if (disposed || !attempts.TryGetValue(id, out var attempt) ||
                attempt.Expires <= utcNow())
                throw new InvalidOperationException(
                    "JIT attempt is no longer active.");
            return attempt;
        }

        /// <summary>
        /// Process id together with start time keeps a reused process id from matching; either side
        /// null never matches.
        /// </summary>
        private static bool SameProcess(AgentCaller first, AgentCaller second) =>
            first != null && second != null && first.ProcessId == second.ProcessId &&
            first.ProcessStartTimeUtcTicks == second.ProcessStartTimeUtcTicks &&
            first.SessionId == second.SessionId &&
            first.UserSid == second.UserSid &&
            string.Equals(first.ExecutablePath, second.ExecutablePath,
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Rejects only the empty GUID.
        /// </summary>
        private static bool ValidAttempt(JitLogonAttempt request) =>
            request.AttemptId != Guid.Empty;

        public void Sweep()
        {
            lock (sync) SweepLocked();
        }

        /// <summary>
        /// Drops attempts that expired, whose provider exited before submission, or whose launcher
        /// exited before reporting authentication; after submission a provider exit no longer
        /// matters.
        /// </summary>
        private void SweepLocked()
        {
            foreach (var attempt in attempts.Values.ToArray())
            {
                string reason =
                    attempt.Expires <= utcNow() ? (attempt.SubmittedUserSid != null
                        ? "the logon handoff expired" : "the attempt expired") :
                    attempt.SubmittedUserSid == null && hasExited(attempt.Provider) ? "the credential provider exited" :
                    attempt.Authentication == null && attempt.Launcher != null && hasExited(attempt.Launcher) ? "the launcher exited" : null;
                if (reason != null)
                {
                    Log($"JIT attempt {attempt.Id:N} dropped in session {attempt.Provider.SessionId}: {reason}.");
                    Remove(attempt.Id);
                }
            }
        }

        /// <summary>
        /// Nulls the password before dropping the reference.
        /// </summary>
        private static void ClearCredential(Attempt attempt)
        {
            if (attempt.Credential != null) attempt.Credential.Password = null;
            attempt.Credential = null;
        }

        private void CloseLauncher(Attempt attempt)
        {
            if (attempt.Launcher == null || attempt.LauncherClosed) return;
            attempt.LauncherClosed = true;
            // Close failures are ignored so teardown continues.
            try { close(attempt.Launcher); } catch (Exception) { }
        }

        /// <summary>
        /// Shared teardown, and a no-op for unknown ids; removing the entry first makes
        /// RequireAttempt fail, and canceling both completion sources wakes RunAsync and any
        /// waiting WaitForLogonAsync.
        /// </summary>
        private void Remove(Guid id)
        {
            if (!attempts.TryGetValue(id, out var attempt)) return;
            attempts.Remove(id);
            attempt.Lifetime.Cancel();
            attempt.Lifetime.Dispose();
            attempt.Approval.TrySetCanceled();
            attempt.Finished.TrySetCanceled();
            attempt.Parameters = null;
            attempt.Authentication = null;
            ClearCredential(attempt);
            CloseLauncher(attempt);
        }

        /// <summary>
        /// Sets disposed before removing attempts, so waiters woken by Remove and later requests
        /// both see the broker as closed.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                timer.Dispose();
                foreach (var id in attempts.Keys.ToArray()) Remove(id);
            }
        }
    }
}
