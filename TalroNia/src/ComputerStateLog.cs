/*
 * Writes computer-state diagnostics to the file named computer-state-diagnostic-log. Start hands
 * the output directory, the local-logging switch, the computer id and this log's WriteLine to
 * DiagnosticLogging.Start, passing startedAt by reference. Each WriteLine sends the formatted line
 * to WriteLineToFile with that startedAt. WriteTitleLine routes through WriteLine.
 */
using System;

namespace TalroNia
{
    public class ComputerStateLog
    {
        public Action Start;

        public Action<string> WriteLine;

        public Action<string> WriteTitleLine;

        private DateTime startedAt;

        public ComputerStateLog()
        {
            Start = Start_ComputerStateLog;
            WriteLine = WriteLine_ComputerStateLog;
            WriteTitleLine = WriteTitleLine_ComputerStateLog;
        }

        private void Start_ComputerStateLog()
        {
            // No flag is kept here, so each call to Start calls DiagnosticLogging.Start again with
            // the current Core values.
            QuaroMex.Lib.DiagnosticLogging.Start(global::TalroNia.Core.GetCore(null, null).State.GetDiagnosticLoggingOutputDirectory(), global::TalroNia.Core.GetCore(null, null).State.IsLocalDiagnosticLoggingEnabled(), ref startedAt, "TalroNia", WriteLine, Core.GetCore(null, null).State.GetComputerId());
        }

        private void WriteLine_ComputerStateLog(string line)
        {
            QuaroMex.Lib.DiagnosticLogging.WriteLineToFile(Core.GetCore(null, null).State.GetDiagnosticLoggingOutputDirectory(), "computer-state-diagnostic-log", Core.GetCore(null, null).State.IsLocalDiagnosticLoggingEnabled(), QuaroMex.Lib.DiagnosticLogging.WriteLine(line), startedAt);
        }

        private void WriteTitleLine_ComputerStateLog(string line)
        {
            QuaroMex.Lib.DiagnosticLogging.WriteTitleLine(WriteLine, line);
        }
    }
}
