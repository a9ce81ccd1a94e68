/*
 * Applies settings for the agent. It keeps a square logo file in step with its URL setting, stores
 * log-in request and event logging settings through supplied delegates, and renames the log-in
 * user when its name changes. SetSquareLogoUrl chooses between deleting the logo, downloading it
 * again, or leaving it as it is.
 */
using System;
using System.IO;
using QuaroMex.Entities;

namespace TalroNia.Lib
{
    public class SettingsConfiguration
    {
        public static bool DownloadSquareLogo(Action<string> WriteLog, Action DownloadAndSaveFile, string squareLogoUrl)
        {
            if (squareLogoUrl == null)
            {
                return false;
            }

            try
            {
                // Returns true only when DownloadAndSaveFile returns without throwing. A
                // WebException logs the URL and the message; any other exception logs only the
                // message.
                DownloadAndSaveFile();
                return true;
            }
            catch (System.Net.WebException webException)
            {
                WriteLog("Failed to download square logo, URL: [" + squareLogoUrl + "]");
                WriteLog("Error: " + webException.Message);
            }
            catch (System.Exception exception)
            {
                WriteLog("Error: " + exception.Message);
            }

            return false;
        }

        public static void HandleOperatingSystemLogInRequestsConfiguration(
            OperatingSystemLogInRequestsConfiguration currentOperatingSystemLogInRequestConfiguration,
            Action<string, string> renameUser,
            OperatingSystemLogInRequestsConfiguration newOperatingSystemLogInRequestsConfiguration,
            Action<OperatingSystemLogInRequestsConfiguration> updateState)
        {
            // The new configuration is stored before the rename check, so it is saved even when no
            // rename happens or the rename throws.
            updateState(newOperatingSystemLogInRequestsConfiguration);

            // Handle rename login user
            if (newOperatingSystemLogInRequestsConfiguration?.DeleteUserOnLogOff == false
                && currentOperatingSystemLogInRequestConfiguration?.LogInUsername != null
                && newOperatingSystemLogInRequestsConfiguration?.LogInUsername != null
                && currentOperatingSystemLogInRequestConfiguration.LogInUsername != newOperatingSystemLogInRequestsConfiguration.LogInUsername)
            {
                // Renames only when the new DeleteUserOnLogOff is false, both names are non-null
                // and they differ. For example, current X and new Y give renameUser(X, Y).
                renameUser(currentOperatingSystemLogInRequestConfiguration.LogInUsername, newOperatingSystemLogInRequestsConfiguration.LogInUsername);
            }
        }

        public static void SetSquareLogoUrl(
            Func<string> SettingsGetSquareLogoUrl,
            Action<string> SettingsSetSquareLogoUrl,
            string CommonDataPath,
            string SquareLogoPath,
            Func<string, bool> DownloadSquareLogo, 
            Func<string, bool> FileExists,
            Action<string> FileDelete,
            Func<string, DirectoryInfo> CreateDirectory,
            string newSquareLogoUrl)
        {
            string current = SettingsGetSquareLogoUrl();

            // An unchanged URL causes a download only when the logo file is missing.
            if (newSquareLogoUrl != current)
            {
                SettingsSetSquareLogoUrl(newSquareLogoUrl);

                if (newSquareLogoUrl == null)
                {
                    // A cleared URL removes the saved logo file.
                    FileDelete(SquareLogoPath);
                }
                else
                {
                    try
                    {
                        // Errors creating the directory are swallowed, and the download is still
                        // attempted.
                        CreateDirectory(CommonDataPath);
                    }
                    catch(System.Exception)
                    {
                        
                    }

                    DownloadSquareLogo(newSquareLogoUrl);
                }
            }
            else
            {
                if (!FileExists(SquareLogoPath))
                {
                    // Here the new URL equals the stored one, and it is null when both are null.
                    DownloadSquareLogo(newSquareLogoUrl);
                }
            }
        }

        public static void SetWindowsEventLoggingEnabled(bool isEnabled, Action<bool> UpdateState)
        {
            UpdateState(isEnabled);
        }
    }
}
