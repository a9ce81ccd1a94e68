/*
 * Sends one request per connection to a local agent and returns the typed reply. RequestAsync
 * serializes the payload, opens a stream through the injected connect factory, records it in a
 * shared set, and hands it to ExchangeAsync, which writes one request frame and reads one response
 * frame. A single linked deadline covers connecting and the exchange, and when it fires the stream
 * is disposed to unblock pending I/O. Dispose marks the client closed and disposes every stream
 * still in the set, and each request rechecks that flag under the same lock before and after its
 * I/O.
 */
using QuaroMex.Entities.AgentIpc;
using QuaroMex.Lib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroMex.Adapters.AgentIpc
{
    /// <summary>
    /// Client for the per-request named-pipe agent IPC.
    /// The connect seam is an injected factory, so tests can substitute an in-memory stream.
    /// </summary>
    public sealed class AgentPipeClient : IAgentPipeClient, IDisposable
    {
        /// <summary>
        /// Called once per request; each returned stream is owned by that request and disposed when
        /// it ends.
        /// </summary>
        private readonly Func<CancellationToken, Task<Stream>> connect;
        /// <summary>
        /// Holds the streams of requests still in flight; its lock also guards the disposed flag,
        /// so the two are always read and changed together.
        /// </summary>
        private readonly HashSet<Stream> connections = new HashSet<Stream>();
        private bool disposed;

        public AgentPipeClient() : this(ConnectToAgentAsync) { }
        public AgentPipeClient(Func<CancellationToken, Task<Stream>> connect)
        {
            this.connect = connect ?? throw new ArgumentNullException(nameof(connect));
        }

        /// <summary>
        /// Blocks the calling thread until the async request finishes, with no caller cancellation
        /// beyond the timeout.
        /// </summary>
        public TResponse Request<TRequest, TResponse>(string operation, TRequest payload, TimeSpan timeout)
            => RequestAsync<TRequest, TResponse>(operation, payload, timeout, CancellationToken.None)
                .GetAwaiter().GetResult();

        public async Task<TResponse> RequestAsync<TRequest, TResponse>(string operation,
            TRequest payload, TimeSpan timeout, CancellationToken cancellation = default)
        {
            // The payload is turned into JSON before connecting, so a serialization error is
            // thrown without opening a pipe.
            var request = new AgentRequest { Operation = operation, Payload = JToken.FromObject(payload) };

            // One deadline spans connect, write and read: with a 5 s timeout and a 1 s connect,
            // the exchange has about 4 s left, and caller cancellation trips it as well.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(timeout);
            // Checking before connecting avoids opening a pipe for a client that is already
            // disposed.
            lock (connections)
            {
                if (disposed) throw new ObjectDisposedException(nameof(AgentPipeClient));
            }
            using Stream stream = await connect(deadline.Token).ConfigureAwait(false);
            // Dispose may have run while connecting; the stream is then never added, and the using
            // statement disposes it.
            lock (connections)
            {
                if (disposed) throw new ObjectDisposedException(nameof(AgentPipeClient));
                connections.Add(stream);
            }
            try
            {
                // Cancelling disposes the stream, so a blocked read or write unwinds.
                using var unblock = deadline.Token.Register(stream.Dispose);
                var response = await ExchangeAsync<TResponse>(stream, request, deadline.Token).ConfigureAwait(false);
                // A response that arrives after Dispose or after the deadline fired is discarded,
                // and an exception is thrown in its place.
                lock (connections)
                {
                    if (disposed) throw new ObjectDisposedException(nameof(AgentPipeClient));
                    deadline.Token.ThrowIfCancellationRequested();
                    return response;
                }
            }
            finally
            {
                // Removal keeps Dispose from touching a stream that the using statement is about
                // to dispose.
                lock (connections) connections.Remove(stream);
            }
        }

        private static async Task<Stream> ConnectToAgentAsync(CancellationToken cancellation)
        {
            // Identification level lets the agent identify the caller without impersonating it.
            // Access rights can be asked for only on Windows; elsewhere the pipe is opened read/write.
            var pipe = Environment.OSVersion.Platform != PlatformID.Win32NT
                ? new NamedPipeClientStream(".", "ValnoRio.Agent.v1", PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification)
                : new NamedPipeClientStream(".", "ValnoRio.Agent.v1",
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes
                    | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes
                    | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions
                    | PipeAccessRights.Synchronize,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None);
            try
            {
                // The 500 ms connect limit is separate from the request timeout, so whichever ends
                // first stops the connect.
                await pipe.ConnectAsync(500, cancellation).ConfigureAwait(false);
                // The server is checked before any data is written; a failed check lands in the
                // catch, which disposes the pipe before rethrowing.
                AgentPipeSecurity.VerifyServer(pipe);
                return pipe;
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Streams are disposed outside the lock so that cancellation callbacks and unblocked
        /// requests can take it; a second call finds the set empty and does nothing more.
        /// </summary>
        public void Dispose()
        {
            Stream[] snapshot;
            lock (connections)
            {
                disposed = true;
                snapshot = new Stream[connections.Count];
                connections.CopyTo(snapshot);
                connections.Clear();
            }
            foreach (var stream in snapshot)
                stream.Dispose();
        }

        /// <summary>
        /// The framed request/response exchange over an already-connected stream (the pipe in
        /// production; an in-memory stream in tests). Disposes nothing — the caller owns the stream.
        /// </summary>
        public static async Task<TResponse> ExchangeAsync<TResponse>(Stream stream, AgentRequest request,
            CancellationToken cancellation)
        {
            await AgentPipeProtocol.WriteAsync(stream, request, cancellation).ConfigureAwait(false);
            var response = await AgentPipeProtocol.ReadAsync<AgentResponse>(stream, cancellation).ConfigureAwait(false);
            // A non-None error becomes an IOException naming the error value, and a missing or
            // JSON-null payload becomes an InvalidDataException, so callers get an exception
            // rather than a default value.
            if (response.Error != AgentResponseError.None)
                throw new IOException($"Agent request failed: {response.Error}.");
            if (response.Payload is null || response.Payload.Type == JTokenType.Null)
                throw new InvalidDataException("Agent response has no payload.");
            return response.Payload.ToObject<TResponse>();
        }
    }
}
