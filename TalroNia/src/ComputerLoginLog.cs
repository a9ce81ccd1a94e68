/*
 * Writes computer-login diagnostics to the file named computer-login-diagnostic-log and starts the
 * log lazily. The first WriteLine calls Start if it has not yet run, and this includes
 * WriteTitleLine, which writes through WriteLine. Start runs DiagnosticLogging.Start at most once
 * per instance, guarded by _startSync and _isStarted.
 */
using System;

namespace TalroNia
{
    public class ComputerLoginLog
    {
        public Action Start;

        public Action<string> WriteLine;

        public Action<string> WriteTitleLine;

        private DateTime startedAt;

        private readonly object _startSync = new object();

        /// <summary>
        /// Read without the lock in WriteLine and again inside the lock in Start. When two first
        /// writes race, only one of them gets past the inner check.
        /// </summary>
        private bool _isStarted;

        public ComputerLoginLog()
        {
            Start = Start_ComputerLoginLog;
            WriteLine = WriteLine_ComputerLoginLog;
            WriteTitleLine = WriteTitleLine_ComputerLoginLog;
        }

        private void Start_ComputerLoginLog()
        {
            lock (_startSync)
            {
                if (_isStarted)
                {
                    return;
                }

                // The flag is set before DiagnosticLogging.Start runs. If Start writes through the
                // WriteLine it receives, that nested call sees the log as started and does not
                // re-enter Start.
                _isStarted = true;
                QuaroMex.Lib.DiagnosticLogging.Start(global::TalroNia.Core.GetCore(null, null).State.GetDiagnosticLoggingOutputDirectory(), global::TalroNia.Core.GetCore(null, null).State.IsLocalDiagnosticLoggingEnabled(), ref startedAt, "TalroNia", WriteLine, Core.GetCore(null, null).State.GetComputerId());
            }
        }

        private void WriteLine_ComputerLoginLog(string line)
        {
            // An unlocked quick check. Start repeats the test under the lock, so a stale read here
            // costs only an extra lock.
            if (!_isStarted)
            {
                Start.Invoke();
            }

            QuaroMex.Lib.DiagnosticLogging.WriteLineToFile(Core.GetCore(null, null).State.GetDiagnosticLoggingOutputDirectory(), "computer-login-diagnostic-log", Core.GetCore(null, null).State.IsLocalDiagnosticLoggingEnabled(), QuaroMex.Lib.DiagnosticLogging.WriteLine(line), startedAt);
        }

        private void WriteTitleLine_ComputerLoginLog(string line)
        {
            QuaroMex.Lib.DiagnosticLogging.WriteTitleLine(WriteLine, line);
        }
    }
}
