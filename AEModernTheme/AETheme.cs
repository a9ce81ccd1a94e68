using Microsoft.Win32;

namespace AEModernTheme
{
    /// <summary>
    /// The Windows app theme the user picked (Settings, Personalization, Colors).
    /// </summary>
    public static class AETheme
    {
        const string PERSONALIZE_KEY = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>
        /// True when apps are set to the dark theme (AppsUseLightTheme is 0). Light when the value
        /// is missing, as on systems without the setting.
        /// </summary>
        public static bool IsDarkMode
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(PERSONALIZE_KEY))
                {
                    return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
                }
            }
        }
    }
}
