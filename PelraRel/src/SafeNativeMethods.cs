using System;
using System.Runtime.InteropServices;

namespace PelraRel
{
    internal static class SafeNativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint NativeGetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// The DPI of the window. Where user32 or the call is absent the window is taken as unscaled
        /// (96 DPI, 100%), the default the forms' scaling assumes; 0, what a failed call returns on
        /// Windows, would size the forms to nothing.
        /// </summary>
        public static uint GetDpiForWindow(IntPtr hwnd)
        {
            try
            {
                return NativeGetDpiForWindow(hwnd);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return 96;
            }
        }
    }
}
