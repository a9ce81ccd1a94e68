/*
 * Sends settings-configuration diagnostic lines through QuaroMex.Lib.DiagnosticLogging, reading
 * the output directory and enabled flag from the core state again on every call.
 */
using System;

namespace TalroNia {
  public class SettingsConfigurationLog {
    public Action Start;
    public Action<string> WriteLine;
    public Action<string> WriteTitleLine;
    DateTime startedAt;

    public SettingsConfigurationLog() {
      // The lambda reads WriteLine only when Start runs, so assigning it on the next line is fine;
      // startedAt goes by reference, and WriteLine reads that field on each call.
      Start = () => QuaroMex.Lib.DiagnosticLogging.Start(Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(), Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(), ref startedAt, "TalroNia", WriteLine, Core.GetCore().State.GetComputerId());
      WriteLine = (line) => QuaroMex.Lib.DiagnosticLogging.WriteLineToFile(Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(), "settings-configuration-diagnostic-log", Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(), QuaroMex.Lib.DiagnosticLogging.WriteLine(line), startedAt);
      WriteTitleLine = (line) => QuaroMex.Lib.DiagnosticLogging.WriteTitleLine(WriteLine, line);
    }
  }
}
