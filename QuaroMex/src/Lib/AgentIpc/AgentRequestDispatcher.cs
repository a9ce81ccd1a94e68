/*
 * Maps operation names to handler closures and runs each request through a fixed pipeline:
 * authorize the caller, deserialize and validate the payload, then run the handler under a
 * deadline and wrap its result. Every Register call must finish before DispatchAsync runs
 * concurrently, because Dictionary allows parallel reads but not reads during a write.
 */
using QuaroMex.Entities.AgentIpc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroMex.Lib.AgentIpc
{
    /// <summary>
    /// Resolves explicit operation identifiers to small per-operation
    /// handlers.
    /// </summary>
    public sealed class AgentRequestDispatcher
    {
        /// <summary>
        /// The ordinal comparer makes lookups case-sensitive, so "JIT.collect.v1" will not find
        /// "jit.collect.v1".
        /// </summary>
        private readonly Dictionary<string, Func<AgentCaller, AgentRequest, CancellationToken, Task<AgentResponse>>> handlers =
            new Dictionary<string, Func<AgentCaller, AgentRequest, CancellationToken, Task<AgentResponse>>>(StringComparer.Ordinal);

        public void Register<TRequest, TResponse>(
            string operation,
            TimeSpan timeout,
            Func<AgentCaller, bool> authorize,
            Func<TRequest, bool> validate,
            Func<AgentCaller, TRequest, CancellationToken, Task<TResponse>> handle)
        {
            // Accepts timeouts in the range (0, 10 minutes]. Zero, negative or longer values throw
            // before anything is registered.
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(10))
                throw new ArgumentOutOfRangeException(nameof(timeout));

            // Dictionary.Add throws on a duplicate or null operation, so each name can be
            // registered only once.
            handlers.Add(operation, async (caller, request, stopping) =>
            {
                // Authorization runs before the payload is read, so an unauthorized caller gets
                // Unauthorized even when the payload is malformed.
                if (!authorize(caller))
                    return Error(AgentResponseError.Unauthorized);

                TRequest parameters;
                try
                {
                    parameters = request.Payload.ToObject<TRequest>();
                }
                catch (JsonException)
                {
                    // Only JSON conversion errors map to InvalidRequest here. Other exceptions
                    // escape to DispatchAsync and become OperationFailed.
                    return Error(AgentResponseError.InvalidRequest);
                }
                if (parameters == null || !validate(parameters))
                    return Error(AgentResponseError.InvalidRequest);

                // The linked source cancels when either the stopping token fires or the timeout
                // elapses.
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping))
                {
                    deadline.CancelAfter(timeout);
                    var work = handle(caller, parameters, deadline.Token);
                    // Racing the handler against this task lets the call return on time even if
                    // the handler ignores its token. RunContinuationsAsynchronously keeps the
                    // awaiting code off the thread that triggers cancellation.
                    var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    using (deadline.Token.Register(() => cancelled.TrySetResult(true)))
                    {
                        var completed = await Task.WhenAny(work, cancelled.Task).ConfigureAwait(false);
                        if (completed != work)
                        {
                            // The abandoned handler keeps running, and awaiting it in the
                            // background observes any later exception so it is not left as an
                            // unobserved task exception. For example, a 10-second timeout with a
                            // 15-second handler returns OperationFailed at 10 seconds.
                            ObserveCompletionAsync(work);
                            return Error(AgentResponseError.OperationFailed);
                        }

                        var payload = await work.ConfigureAwait(false);
                        return new AgentResponse
                        {
                            Error = AgentResponseError.None,
                            Payload = JToken.FromObject(payload)
                        };
                    }
                }
            });
        }

        public async Task<AgentResponse> DispatchAsync(
            AgentCaller caller,
            AgentRequest request,
            CancellationToken stopping)
        {
            // A null request throws here, outside the try below, instead of returning an error.
            if (string.IsNullOrWhiteSpace(request.Operation) || request.Payload == null)
                return Error(AgentResponseError.InvalidRequest);

            if (!handlers.TryGetValue(request.Operation, out var handler))
                return Error(AgentResponseError.UnsupportedOperation);

            try
            {
                // Any exception, including one thrown synchronously by handle or rethrown by a
                // faulted task, becomes OperationFailed.
                return await handler(caller, request, stopping).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return Error(AgentResponseError.OperationFailed);
            }
        }

        private static async Task ObserveCompletionAsync(Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        private static AgentResponse Error(AgentResponseError error)
        {
            return new AgentResponse
            {
                Error = error
            };
        }
    }
}
