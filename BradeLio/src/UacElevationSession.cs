using System;
using System.Threading;
using System.Threading.Tasks;
using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Entities;

namespace BradeLio
{
    /// <summary>
    /// Mediates one UAC elevation handshake between LogonUI and the agent. The
    /// provider registers with the agent, waits for an approved credential, lets the
    /// host serialize it once, and reports the outcome back to the agent.
    /// Agent pipe I/O is never performed while the credential-state lock is held.
    /// </summary>
    public sealed class UacElevationSession : IDisposable
    {
        /// <summary>
        /// Moves only forward. Ready is the sole state from which the credential can be serialized,
        /// and Completed is reached exactly once, through Complete.
        /// </summary>
        private enum SubmissionState { AwaitingCredential, Ready, Serializing, Completed }

        private readonly IAgentPipeClient agent;
        private readonly Func<bool> notifyHost;
        private readonly Action<string> log;
        private readonly object sync = new object();
        /// <summary>
        /// Continuations run asynchronously, so SetResult under the lock never runs awaiting code
        /// inline while the lock is still held.
        /// </summary>
        private readonly TaskCompletionSource<UacElevationResult> completion =
            new TaskCompletionSource<UacElevationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// A fresh id per session lets the agent tell this prompt's registration and report apart
        /// from those of any other provider instance.
        /// </summary>
        private readonly Guid providerId = Guid.NewGuid();
        /// <summary>
        /// Starts counting at construction, not at Begin. Registration, retries and the
        /// serialization wait all share this one deadline.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource(UacElevationOperations.PromptLifetime);

        private SubmissionState state = SubmissionState.AwaitingCredential;
        private UacElevationApprovedCredential credential;
        private int begun;
        private int disposed;

        public UacElevationSession(IAgentPipeClient agent, Func<bool> notifyHost, Action<string> log)
        {
            this.agent = agent;
            this.notifyHost = notifyHost;
            this.log = log;
        }

        /// <summary>True once an approved credential is ready for serialization.</summary>
        public bool HasApprovedCredential
        {
            get { lock (sync) return state == SubmissionState.Ready; }
        }

        /// <summary>Registers with the agent, waits for an approved credential, and reports the result.</summary>
        public void Begin()
        {
            // Only the first call starts the handshake. Later calls do nothing, even after the
            // session has completed.
            if (Interlocked.Exchange(ref begun, 1) == 0)
            {
                // Fire and forget. RunAsync catches its own failures and disposes the session when
                // it ends.
                _ = RunAsync();
            }
        }

        /// <summary>
        /// Serialization callback supplied by the credential. It runs synchronously
        /// under the session lock and completes the session exactly once.
        /// </summary>
        public bool TrySerialize(Func<UacElevationApprovedCredential, bool> pack)
        {
            lock (sync)
            {
                // A second call, or a call made before the credential arrives or after rejection,
                // returns false without invoking pack.
                if (state != SubmissionState.Ready) return false;
                // Set before pack runs so that RejectCredential, which skips Serializing, cannot
                // complete the session underneath the callback.
                state = SubmissionState.Serializing;
                try
                {
                    // The credential is only valid inside pack. Complete clears the field right
                    // after, so pack must copy what it needs.
                    bool packed = pack(credential);
                    Complete(packed ? UacElevationResult.Handoff : UacElevationResult.Failed);
                    return packed;
                }
                catch
                {
                    // A throwing pack still completes the session as Failed, so the report in
                    // RunAsync is never left waiting.
                    Complete(UacElevationResult.Failed);
                    throw;
                }
            }
        }

        public void Dispose()
        {
            // Idempotent, since RunAsync's finally calls Dispose even when the owner has already
            // done so.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Rejects before cancelling, so that a pending credential is invalidated before the
            // lifetime token wakes the waiting loops.
            RejectCredential();
            lifetime.Cancel();
        }

