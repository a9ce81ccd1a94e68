/*
 * Writes configuration diagnostics to the file named configurations-diagnostic-log. Each write
 * reads the output directory and the local-logging switch from Core state at that moment. Start
 * passes startedAt by reference to DiagnosticLogging.Start, and each later WriteLine passes that
 * same field to WriteLineToFile. WriteTitleLine formats its text and sends it through the
 * WriteLine delegate.
 */
using System;

namespace TalroNia
{
    public class ComputerConfigurationLog
    {
        public Action Start;

        public Action<string> WriteLine;

        public Action<string> WriteTitleLine;

        private DateTime startedAt;

        public ComputerConfigurationLog()
        {
            Start = Start_ComputerConfigurationLog;
            WriteLine = WriteLine_ComputerConfigurationLog;
            WriteTitleLine = WriteTitleLine_ComputerConfigurationLog;
        }

        private void Start_ComputerConfigurationLog()
        {
            // The WriteLine delegate is handed to DiagnosticLogging.Start, so anything Start
            // writes through it lands in this log's file.
            QuaroMex.Lib.DiagnosticLogging.Start(global::TalroNia.Core.GetCore(null, null).State.GetDiagnosticLoggingOutputDirectory(), global::TalroNia.Core.GetCore(null, null).State.IsLocalDiagnosticLoggingEnabled(), ref startedAt, "TalroNia", WriteLine, Core.GetCore(null, null).State.GetComputerId());
        }

        private void WriteLine_ComputerConfigurationLog(string line)
        {
            QuaroMex.Lib.DiagnosticLogging.WriteLineToFile(Core.GetCore(null, null).State.GetDiagnosticLoggingOutputDirectory(), "configurations-diagnostic-log", Core.GetCore(null, null).State.IsLocalDiagnosticLoggingEnabled(), QuaroMex.Lib.DiagnosticLogging.WriteLine(line), startedAt);
        }

        private void WriteTitleLine_ComputerConfigurationLog(string line)
        {
            QuaroMex.Lib.DiagnosticLogging.WriteTitleLine(WriteLine, line);
        }
    }
}
