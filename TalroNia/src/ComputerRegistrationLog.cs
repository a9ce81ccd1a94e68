/*
 * Writes computer-registration diagnostics to the file named computer-registration-diagnostic-log.
 * Logging starts on the first write: WriteLine, and WriteTitleLine through it, calls Start when
 * _isStarted is false. The lock and flag in Start allow only one DiagnosticLogging.Start per
 * instance. That call receives startedAt by reference, and later writes pass that field to
 * WriteLineToFile.
 */
using System;


using QuaroMex.Lib;

namespace TalroNia
{
    public class ComputerRegistrationLog
    {
        public Action Start;

        public Action<string> WriteLine;

        public Action<string> WriteTitleLine;

        private DateTime startedAt;

        private readonly object _startSync = new object();

        /// <summary>
        /// Becomes true once and is never reset, so an instance starts its log a single time.
        /// </summary>
        private bool _isStarted;

        public ComputerRegistrationLog()
        {
            Start = Start_ComputerRegistrationLog;
            WriteLine = WriteLine_ComputerRegistrationLog;
            WriteTitleLine = WriteTitleLine_ComputerRegistrationLog;
        }

        private void Start_ComputerRegistrationLog()
        {
            lock (_startSync)
            {
                if (_isStarted)
                {
                    return;
                }

                // Setting the flag before the library call means a line written during Start,
                // through the WriteLine passed to it, does not trigger a second start.
                _isStarted = true;
                DiagnosticLogging.Start(global::TalroNia.Core.GetCore(null, null).State.GetDiagnosticLoggingOutputDirectory(), global::TalroNia.Core.GetCore(null, null).State.IsLocalDiagnosticLoggingEnabled(), ref startedAt, "TalroNia", WriteLine, Core.GetCore(null, null).State.GetComputerId());
            }
        }

        private void WriteLine_ComputerRegistrationLog(string line)
        {
            if (!_isStarted)
            {
                Start.Invoke();
            }

            // The directory and the enabled switch are read from Core state on every line, so
            // changing either takes effect on the next write.
            DiagnosticLogging.WriteLineToFile(Core.GetCore(null, null).State.GetDiagnosticLoggingOutputDirectory(), "computer-registration-diagnostic-log", Core.GetCore(null, null).State.IsLocalDiagnosticLoggingEnabled(), DiagnosticLogging.WriteLine(line), startedAt);
        }

        private void WriteTitleLine_ComputerRegistrationLog(string line)
        {
            DiagnosticLogging.WriteTitleLine(WriteLine, line);
        }
    }
}
