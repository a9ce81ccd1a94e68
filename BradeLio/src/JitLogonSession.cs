/*
 * Runs one just-in-time log-on wait against an agent pipe and turns its result into a credential
 * for serialization. Observe or Start launches a single background loop that waits for the agent's
 * status and rejects malformed replies. On Prepared or Failed, the loop calls notifyHost so the
 * host queries credentials again. TrySerialize then uses that status once, either collecting the
 * credential from the agent or queueing a cancel. Cancels run one after another on a chained task,
 * and Dispose disposes the agent only after that chain finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Entities;

namespace BradeLio
{
  /// <summary>
  /// Tracks one just-in-time log-on attempt against the local agent. Its state moves Unavailable
  /// to Prepared or Failed, and it stays usable until disposed.
  /// </summary>
  public sealed class JitLogonSession : IDisposable
  {
    /// <summary>
    /// Shown on the tile when a Failed status has no error text, and after every failed collect.
    /// </summary>
    private const string FailureMessage = "Just-in-Time Log In could not be completed. Please try again.";

    /// <summary>
    /// Cancelled by Dispose to end a pending WaitForLogon request.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private readonly IAgentPipeClient        agent;
    private readonly object                  sync  = new object();
    private Func<bool>                       notifyHost;
    private Action<string>                   log;
    private JitLogonStatus                   status = new JitLogonStatus();
    /// <summary>
    /// Both tasks start out completed, so Begin can return them and Cancel can chain onto them
    /// without null checks.
    /// </summary>
    private Task                             observation = Task.CompletedTask;
    private Task                             cancellations = Task.CompletedTask;
    private bool                             observing;
    private bool                             startRequested;
    private bool                             disposed;

    public JitLogonSession(IAgentPipeClient agent, Func<bool> notifyHost, Action<string> log)
    {
      this.agent = agent;
      this.notifyHost = notifyHost;
      this.log = log;
    }

    /// <summary>
    /// Failed counts as wanting auto log-on so that serialization runs and can show the failure
    /// message on the tile.
    /// </summary>
    public bool              WantsAutoLogon { get { lock(sync) return !disposed && (status.Phase == JitLogonPhase.Prepared || status.Phase == JitLogonPhase.Failed); } }
    /// <summary>
    /// Observe waits without asking the agent to start an attempt. Start sets StartIfMissing.
    /// </summary>
    public Task              Observe()      => Begin(false);
    public Task              Start()        => Begin(true);

    private Task Begin(bool start)
    {
      lock(sync)
      {
        // Nothing new begins while a Prepared or Failed status is waiting for TrySerialize to use
        // it. WantsAutoLogon locks sync again, which the monitor allows on the same thread.
        if(disposed || WantsAutoLogon) return Task.CompletedTask;
        if(observing)
        {
          // A Start during an Observe is recorded here so the running loop retries with
          // StartIfMissing set if the agent replies Unavailable.
          startRequested |= start;
          return observation;
        }

        observing = true;
        // The pipe wait runs on the thread pool, so the calling host thread is not blocked.
        observation = Task.Run(() => ObserveAsync(start));
        return observation;
      }
    }

    private async Task ObserveAsync(bool start)
    {
      try
      {
        while(true)
        {
          // Only Dispose cancels this wait, through lifetime.Token.
          JitLogonStatus next = await agent.RequestAsync<JitLogonWait, JitLogonStatus>(JitLogonOperations.WaitForLogon, new JitLogonWait { StartIfMissing = start }, JitLogonOperations.Lifetime, lifetime.Token).ConfigureAwait(false);
          // Rejects malformed replies: unknown phase, an error text over 1024 characters, or a
          // non-Unavailable phase without an attempt id.
          if(next == null || !Enum.IsDefined(typeof(JitLogonPhase), next.Phase) || next.Error?.Length > 1024 || (next.Phase != JitLogonPhase.Unavailable && next.AttemptId == Guid.Empty)) throw new InvalidOperationException("Invalid JIT logon status.");

          lock(sync)
          {
            // After Dispose the reply is dropped, and the disposed check below also skips
            // notifyHost.
            if(disposed) return;
            // For example, Observe starts with start=false and a Start arrives, so startRequested
            // is true. When the agent replies Unavailable, the loop repeats with
            // StartIfMissing=true instead of storing Unavailable.
            if(next.Phase == JitLogonPhase.Unavailable && startRequested)
            {
              startRequested = false;
              start = true;
              continue;
            }

            // Any other reply, including Unavailable with no start pending, is stored and ends the
            // loop.
            status = next;
            startRequested = false;
            observing = false;
            break;
          }
        }
      }
      catch(Exception e)
      {
        lock(sync)
        {
          if(disposed) return;
          // On failure, a requested start becomes Failed, so the tile surfaces an error instead
          // of staying silently idle.
          status = new JitLogonStatus { Phase = start || startRequested ? JitLogonPhase.Failed : JitLogonPhase.Unavailable };
          observing = false;
          startRequested = false;
          // The log call is guarded so a logging failure cannot escape the background task.
          try { log?.Invoke("JIT wait ended (" + e.GetType().Name + ")."); } catch(Exception) { }
        }
      }

      Func<bool> callback;
      // The callback is taken under the lock but run outside it, and only for Prepared or Failed.
      // A stored Unavailable status never notifies the host.
      lock(sync) callback = disposed || !WantsAutoLogon ? null : notifyHost;
      try { callback?.Invoke(); } catch(Exception) { }
    }

    /// <summary>
    /// Uses the status once by resetting it under the lock, so a second call returns false. A
    /// Failed status cancels its attempt and returns the error. A Prepared status collects the
    /// credential with a 2-second timeout and returns true only if it is complete, matches the
    /// attempt id, and pack accepts it.
    /// </summary>
    public bool TrySerialize(Func<JitLogonCredential, bool> pack, out string user, out Guid attemptId, out string error)
    {
      user = null;
      attemptId = Guid.Empty;
      error = null;
      JitLogonStatus current;
      lock(sync)
      {
        if(disposed || (status.Phase != JitLogonPhase.Prepared && status.Phase != JitLogonPhase.Failed)) return false;
        current = status;
        status = new JitLogonStatus();
      }

      if(current.Phase == JitLogonPhase.Failed)
      {
        Cancel(current.AttemptId);
        error = current.Error ?? FailureMessage;
        return false;
      }

      JitLogonCredential credential = null;
      try
      {
        credential = agent.Request<JitLogonAttempt, JitLogonCredential>(JitLogonOperations.Collect, new JitLogonAttempt { AttemptId = current.AttemptId }, TimeSpan.FromSeconds(2));
        if(credential == null || !credential.IsComplete() || credential.AttemptId != current.AttemptId || !pack(credential)) throw new InvalidOperationException("JIT credential could not be serialized.");
        user = credential.Username;
        attemptId = current.AttemptId;
        return true;
      }
      catch(Exception)
      {
        Cancel(current.AttemptId);
        error = FailureMessage;
        return false;
      }
      finally
      {
        // Clears the password on the collected credential whether or not pack succeeded. Only the
        // username and attempt id leave this method.
        if(credential != null) credential.Password = null;
      }
    }

    public void Cancel(Guid id)
    {
      // An empty id means there is no attempt to cancel, so nothing is queued.
      if(id == Guid.Empty) return;
      lock(sync)
      {
        if(disposed) return;
        Action<string> write = log;
        // Each send runs after the previous one on the thread pool, in call order. The log
        // delegate is captured now, so a later Dispose that nulls log does not affect sends
        // already queued.
        cancellations = cancellations.ContinueWith(_ => SendCancel(id, write), TaskScheduler.Default);
      }
    }

    private void SendCancel(Guid id, Action<string> write)
    {
      // The agent's bool reply is ignored. Failures are only logged.
      try { agent.Request<JitLogonAttempt, bool>(JitLogonOperations.Cancel, new JitLogonAttempt { AttemptId = id }, TimeSpan.FromSeconds(2)); }
      catch(Exception e) { try { if(write != null) write("JIT cancellation failed (" + e.GetType().Name + ")."); } catch(Exception) { } }
    }

    public void Dispose()
    {
      lock(sync)
      {
        if(disposed) return;
        disposed = true;
        notifyHost = null;
        log = null;
        status = new JitLogonStatus();
        // Cancelling before disposing the token source ends the pending wait. The catch in
        // ObserveAsync then sees disposed and returns.
        lifetime.Cancel();
        lifetime.Dispose();
        // The agent is disposed only after every queued cancel send has finished.
        cancellations.ContinueWith(_ => agent.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
      }
    }
  }
}