        private async Task ReportAsync(Guid requestId, UacElevationResult result)
        {
            try
            {
                // Uses a fixed two-second bound and no cancellation token, because the lifetime
                // may already be cancelled by the time the result is reported.
                bool ok = await agent.RequestAsync<UacSerializationReport, bool>(
                    UacElevationOperations.ReportSerialization,
                    new UacSerializationReport { ProviderId = providerId, RequestId = requestId, Result = result },
                    TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
                WriteLog(ok
                    ? $"UAC request {requestId:N}: {result}."
                    : $"UAC request {requestId:N}: result was not recorded.");
            }
            catch (Exception ex)
            {
                WriteLog($"UAC result could not be reported ({ex.GetType().Name}).");
            }
        }

        private void WriteLog(string message)
        {
            // A throwing log delegate is swallowed here, so callers inside catch and finally
            // blocks cannot be derailed by it.
            try { log(message); }
            catch (Exception) { /* A log sink must never affect the UAC handshake. */ }
        }

        private void RejectCredential()
        {
            lock (sync)
            {
                // A serialization in progress owns the credential, and a completed session must
                // not call SetResult again, which would throw.
                if (state == SubmissionState.Serializing || state == SubmissionState.Completed) return;
                Complete(UacElevationResult.Failed);
            }
        }

        private void Complete(UacElevationResult result)
        {
            // Called with the session lock held. Do not call agent I/O here; only
            // invalidate the credential and publish the result.
            credential = null;
            state = SubmissionState.Completed;
            // Throws if the result is already set. Every caller first checks that state is not
            // Completed.
            completion.SetResult(result);
        }

        private async Task<UacElevationApprovedCredential> RegisterWithRetryAsync()
        {
            while (true)
            {
                try
                {
                    return await agent.RequestAsync<UacProviderRequest, UacElevationApprovedCredential>(
                        UacElevationOperations.WaitForCredential,
                        new UacProviderRequest { ProviderId = providerId },
                        UacElevationOperations.PromptLifetime,
                        lifetime.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (!lifetime.IsCancellationRequested)
                {
                    WriteLog($"UAC registration attempt failed ({ex.GetType().Name}); retrying.");
                    // Cancelling the lifetime during this delay throws and leaves the loop.
                    await Task.Delay(UacElevationOperations.ProviderRegistrationRetryInterval, lifetime.Token).ConfigureAwait(false);
                }
            }
        }

        private async Task RunAsync()
        {
            UacElevationApprovedCredential approved = null;
            Guid requestId = Guid.Empty;
            try
            {
                approved = await RegisterWithRetryAsync().ConfigureAwait(false);
                // Captured before validation so that even an incomplete credential with an id
                // still gets a Failed report in finally.
                requestId = approved?.RequestId ?? Guid.Empty;
                lock (sync)
                {
                    // The session was rejected or disposed while the agent request was in flight,
                    // so the late credential is dropped.
                    if (state == SubmissionState.Completed) return;
                    if (approved == null || !approved.IsComplete()) throw new InvalidOperationException("Agent returned an incomplete credential.");
                    credential = approved;
                    state = SubmissionState.Ready;
                }
                // Ownership now lies with the session field, and this local no longer refers to
                // the credential.
                approved = null;

                // If the host cannot be told to re-query, nothing will ever serialize, so the
                // session gives up at once.
                if (!notifyHost())
                {
                    RejectCredential();
                }

                // Bound a broken or missing host.
                await Task.WhenAny(completion.Task,
                    Task.Delay(UacElevationOperations.SerializationTimeout, lifetime.Token)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                WriteLog($"UAC handshake ended ({ex.GetType().Name}).");
            }
            finally
            {
                // Consume/invalidate and release the synchronous callback before performing
                // a remote result report.
                RejectCredential();
                // Guid.Empty means no credential id was ever received, so there is nothing to
                // report.
                if (requestId != Guid.Empty)
                {
                    // Safe to await, because RejectCredential above either completed the session
                    // or found it Serializing, and TrySerialize always completes it.
                    UacElevationResult result = await completion.Task.ConfigureAwait(false);
                    await ReportAsync(requestId, result).ConfigureAwait(false);
                }
                Dispose();
            }
        }
    }
}
