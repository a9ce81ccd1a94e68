using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PelneTia
{
    /// <summary>
    /// Gives a dialog the title bar and colours of the Windows theme, as LauncherWindow does for
    /// itself. Call it once the window handle exists (SourceInitialized).
    /// </summary>
    public static class DialogChrome
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public static void Apply(Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;

            bool isDarkMode = AEModernTheme.AETheme.IsDarkMode;
            if (isDarkMode)
            {
                ThemeOverrides.ApplyDarkMode(window.Resources);
            }

            // Attribute 20 is the DWM immersive dark-mode flag.
            int useDark = isDarkMode ? 1 : 0;
            DwmSetWindowAttribute(hwnd, 20, ref useDark, 4);
        }
    }
}
