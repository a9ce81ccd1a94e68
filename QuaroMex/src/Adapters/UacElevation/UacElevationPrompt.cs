/*
 * Pins down one UAC consent window so an approved credential reaches that exact prompt and no
 * other. Capture checks that the window is owned by consent.exe from the System folder in the
 * caller's own session, then records the window handle, the process id and the process start time.
 * IsCurrent checks these again later, and SubmitAsync runs that check before it sends the
 * credential to the agent through AgentPipeClient.
 */
using QuaroMex.Adapters.AgentIpc;
using QuaroMex.Entities;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace QuaroMex.Adapters.UacElevation
{
    public sealed class UacElevationPrompt
    {
        public IntPtr WindowHandle { get; }
        public int ProcessId { get; }
        public long ProcessStartTimeUtcTicks { get; }

        private UacElevationPrompt(IntPtr windowHandle, Process process)
        {
            WindowHandle = windowHandle;
            ProcessId = process.Id;
            // The start time is kept with the id because a process id can be reused after its
            // process exits; comparing both identifies the same process instance.
            ProcessStartTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks;
        }

        public static UacElevationPrompt Capture(IntPtr windowHandle)
        {
            // GetWindowThreadProcessId returns 0 when the handle is not a valid window, so a
            // closed window is rejected here.
            if (windowHandle == IntPtr.Zero || GetWindowThreadProcessId(windowHandle, out int processId) == 0)
            {
                throw new InvalidOperationException("The approved UAC window no longer exists.");
            }
            using (var process = Process.GetProcessById(processId))
            using (var current = Process.GetCurrentProcess())
            {
                string expectedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "consent.exe");
                // Exceptions from GetProcessById or MainModule, for example when the process has
                // just exited, propagate to the caller.
                if (process.SessionId != current.SessionId
                    || !string.Equals(process.MainModule.FileName, expectedPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The approved window does not belong to the Windows consent host in this session.");
                }
                return new UacElevationPrompt(windowHandle, process);
            }
        }

        public bool IsCurrent()
        {
            try
            {
                // Returns false if the window is gone or is now owned by a different process id.
                if (GetWindowThreadProcessId(WindowHandle, out int processId) == 0 || processId != ProcessId)
                {
                    return false;
                }
                using (var process = Process.GetProcessById(processId))
                {
                    return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == ProcessStartTimeUtcTicks;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<UacElevationResult> SubmitAsync(UacElevationApprovedCredential credential)
        {
            if (!IsCurrent())
            {
                return UacElevationResult.Unavailable;
            }
            try
            {
                var request = new UacCredentialDelivery
                {
                    ProcessId = ProcessId,
                    ProcessStartTimeUtcTicks = ProcessStartTimeUtcTicks,
                    Credential = credential
                };
                UacElevationResult result = await new AgentPipeClient()
                    .RequestAsync<UacCredentialDelivery, UacElevationResult>(UacElevationOperations.DeliverCredential, request, TimeSpan.FromSeconds(10))
                    .ConfigureAwait(false);
                // Only Handoff, Canceled and Unavailable pass through. Any other reply, and any
                // exception thrown by the request, becomes Indeterminate.
                return result == UacElevationResult.Handoff
                    || result == UacElevationResult.Canceled
                    || result == UacElevationResult.Unavailable
                    ? result
                    : UacElevationResult.Indeterminate;
            }
            catch (Exception)
            {
                return UacElevationResult.Indeterminate;
            }
        }

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);
    }
}
