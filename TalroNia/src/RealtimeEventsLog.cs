/*
 * Keeps the realtime events diagnostic log. It uses the same start-once pattern as the log-in
 * requests log but writes to its own realtime-events file. Start fixes startedAt under a lock.
 * WriteLine starts the log if needed, then reads the output directory and the enabled flag on
 * every call, so changes to the core state apply from the next line.
 */
using QuaroMex.Lib;
using System;

namespace TalroNia
{
    public class RealtimeEventsLog
    {
        public Action Start;
        private readonly object _realtimeEventsLogSync = new object();
        private DateTime startedAt;
        private bool _isRealtimeEventsLogStarted;
        public Action<string> WriteLine;
        public Action<string> WriteTitleLine;

        public RealtimeEventsLog()
        {
            Start = () =>
            {
                lock (_realtimeEventsLogSync)
                {
                    if (_isRealtimeEventsLogStarted)
                    {
                        return;
                    }
                    // The flag is set before DiagnosticLogging.Start because that call is given
                    // WriteLine; a nested write sees the flag and does not re-enter Start.
                    _isRealtimeEventsLogStarted = true;
                    DiagnosticLogging.Start(
                        Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(),
                        Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(),
                        ref startedAt,
                        "TalroNia",
                        WriteLine,
                        Core.GetCore().State.GetComputerId());
                }
            };

            WriteLine = line =>
            {
                // This check is unlocked. Start repeats it under the lock, so racing first writes
                // still start the log only once.
                if (!_isRealtimeEventsLogStarted)
                {
                    Start();
                }
                var outputDir = Core.GetCore().State.GetDiagnosticLoggingOutputDirectory();
                var diagnosticLoggingEnabled = Core.GetCore().State.IsLocalDiagnosticLoggingEnabled();
                DiagnosticLogging.WriteLineToFile(
                    outputDir,
                    "realtime-events-diagnostic-log",
                    diagnosticLoggingEnabled,
                    DiagnosticLogging.WriteLine(line),
                    startedAt);
            };

            WriteTitleLine = line =>
            {
                // Titles are routed through WriteLine, so they start the log and share its file.
                DiagnosticLogging.WriteTitleLine(WriteLine, line);
            };
        }
    }
}
