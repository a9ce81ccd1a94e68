/*
 * Writes the diagnostic log for operating system log-in requests and starts the underlying
 * DiagnosticLogging session once per instance, before the first line. Start records the session
 * start time in startedAt. WriteLine passes startedAt with every line, so all lines land in that
 * session's file.
 */
using QuaroMex.Lib;
using System;

namespace TalroNia
{
    public class OperatingSystemLogInRequestsLog
    {
        public Action Start;
        private readonly object _startSync = new object();
        private DateTime startedAt;
        private bool _isStarted;
        public Action<string> WriteLine;
        public Action<string> WriteTitleLine;

        public OperatingSystemLogInRequestsLog()
        {
            Start = () =>
            {
                // The lock and flag make Start run its body only once. The flag is set before
                // DiagnosticLogging.Start because that call is given WriteLine; any write made
                // back through it sees the flag and does not call Start again.
                lock (_startSync)
                {
                    if (_isStarted)
                    {
                        return;
                    }
                    _isStarted = true;
                    DiagnosticLogging.Start(
                         Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(),
                         Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(),
                        ref startedAt, "TalroNia",
                        WriteLine,
                        Core.GetCore().State.GetComputerId());
                }
            };

            WriteLine = line =>
            {
                // This unlocked check is a fast path. Start checks again under the lock, so
                // concurrent first writers still start the log only once.
                if (!_isStarted)
                {
                    Start();
                }
                DiagnosticLogging.WriteLineToFile(
                    Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(),
                    "operating-system-log-in-requests-diagnostic-log",
                    Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(),
                    DiagnosticLogging.WriteLine(line),
                    startedAt);
            };

            WriteTitleLine = line =>
            {
                // Title lines go through WriteLine, so they also trigger Start and end up in the
                // same file.
                DiagnosticLogging.WriteTitleLine(WriteLine, line);
            };
        }
    }
}
