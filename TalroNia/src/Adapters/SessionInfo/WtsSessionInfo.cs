/*
 * Reads Windows Terminal Services session data through P/Invoke: the active console session ID, a
 * session's user name, and whether any active session has a named user. Native buffers returned by
 * the query functions are released with WTSFreeMemory in finally blocks. HasAnyActiveUserSession
 * walks the enumerated session array by hand and calls GetSessionUserName for each candidate
 * session.
 */
using System;
using System.Runtime.InteropServices;

namespace TalroNia.Adapters.SessionInfo
{
    // Contains Windows unique methods for getting user session information.
    // Uses Windows API calls to encapsulate the exact behaviour needed for
    // reasons we need some user info about a session without switching to the
    // session desktop and erasing the login prompt.

    // http://www.pinvoke.net/default.aspx/wtsapi32.WTSQuerySessionInformation
    public class WtsSessionInfo : IPort
    {
        // http://www.pinvoke.net/default.aspx/kernel32.wtsgetactiveconsolesessionid
        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Called with IntPtr.Zero as the server handle, which means the local server.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(
        IntPtr hServer,
        int sessionId,
        WTS_INFO_CLASS wtsInfoClass,
        out IntPtr ppBuffer,
        out int pBytesReturned);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pointer);

        public int? GetActiveConsoleSessionId()
        {
            // The Windows API returns 0xFFFFFFFF when no session is attached to the console, and
            // that case is mapped to null.
            var activeSessionId = WTSGetActiveConsoleSessionId();
            return activeSessionId == UInt32.MaxValue
                ? null
                : (int?)activeSessionId;
        }

        public string GetSessionUserName(int sessionId)
        {
            var buffer = IntPtr.Zero;
            var strLength = 0;
            try
            {
                // A failed call, a null buffer, or a byte count of at most 1 all give null instead
                // of a string.
                if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSUserName, out buffer, out strLength) || buffer == IntPtr.Zero || strLength <= 1)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                // The buffer is freed whenever one was returned, on both the success and the
                // failure paths.
                if (buffer != IntPtr.Zero)
                {
                    WTSFreeMemory(buffer);
                }
            }
        }

        // http://www.pinvoke.net/default.aspx/wtsapi32.WTSEnumerateSessions
        public bool HasAnyActiveUserSession()
        {
            var buffer = IntPtr.Zero;
            var count = 0;
            try
            {
                // Reserved must be 0 and version 1, as the API requires; a failed call or an empty
                // list means no active user session.
                if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out buffer, out count) || buffer == IntPtr.Zero || count <= 0)
                {
                    return false;
                }
                // Entries are read at fixed strides; for example, entry 2 starts at buffer + 2 *
                // size.
                var size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int index = 0; index < count; index++)
                {
                    var info = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + (index * size)), typeof(WTS_SESSION_INFO));
                    // A session counts only if it is in the active state and its user name is not
                    // blank, which costs one extra native query per active session.
                    if (info.State == WTS_CONNECTSTATE_CLASS.WTSActive && !string.IsNullOrWhiteSpace(GetSessionUserName(info.SessionID)))
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    WTSFreeMemory(buffer);
                }
            }
        }

        /// <summary>
        /// The members have no explicit values, so their positions (0 to 9) must stay in the same
        /// order as the native enumeration.
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        // https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/ne-wtsapi32-wts_info_class
        private enum WTS_INFO_CLASS
        {
            /// <summary>
            /// 5 is the native value for the user-name information class, the only class this code
            /// queries.
            /// </summary>
            WTSUserName = 5
        }

        /// <summary>
        /// Field order must match the native structure because PtrToStructure copies it field by
        /// field; pWinStationName is never read here but keeps State at the correct offset.
        /// </summary>
        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;

            public IntPtr pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }
    }
}
