using System;
using System.Runtime.InteropServices;

namespace PelraRel
{
    internal static class SafeNativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint NativeGetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// The DPI of the window. Where user32 or the call is absent the result is 0, as for a
        /// failed call.
        /// </summary>
        public static uint GetDpiForWindow(IntPtr hwnd)
        {
            try
            {
                return NativeGetDpiForWindow(hwnd);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return 0;
            }
        }
    }
}
