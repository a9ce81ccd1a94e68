using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroMex.Adapters.AgentIpc
{
    /// <summary>
    /// One request to the local agent and its typed reply.
    /// </summary>
    public interface IAgentPipeClient : IDisposable
    {
        TResponse Request<TRequest, TResponse>(string operation, TRequest payload, TimeSpan timeout);

        Task<TResponse> RequestAsync<TRequest, TResponse>(string operation, TRequest payload, TimeSpan timeout,
            CancellationToken cancellation = default);
    }
}
