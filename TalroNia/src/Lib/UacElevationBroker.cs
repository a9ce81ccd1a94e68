/*
 * Pairs a waiting provider process with an approver that delivers one approved credential to it. A
 * provider registers through WaitForCredentialAsync and blocks on its exchange's Credential task.
 * DeliverCredentialAsync finds that exchange by the provider's process id and start ticks,
 * completes Credential once, then waits on Result. The provider later calls
 * ReportSerializationAsync with Handoff or Failed, which completes Result and so answers the
 * approver. All state lives in the exchanges dictionary guarded by sync, and Dispose cancels
 * pending exchanges so later waits throw and deliveries return Unavailable.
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
    public sealed class UacElevationBroker:IDisposable
    {
        /// <summary>
        /// State for one registered provider process: Credential flows from approver to provider,
        /// Result flows back. Continuations run asynchronously, so completing these tasks under the
        /// lock never runs waiter code inline.
        /// </summary>
        private sealed class Exchange
        {
            /// <summary>
            /// Not readonly, because it is set to null once the provider stops waiting; the
            /// null-conditional calls in the sweep and in Dispose then skip it.
            /// </summary>
            public TaskCompletionSource<UacElevationApprovedCredential> Credential =
                new TaskCompletionSource<UacElevationApprovedCredential>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource<UacElevationResult> Result =
                new TaskCompletionSource<UacElevationResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            public Exchange(AgentCaller provider, Guid providerId)
            {
                Provider=provider;
                ProviderId=providerId;
            }

            public AgentCaller Provider { get; }
            public Guid ProviderId { get; }
            /// <summary>
            /// Empty until the first delivery binds the exchange to one approval request; later
            /// deliveries and reports must carry this same id.
            /// </summary>
            public Guid RequestId { get; set; }
        }

        /// <summary>
        /// Checked on each registration to find exchanges whose provider process is gone.
        /// </summary>
        private readonly Func<AgentCaller, bool> hasProcessExited;
        private readonly object sync=new object();
        /// <summary>
        /// Keyed by process id plus process start ticks, so a new process that reuses an old id
        /// maps to a different entry.
        /// </summary>
        private readonly Dictionary<Tuple<int,long>,Exchange> exchanges=new Dictionary<Tuple<int,long>,Exchange>();
        private bool stopped;

        public UacElevationBroker(Func<AgentCaller,bool> hasProcessExited)
        {
            this.hasProcessExited=hasProcessExited;
        }

        /// <summary>
        /// The two provider-side operations are gated by authorizeProvider and delivery by
        /// authorizeApprover, and each registration passes the matching IsValid overload as its
        /// request check.
        /// </summary>
        public void RegisterHandlers(AgentRequestDispatcher dispatcher,
            Func<AgentCaller,bool> authorizeProvider,Func<AgentCaller,bool> authorizeApprover)
        {
            dispatcher.Register<UacProviderRequest,UacElevationApprovedCredential>(
                UacElevationOperations.WaitForCredential,UacElevationOperations.PromptLifetime,authorizeProvider,IsValid,WaitForCredentialAsync);
            dispatcher.Register<UacCredentialDelivery,UacElevationResult>(
                UacElevationOperations.DeliverCredential,UacElevationOperations.DeliveryTimeout,authorizeApprover,IsValid,DeliverCredentialAsync);
            dispatcher.Register<UacSerializationReport,bool>(
                UacElevationOperations.ReportSerialization,TimeSpan.FromSeconds(2),authorizeProvider,IsValid,ReportSerializationAsync);
        }

        private static bool IsValid(UacProviderRequest request)
        {
            return request!=null&&request.ProviderId!=Guid.Empty;
        }

        public async Task<UacElevationApprovedCredential> WaitForCredentialAsync(
            AgentCaller provider,UacProviderRequest request,CancellationToken cancellation)
        {
            if(!IsValid(request)) throw new ArgumentException("Missing provider id.");
            var key=Tuple.Create(provider.ProcessId,provider.ProcessStartTimeUtcTicks);
            Exchange exchange;
            lock(sync)
            {
                if(stopped) throw new OperationCanceledException();
                // Sweeps out exited providers first, cancelling their waits and answering any
                // waiting approver with Canceled, so a dead process cannot block a fresh
                // registration.
                foreach(var stale in exchanges.Where(item=>hasProcessExited(item.Value.Provider)).ToArray())
                {
                    stale.Value.Credential?.TrySetCanceled();
                    stale.Value.Result.TrySetResult(UacElevationResult.Canceled);
                    exchanges.Remove(stale.Key);
                }
                Exchange existing;
                // An existing entry may be replaced only when its Result has completed and the new
                // provider id differs. For example, with a previous Result of Handoff under id A,
                // a request with id B replaces it, while a request with id A throws.
                if(exchanges.TryGetValue(key,out existing)&&!IsReplacedBy(existing,request))
                    throw new InvalidOperationException("Prompt is already registered or has already received a credential.");
                exchanges.Remove(key);
                exchange=new Exchange(provider,request.ProviderId);
                exchanges.Add(key,exchange);
            }
            try
            {
                // WaitAsync turns token cancellation into OperationCanceledException.
                return await WaitAsync(exchange.Credential.Task,cancellation).ConfigureAwait(false);
            }
            finally
            {
                lock(sync)
                {
                    Exchange current;
                    // The entry is dropped only if no credential was bound and the entry is still
                    // this exchange. A bound entry stays so that the report and the approver's
                    // wait can still find it.
                    if(exchange.RequestId==Guid.Empty&&exchanges.TryGetValue(key,out current)&&ReferenceEquals(current,exchange))
                        exchanges.Remove(key);
                    // Clearing the reference stops the sweep and Dispose from cancelling a task
                    // nobody awaits any more.
                    exchange.Credential=null;
                }
            }
        }

        private static bool IsReplacedBy(Exchange previous,UacProviderRequest request)
        {
            return previous.Result.Task.IsCompleted&&previous.ProviderId!=request.ProviderId;
        }

        private static bool IsValid(UacCredentialDelivery request)
        {
            // Process id and start ticks must both be positive, and the credential must report
            // itself complete.
            return request!=null&&request.ProcessId>0&&request.ProcessStartTimeUtcTicks>0&&
                request.Credential!=null&&request.Credential.IsComplete();
        }

        public async Task<UacElevationResult> DeliverCredentialAsync(
            AgentCaller approver,UacCredentialDelivery request,CancellationToken cancellation)
        {
            if(!IsValid(request)) throw new ArgumentException("Invalid approved credential.");
            // Allows the approver to arrive before the provider has registered, waiting up to
            // RegistrationGrace.
            await WaitForRegistrationAsync(request,cancellation).ConfigureAwait(false);
            var credential=request.Credential;
            Exchange exchange;
            lock(sync)
            {
                if(stopped) return UacElevationResult.Unavailable;
                // An unknown process and an approver in a different session from the provider both
                // get Unavailable.
                if(!exchanges.TryGetValue(Tuple.Create(request.ProcessId,request.ProcessStartTimeUtcTicks),out exchange)||
                    exchange.Provider.SessionId!=approver.SessionId)
                    return UacElevationResult.Unavailable;
                // The first delivery binds its RequestId and releases the provider. A repeat with
                // the same id skips this and joins the wait on Result, while a different id is
                // refused with Canceled.
                if(exchange.RequestId==Guid.Empty)
                {
                    exchange.RequestId=credential.RequestId;
                    exchange.Credential.SetResult(credential);
                }
                else if(exchange.RequestId!=credential.RequestId) return UacElevationResult.Canceled;
            }
            try
            {
                // Result is completed by the provider's report, or with Canceled by the stale
                // sweep or Dispose. The approver's own cancellation also maps to Canceled.
                return await WaitAsync(exchange.Result.Task,cancellation).ConfigureAwait(false);
            }
            catch(OperationCanceledException) { return UacElevationResult.Canceled; }
        }

        private async Task WaitForRegistrationAsync(UacCredentialDelivery request,CancellationToken cancellation)
        {
            var key=Tuple.Create(request.ProcessId,request.ProcessStartTimeUtcTicks);
            // Polls until an unresolved exchange exists for the key, the broker stops, or the
            // grace period runs out. Running out is not an error, because the lookup that follows
            // decides the outcome.
            var deadline=DateTime.UtcNow+UacElevationOperations.RegistrationGrace;
            while(DateTime.UtcNow<deadline)
            {
                lock(sync)
                {
                    if(stopped) break;
                    Exchange exchange;
                    if(exchanges.TryGetValue(key,out exchange)&&!exchange.Result.Task.IsCompleted) break;
                }
                await Task.Delay(UacElevationOperations.RegistrationPollInterval,cancellation).ConfigureAwait(false);
            }
        }

        private static bool IsValid(UacSerializationReport report)
        {
            // Only Handoff and Failed are accepted as final outcomes from the provider.
            return report!=null&&report.ProviderId!=Guid.Empty&&report.RequestId!=Guid.Empty&&
                (report.Result==UacElevationResult.Handoff||report.Result==UacElevationResult.Failed);
        }

        public Task<bool> ReportSerializationAsync(
            AgentCaller provider,UacSerializationReport report,CancellationToken cancellation)
        {
            if(!IsValid(report)) throw new ArgumentException("Invalid serialization result.");
            bool accepted=false;
            lock(sync)
            {
                Exchange exchange;
                // The report is accepted only from the owning process, in the same session, with
                // the matching provider id and the bound request id. TrySetResult returns false
                // once Result is completed, so only the first report counts.
                if(exchanges.TryGetValue(Tuple.Create(provider.ProcessId,provider.ProcessStartTimeUtcTicks),out exchange)&&
                    exchange.Provider.SessionId==provider.SessionId&&exchange.ProviderId==report.ProviderId&&
                    report.RequestId!=Guid.Empty&&exchange.RequestId==report.RequestId)
                    accepted=exchange.Result.TrySetResult(report.Result);
            }
            return Task.FromResult(accepted);
        }

        public void Dispose()
        {
            lock(sync)
            {
                // Setting the flag under the same lock means no registration can slip in after the
                // exchanges are cleared.
                stopped=true;
                foreach(var exchange in exchanges.Values)
                {
                    exchange.Credential?.TrySetCanceled();
                    exchange.Result.TrySetResult(UacElevationResult.Canceled);
                }
                exchanges.Clear();
            }
        }

        /// <summary>
        /// Races the task against a completion source fed by the token, and the token registration
        /// is disposed on exit. If the task wins, its own exception or cancellation surfaces
        /// through the final await.
        /// </summary>
        private static async Task<T> WaitAsync<T>(Task<T> task,CancellationToken cancellation)
        {
            var cancelled=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using(cancellation.Register(()=>cancelled.TrySetResult(true)))
            {
                if(await Task.WhenAny(task,cancelled.Task).ConfigureAwait(false)!=task)
                    throw new OperationCanceledException(cancellation);
                return await task.ConfigureAwait(false);
            }
        }
    }
}
