/*
 * Declares P/Invoke signatures and marshalling structs for Windows network-management, session,
 * access-token and process-creation APIs. A token from WTSQueryUserToken or OpenProcessToken can
 * be read with GetTokenInformation, changed with SetTokenInformation, copied by DuplicateTokenEx
 * and handed to CreateProcessAsUser. Each native allocation has its own release call: NetUser
 * buffers go to NetApiBufferFree, ConvertSidToStringSid strings go to LocalFree, and token,
 * process and thread handles go to CloseHandle.
 */
namespace TalroNia.Lib {
    internal static class NativeCode {
        /// <summary>
        /// Level-0 entry for NetUserGetLocalGroups; the Unicode CharSet marshals groupname as an
        /// LPWSTR, which also matches the level-0 entries of NetUserGetGroups.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct LOCALGROUP_USERS_INFO_0 {
            public string groupname;
        }


        /// <summary>
        /// Returns a NET_API_STATUS that is zero on success; a null servername means the local
        /// computer, and an entriesread below totalentries means prefmaxlen cut the list short.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Netapi32.dll", EntryPoint = "NetUserGetLocalGroups", SetLastError = true)]
        public extern static int NetUserGetLocalGroups([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string servername, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string username, int level, int flags, out System.IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries);

        /// <summary>
        /// Same calling pattern for global groups, with no flags parameter; bufptr is released with
        /// NetApiBufferFree.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Netapi32.dll", EntryPoint = "NetUserGetGroups", SetLastError = true)]
        public extern static int NetUserGetGroups([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string servername, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string username, int level, out System.IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries);

        /// <summary>
        /// Gives the primary token of a session's user; the caller needs LocalSystem with
        /// SeTcbPrivilege, and the handle is released with CloseHandle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Wtsapi32.dll", EntryPoint = "WTSQueryUserToken")]
        public extern static bool WTSQueryUserToken(int sessionId, out System.IntPtr phToken);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(System.IntPtr hSnapshot);

        [System.Runtime.InteropServices.DllImport("Netapi32.dll", SetLastError = true)]
        public static extern int NetApiBufferFree(System.IntPtr Buffer);

        /// <summary>
        /// Usually called twice: first with a zero pointer and length, so that it fails and sets
        /// ReturnLength, then with a buffer of that size.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(
                System.IntPtr TokenHandle,
                TOKEN_INFORMATION_CLASS TokenInformationClass,
                System.IntPtr TokenInformation,
                uint TokenInformationLength,
                out uint ReturnLength);

        /// <summary>
        /// Values must match the native enum: only TokenUser is set and the rest count up from it,
        /// so TokenGroups is 2 and TokenSessionId is 12; reordering the members shifts each later
        /// value.
        /// </summary>
        public enum TOKEN_INFORMATION_CLASS {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId,
            TokenGroupsAndPrivileges,
            TokenSessionReference,
            TokenSandBoxInert,
            TokenAuditPolicy,
            TokenOrigin
        }

        /// <summary>
        /// Groups is declared with one element, but the native buffer holds GroupCount entries;
        /// entry i lies at the Groups offset plus i times the entry size, which on 64-bit is 8 + 16
        /// × i.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct TOKEN_GROUPS {
            public uint GroupCount;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 1)]
            public SID_AND_ATTRIBUTES[] Groups;
        }

        public struct SID_AND_ATTRIBUTES {
            public System.IntPtr Sid;
            public int Attributes;
        }

        /// <summary>
        /// The string written to ptrSid must be freed with LocalFree.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool ConvertSidToStringSid(System.IntPtr pSID, out System.IntPtr ptrSid);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern System.IntPtr LocalFree(System.IntPtr hMem);

        /// <summary>
        /// cb must be set to Marshal.SizeOf of this struct before it is passed to
        /// CreateProcessAsUser.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct STARTUPINFO {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public System.IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION {
            public System.IntPtr hProcess;
            public System.IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// lpCommandLine is a StringBuilder because the Unicode function may write into that
        /// buffer; hToken must be a primary token.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateProcessAsUser(System.IntPtr hToken, string lpApplicationName, System.Text.StringBuilder lpCommandLine, System.IntPtr lpProcessAttributes, System.IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, System.IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Reports the process id of the client connected to a named-pipe server handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetNamedPipeClientProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle Pipe, out uint ClientProcessId);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(System.IntPtr ProcessHandle, uint DesiredAccess, out System.IntPtr TokenHandle);

        /// <summary>
        /// TokenType 1 is a primary token, as CreateProcessAsUser needs.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(System.IntPtr hExistingToken, uint dwDesiredAccess, System.IntPtr lpTokenAttributes, int ImpersonationLevel, int TokenType, out System.IntPtr phNewToken);

        /// <summary>
        /// Passing the data as ref int fits only classes whose data is one 32-bit value, such as
        /// TokenSessionId, with a length of 4.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool SetTokenInformation(System.IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, ref int TokenInformation, int TokenInformationLength);
    }
}
