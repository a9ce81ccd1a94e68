/*
 * Diagnostic log built on the shared DiagnosticLogging helpers; output directory, enable flag and
 * computer id are read from Core's State on every call, so later changes in State take effect.
 */
using System;
using QuaroMex.Lib;

namespace AEOperatingSystemLogInRequestLauncher
{
    public class OperatingSystemLogInRequestLauncherLog
    {
        public Action Start;
        public Action<string> WriteLine;
        public Action<string> WriteTitleLine;
        /// <summary>
        /// Set by Start through ref and then passed with every written line, so Start must run
        /// before logging; until then it holds default(DateTime).
        /// </summary>
        DateTime startedAt;

        public OperatingSystemLogInRequestLauncherLog() {
            Start = () =>
            {
                DiagnosticLogging.Start(
                    Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(),
                    Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(),
                    ref startedAt,
                    "TalroNia",
                    WriteLine,
                    Core.GetCore().State.GetComputerId());
            };

            WriteLine = line =>
            {
                DiagnosticLogging.WriteLineToFile(
                    Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(),
                    "operating-system-log-in-requests-launcher-diagnostic-log",
                    Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(), 
                    DiagnosticLogging.WriteLine(line), startedAt);
            };

            WriteTitleLine = line =>
            {
                // Title lines go through WriteLine, so they follow the same file and enable rules.
                DiagnosticLogging.WriteTitleLine(WriteLine, line);
            };
        }
    }
}
