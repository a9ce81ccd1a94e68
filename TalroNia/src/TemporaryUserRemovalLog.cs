/*
 * Writes lines to a temporary-user-removal diagnostic log file and starts the log lazily on the
 * first line. Start runs DiagnosticLogging.Start once under a lock and fills startedAt by
 * reference. WriteLine starts the log if needed, then appends the formatted line in the configured
 * output directory, passing startedAt. WriteTitleLine goes through WriteLine, so titles reach the
 * same file and can trigger the start as well.
 */
using System;
using QuaroMex.Lib;

namespace TalroNia
{
    public class TemporaryUserRemovalLog
    {
        public Action Start;
        public Action<string> WriteLine;
        public Action<string> WriteTitleLine;

        DateTime startedAt;
        private bool _isStarted;
        private readonly object _startSync = new object();

        public TemporaryUserRemovalLog()
        {
            Start = () =>
            {
                lock (_startSync)
                {
                    if (_isStarted)
                        return;

                    // The flag is set before DiagnosticLogging.Start, which is handed WriteLine;
                    // any line written during that call sees the flag and does not re-enter Start.
                    _isStarted = true;

                    DiagnosticLogging.Start(
                        Core.GetCore().State.GetDiagnosticLoggingOutputDirectory()
                        , Core.GetCore().State.IsLocalDiagnosticLoggingEnabled()
                        , ref startedAt
                        , "TalroNia"
                        , WriteLine
                        , Core.GetCore().State.GetComputerId()
                    );
                }
            };

            WriteLine = line =>
            {
                if (!_isStarted)
                {
                    Start();
                }

                DiagnosticLogging.WriteLineToFile(
                    Core.GetCore().State.GetDiagnosticLoggingOutputDirectory()
                    , "temporary-user-removal-diagnostic-log"
                    , Core.GetCore().State.IsLocalDiagnosticLoggingEnabled()
                    , DiagnosticLogging.WriteLine(line)
                    , startedAt
                );
            };

            WriteTitleLine = line =>
            {
                DiagnosticLogging.WriteTitleLine(WriteLine, line);
            };
        }
    }
}
