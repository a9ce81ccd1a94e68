using System;
using System.Diagnostics;
using System.Text;
using TalroNia.Lib;

namespace TalroNia {
  /// <summary>
  /// Starts processes for the agent's programs: on a user's desktop with that session's token
  /// (WTSQueryUserToken, which needs LocalSystem), or in session 0 as the calling process. Where
  /// the Windows calls are absent the process is started plainly.
  /// </summary>
  public static class ApplicationLoader {
    public static bool StartProcessOnUserDesktop( int sessionId, string exe, string args ) {
      try {
        IntPtr token;
        if ( !NativeCode.WTSQueryUserToken( sessionId, out token ) )
          return false;

        try {
          var startupInfo = new NativeCode.STARTUPINFO();
          startupInfo.cb = System.Runtime.InteropServices.Marshal.SizeOf( startupInfo );
          startupInfo.lpDesktop = @"winsta0\default";
          NativeCode.PROCESS_INFORMATION processInfo;
          var commandLine = new StringBuilder( "\"" + exe + "\" " + args );

          if ( !NativeCode.CreateProcessAsUser( token, null, commandLine, IntPtr.Zero, IntPtr.Zero,
                                                 false, 0, IntPtr.Zero, null,
                                                 ref startupInfo, out processInfo ) )
            return false;

          NativeCode.CloseHandle( processInfo.hThread );
          NativeCode.CloseHandle( processInfo.hProcess );
          return true;
        } finally {
          NativeCode.CloseHandle( token );
        }
      } catch ( Exception e ) when ( e is DllNotFoundException || e is EntryPointNotFoundException ) {
        return StartPlainly( exe, args );
      }
    }

    public static bool StartProcessOnSessionZero( string exe, string args ) {
      return StartPlainly( exe, args );
    }

    private static bool StartPlainly( string exe, string args ) {
      return Process.Start( new ProcessStartInfo( exe, args ) { UseShellExecute = false } ) != null;
    }
  }
}
