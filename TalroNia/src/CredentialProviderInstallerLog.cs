/*
 * Writes credential provider installer diagnostics to a file, looking up the output directory and
 * the enabled flag from core state.
 */
using System;
using QuaroMex.Lib;
using Microsoft.Win32;

namespace TalroNia {
  public class CredentialProviderInstallerLog {
    public System.Action Start;
    public System.Action<string> WriteLine;
    public System.Action<string> WriteTitleLine;
    /// <summary>
    /// Passed by reference to DiagnosticLogging.Start and then to every file write, so Start should
    /// run before WriteLine for writes to see its value.
    /// </summary>
    DateTime startedAt;

    public CredentialProviderInstallerLog() {
      Start = () => {
        DiagnosticLogging.Start( Core.GetCore().State
                                   .GetDiagnosticLoggingOutputDirectory(),
                                 Core.GetCore().State
                                   .IsLocalDiagnosticLoggingEnabled(),
                                 ref startedAt, "TalroNia", WriteLine,
                                 Core.GetCore().State.GetComputerId() );
      };

      // Reads directory and flag on each call, so later state changes take effect; the line goes
      // through DiagnosticLogging.WriteLine first.
      WriteLine = line => {
        DiagnosticLogging.WriteLineToFile( Core.GetCore().State.GetDiagnosticLoggingOutputDirectory(),
                                           "credential-provider-installer-diagnostic-log",
                                           Core.GetCore().State.IsLocalDiagnosticLoggingEnabled(),
                                           DiagnosticLogging.WriteLine(line),
                                           startedAt );
      };

      // Hands WriteLine to DiagnosticLogging, so titles reach the same file as ordinary lines.
      WriteTitleLine = line => { DiagnosticLogging.WriteTitleLine( WriteLine, line ); };
    }
  }
}
