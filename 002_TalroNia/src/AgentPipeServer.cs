using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Entities.AgentIpc;
using QuaroMex.Lib.AgentIpc;
using TalroNia.Lib;

namespace TalroNia
{
    /// <summary>
    /// Serves pipe ValnoRio.Agent.v1: one framed request and one framed reply per connection,
    /// handed to the dispatcher with the identity of the process at the other end. Connections are
    /// served side by side, since a JIT wait holds its connection for minutes.
    /// </summary>
    public sealed class AgentPipeServer : IDisposable
    {
        public const string PipeName = "ValnoRio.Agent.v1";

        private readonly AgentRequestDispatcher dispatcher;
        private readonly Func<NamedPipeServerStream, AgentCaller> identifyCaller;
        private readonly Action<string> log;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private Task loop;
        private NamedPipeServerStream waiting;

        public AgentPipeServer(AgentRequestDispatcher dispatcher, Func<NamedPipeServerStream, AgentCaller> identifyCaller, Action<string> log)
        {
            this.dispatcher = dispatcher;
            this.identifyCaller = identifyCaller;
            this.log = log;
        }

        public void Start()
        {
            loop = Task.Run(() => RunAsync(stopping.Token));
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var pipe = waiting = CreatePipe();
                try
                {
                    await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    pipe.Dispose();
                    if (!token.IsCancellationRequested)
                        Log("Agent pipe wait failed (" + ex.GetType().Name + ").");
                    continue;
                }
                _ = Task.Run(() => ServeAsync(pipe, token));
            }
        }

        /// <summary>
        /// On Windows any authenticated user may connect and the pipe is owned by the agent, so
        /// clients can check they reached the agent; elsewhere pipes have no ACL.
        /// </summary>
        private static NamedPipeServerStream CreatePipe()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            var security = new PipeSecurity();
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                0, 0, security);
        }

        private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken token)
        {
            using (pipe)
            using (var request = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                try
                {
                    AgentCaller caller = null;
                    try { caller = identifyCaller(pipe); }
                    catch (Exception ex) { Log("Agent pipe caller not identified (" + ex.GetType().Name + ")."); }

                    var message = await AgentPipeProtocol.ReadAsync<AgentRequest>(pipe, request.Token).ConfigureAwait(false);
                    // The client sends nothing more, so a read that ends means it went away; its
                    // request is then cancelled.
                    _ = WatchDisconnectAsync(pipe, request);
                    var response = caller == null
                        ? new AgentResponse { Error = AgentResponseError.Unauthorized }
                        : await dispatcher.DispatchAsync(caller, message, request.Token).ConfigureAwait(false);
                    if (!request.IsCancellationRequested)
                        await AgentPipeProtocol.WriteAsync(pipe, response, token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                        Log("Agent pipe request ended (" + ex.GetType().Name + ").");
                }
            }
        }

        private static async Task WatchDisconnectAsync(NamedPipeServerStream pipe, CancellationTokenSource request)
        {
            try
            {
                await pipe.ReadAsync(new byte[1], 0, 1, request.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
            try { request.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// The caller as Windows reports it: process id, start time, session, token user and image
        /// path of the client process. Throws where these calls are absent.
        /// </summary>
        public static AgentCaller IdentifyCaller(NamedPipeServerStream pipe)
        {
            uint processId;
            if (!NativeCode.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out processId))
                return null;
            using (var process = Process.GetProcessById((int)processId))
            {
                return new AgentCaller((int)processId, process.StartTime.ToUniversalTime().Ticks,
                    process.SessionId, ProcessUserSid(process), process.MainModule.FileName);
            }
        }

        public static string ProcessUserSid(Process process)
        {
            IntPtr token;
            // TOKEN_QUERY
            if (!NativeCode.OpenProcessToken(process.Handle, 0x0008, out token))
                return null;
            try
            {
                using (var identity = new WindowsIdentity(token))
                    return identity.User?.Value;
            }
            finally
            {
                NativeCode.CloseHandle(token);
            }
        }

        private void Log(string message)
        {
            try { log(message); } catch (Exception) { }
        }

        public void Dispose()
        {
            stopping.Cancel();
            // Closing the waiting instance frees the pipe name even where the wait ignores the
            // cancellation.
            try { waiting?.Dispose(); } catch (Exception) { }
            try { loop?.Wait(1000); } catch (Exception) { }
        }
    }
}
