using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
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
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return IdentifyUnixCaller(pipe);
            uint processId;
            if (!NativeCode.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out processId))
                return null;
            using (var process = Process.GetProcessById((int)processId))
            {
                return new AgentCaller((int)processId, process.StartTime.ToUniversalTime().Ticks,
                    process.SessionId, ProcessUserSid(process), process.MainModule.FileName);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct UnixCredentials { public int pid; public uint uid; public uint gid; }

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(int socket, int level, int name, ref UnixCredentials value, ref int length);

        [DllImport("libc")]
        private static extern int getsid(int pid);

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// A process's Unix session, as the session of a caller under Mono. Where the session's
        /// leader lies outside this PID namespace (a container) the session reads as 0, which
        /// Windows keeps for services: all such processes count as one user session, 1.
        /// </summary>
        public static int UnixSession(int processId)
        {
            var session = getsid(processId);
            return session > 0 ? session : 1;
        }

        /// <summary>
        /// Under Mono the pipe is a Unix socket: the client's process id and uid come from
        /// SO_PEERCRED, its session is its Unix session, its user SYSTEM where Mono counts the uid
        /// as SYSTEM (uid 0), and its image, for a program Mono runs, the assembly it runs.
        /// </summary>
        private static AgentCaller IdentifyUnixCaller(NamedPipeServerStream pipe)
        {
            var socket = (System.Net.Sockets.Socket)pipe.SafePipeHandle.GetType()
                .GetProperty("NamedPipeSocket", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pipe.SafePipeHandle);
            var peer = new UnixCredentials();
            var length = Marshal.SizeOf(peer);
            // SOL_SOCKET, SO_PEERCRED
            if (getsockopt((int)socket.Handle, 1, 17, ref peer, ref length) != 0)
                return null;
            using (var process = Process.GetProcessById(peer.pid))
            using (var identity = new WindowsIdentity((IntPtr)peer.uid))
            {
                var proc = "/proc/" + peer.pid + "/";
                var image = process.MainModule.FileName;
                var program = Path.GetFileName(image).StartsWith("mono", StringComparison.Ordinal)
                    ? File.ReadAllText(proc + "cmdline").Split('\0').Skip(1).FirstOrDefault(arg => arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    : null;
                if (program != null)
                {
                    var cwd = new byte[4096];
                    image = Path.GetFullPath(Path.Combine(Encoding.UTF8.GetString(cwd, 0, Math.Max(0, readlink(proc + "cwd", cwd, cwd.Length))), program));
                }
                return new AgentCaller(peer.pid, process.StartTime.ToUniversalTime().Ticks,
                    UnixSession(peer.pid), identity.IsSystem ? "S-1-5-18" : null, image);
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
            // Under Mono, servers of one pipe name in a process share one listening socket, and a
            // pending wait outlives the cancellation and its instance: connections of our own take
            // it, so that it cannot take a later client's connection and drop it.
            for (var i = 0; i < 20 && Environment.OSVersion.Platform != PlatformID.Win32NT && loop?.IsCompleted == false; i++)
            {
                try
                {
                    using (var own = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                        own.Connect(100);
                }
                catch (Exception) { }
                try { loop.Wait(100); } catch (Exception) { }
            }
        }
    }
}
