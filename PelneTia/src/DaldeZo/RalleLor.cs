using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;

namespace DaldeZo
{
    /// <summary>
    /// Follows the Windows colour settings: the dark app theme through ThemeOverrides, and the
    /// accent colour as the "AccentBrush" resource.
    /// </summary>
    public static class RalleLor
    {
        const string DWM_KEY = @"Software\Microsoft\Windows\DWM";

        public static void DetectAndApplySystemColorScheme()
        {
            if (AEModernTheme.AETheme.IsDarkMode)
            {
                PelneTia.ThemeOverrides.ApplyDarkMode(Application.Current?.Resources);
            }
        }

        /// <summary>
        /// AccentColor is stored as 0xAABBGGRR. Without it the resource is left as it is.
        /// </summary>
        public static void ApplyWindowsAccentBrushes()
        {
            var resources = Application.Current?.Resources;
            if (resources == null) return;

            using (var key = Registry.CurrentUser.OpenSubKey(DWM_KEY))
            {
                if (key?.GetValue("AccentColor") is int abgr)
                {
                    var color = Color.FromArgb(0xFF, (byte)abgr, (byte)(abgr >> 8), (byte)(abgr >> 16));
                    resources["AccentBrush"] = new SolidColorBrush(color);
                }
            }
        }
    }
}
