/*
 * Exposes diagnostic logging as delegates that read the output directory, enable flag and computer
 * id from the singleton's State on every call, so setting changes apply without rebuilding the
 * log.
 */
using QuaroMex.Lib;
using System;

namespace RalraRio
{
    public class AutoBlockerLog
    {
        public Action Start;
        public Action<string> WriteLine;
        public Action<string> WriteTitleLine;
        /// <summary>
        /// Filled by Start through ref and passed on each file write; WriteLine before Start passes
        /// DateTime's default.
        /// </summary>
        DateTime startedAt;

        public AutoBlockerLog()
        {
            Start = () => DiagnosticLogging.Start(Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(), Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(), ref startedAt, nameof(RalraRio), WriteLine, Core.GetCore().State.GetComputerId());
            WriteLine = (line) => DiagnosticLogging.WriteLineToFile(Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(), "auto-blocker-diagnostic-log", Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(), DiagnosticLogging.WriteLine(line), startedAt);
            // Title lines go through WriteLine, sharing its file and enable check.
            WriteTitleLine = (line) => DiagnosticLogging.WriteTitleLine(WriteLine, line);
        }
    }
}
