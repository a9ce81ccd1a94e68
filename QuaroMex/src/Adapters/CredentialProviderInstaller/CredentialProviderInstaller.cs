using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaroMex.Adapters.CredentialProviderInstaller {
    /// <summary>
    /// Installs or removes the sign-in credential provider by copying files into the system folder
    /// and writing COM and Credential Providers registry keys.
    /// </summary>
    public class CredentialProviderInstaller : IPort {
        protected const string CREDENTIAL_PROVIDER_CLASSNAME = "BradeLio.Program";
        protected const string CREDENTIAL_PROVIDER_FILENAME = "BradeLio.dll";
        protected const string CREDENTIAL_PROVIDER_GUID = "{00006D50-0000-0000-B090-00006B0B0000}";
        protected const string CREDENTIAL_PROVIDER_NAME = "ValnoRio Credential Provider";
        protected const string CREDENTIAL_PROVIDER_PROJECT_NAME = "BradeLio";
        protected const string DEPENDENCY_COMMON_LIB_FILENAME = "QuaroMex.dll";
        protected const string DEPENDENCY_NEWTONSOFT_FILENAME = "Newtonsoft.Json.dll";
        protected const string DEPENDENCY_CASSIA_FILENAME = "Cassia.dll";
        protected const string DEPENDENCY_WINDOWS_EVENT_LOGGING_FILENAME = "ZallaLin.dll";
        private readonly string InstallationDestDirectoryPath;
        private readonly string InstallationDestDependencyCommonLibFullPath;
        private readonly string InstallationDestDependencyNewtonsoftFullPath;
        private readonly string InstallationDestDependencyCassiaFullPath;
        private readonly string InstallationDestDependencyWindowsEventLoggingFullPath;
        public readonly string InstallationDestFileFullPath;
        private readonly string InstallationSourceDirectoryPath;
        private readonly string InstallationSourceDependencyCommonLibFullPath;
        private readonly string InstallationSourceDependencyNewtonsoftFullPath;
        private readonly string InstallationSourceDependencyCassiaFullPath;
        private readonly string InstallationSourceDependencyWindowsEventLoggingFullPath;
        public readonly string InstallationSourceFileFullPath;
        private Action<string> WriteLog;
        private Action<string> WriteTitleLog;
        public CredentialProviderInstaller(Action<string> writeLog, Action<string> writeTitleLog) {
            // A null system directory becomes empty, so destination paths turn into
            // "\BradeLio.dll" and similar.
            InstallationDestDirectoryPath = Environment.SystemDirectory ?? "";
            InstallationDestDependencyCommonLibFullPath = InstallationDestDirectoryPath + @"\" + DEPENDENCY_COMMON_LIB_FILENAME;
            InstallationDestDependencyNewtonsoftFullPath = InstallationDestDirectoryPath + @"\" + DEPENDENCY_NEWTONSOFT_FILENAME;
            InstallationDestDependencyCassiaFullPath = InstallationDestDirectoryPath + @"\" + DEPENDENCY_CASSIA_FILENAME;
            InstallationDestDependencyWindowsEventLoggingFullPath = InstallationDestDirectoryPath + @"\" + DEPENDENCY_WINDOWS_EVENT_LOGGING_FILENAME;
            InstallationDestFileFullPath = InstallationDestDirectoryPath + @"\" + CREDENTIAL_PROVIDER_FILENAME;

            // Source files are read from the ValnoRio folder under 32-bit Program Files.
            InstallationSourceDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\AutoElevate";
            InstallationSourceDependencyCommonLibFullPath = InstallationSourceDirectoryPath + @"\" + DEPENDENCY_COMMON_LIB_FILENAME;
            InstallationSourceDependencyNewtonsoftFullPath = InstallationSourceDirectoryPath + @"\" + DEPENDENCY_NEWTONSOFT_FILENAME;
            InstallationSourceDependencyCassiaFullPath = InstallationSourceDirectoryPath + @"\" + DEPENDENCY_CASSIA_FILENAME;
            InstallationSourceDependencyWindowsEventLoggingFullPath = InstallationSourceDirectoryPath + @"\" + DEPENDENCY_WINDOWS_EVENT_LOGGING_FILENAME;
            InstallationSourceFileFullPath = InstallationSourceDirectoryPath + @"\" + CREDENTIAL_PROVIDER_FILENAME;

            WriteLog = writeLog;
            WriteTitleLog = writeTitleLog;
        }

        /// <summary>
        /// Creates or opens keyName and sets one value; the default empty keySubKey writes the
        /// key's default value. Failures are only logged, never thrown.
        /// </summary>
        protected void CreateRegistryKeyValue(RegistryKey registryKey, string keyName, string keyValue, string keySubKey = "") {
            try {
                RegistryKey credentialProviderKey = registryKey.CreateSubKey(keyName);
                credentialProviderKey.SetValue(keySubKey, keyValue);
                credentialProviderKey.Close();
            } catch (Exception e) {
                WriteTitleLog("Error: Failed to create registry key");
                WriteLog("Key: \"" + keyName + "\"; Value: \"" + keyValue + "\"");
                WriteLog("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Writes keySubKeys[i] = keyValues[i] pairwise under keyName. Unequal array lengths throw
        /// before any key is created and are logged like other failures.
        /// </summary>
        protected void CreateRegistryKeyValue(RegistryKey registryKey, string keyName, string[] keySubKeys, string[] keyValues) {
            // Kept outside the try so the log shows the pair that failed.
            string keySubKey = "";
            string keyValue = "";
            try {
                if(keySubKeys.Length != keyValues.Length) {
                    throw new ArgumentException(String.Format("keySubValues.Length ({0}) differs from keyValues.Length ({1})", keySubKeys.Length, keyValues.Length));
                }
                RegistryKey credentialProviderKey = registryKey.CreateSubKey(keyName);
                for(int i = 0; i < keySubKeys.Length; i++) {
                    keySubKey = keySubKeys[i];
                    keyValue = keyValues[i];
                    credentialProviderKey.SetValue(keySubKey, keyValue);
                }
                // Skipped if a SetValue throws, leaving the key unclosed.
                credentialProviderKey.Close();
            } catch (Exception e) {
                WriteTitleLog("Error: Failed to create registry subkey");
                WriteLog("Key: \"" + keyName + "\"; Subkey: \"" + keySubKey + "\"; Value: \"" + keyValue + "\"");
                WriteLog("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Returns false rather than throwing when the key is missing or cannot be deleted.
        /// </summary>
        protected bool DeleteRegistryKeyTree(RegistryKey registryKey, string keyName) {
            bool success = true;
            try {
                registryKey.DeleteSubKeyTree(keyName);
            } catch (Exception e) {
                success = false;
                WriteTitleLog("Error: Failed to delete registry key \"" + keyName + "\"");
                WriteLog("Error: " + e.Message);
            }
            return success;
        }
        /// <summary>
        /// Any single copy failure skips the remaining copies, but registration still runs
        /// afterwards and "Install complete" is still logged.
        /// </summary>
        public void Install() {
            WriteTitleLog("Install");
            try {
                // Libraries are copied before the provider itself, overwriting existing files.
                File.Copy(InstallationSourceDependencyCommonLibFullPath, InstallationDestDependencyCommonLibFullPath, true);
                File.Copy(InstallationSourceDependencyNewtonsoftFullPath, InstallationDestDependencyNewtonsoftFullPath, true);
                File.Copy(InstallationSourceDependencyCassiaFullPath, InstallationDestDependencyCassiaFullPath, true);
                File.Copy(InstallationSourceDependencyWindowsEventLoggingFullPath, InstallationDestDependencyWindowsEventLoggingFullPath, true);
                File.Copy(InstallationSourceFileFullPath, InstallationDestFileFullPath, true);
            } catch (Exception e) {
                WriteLog("Error: Failed to copy file to \"" + InstallationDestDirectoryPath + "\"");
                WriteLog("Error: " + e.Message);
            }

            // ProgId key whose default value is the managed class name.
            CreateRegistryKeyValue(Registry.ClassesRoot, CREDENTIAL_PROVIDER_PROJECT_NAME, CREDENTIAL_PROVIDER_CLASSNAME);
            CreateRegistryKeyValue(Registry.ClassesRoot, CREDENTIAL_PROVIDER_PROJECT_NAME + "\\CLSID", CREDENTIAL_PROVIDER_GUID);

            // Registers the class as a managed in-process COM server hosted by mscoree.dll;
            // Assembly and RuntimeVersion must match the built provider assembly.
            CreateRegistryKeyValue(Registry.ClassesRoot, "CLSID\\" + CREDENTIAL_PROVIDER_GUID + "\\InprocServer32", new string[] { "", "ThreadingModel", "Class", "Assembly", "RuntimeVersion" }, new string[] { "mscoree.dll", "Both", CREDENTIAL_PROVIDER_CLASSNAME, "BradeLio, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", "v4.0.30319" });
            CreateRegistryKeyValue(Registry.ClassesRoot, "CLSID\\" + CREDENTIAL_PROVIDER_GUID + "\\InprocServer32\\1.0.0.0", new string[] { "Class", "Assembly", "RuntimeVersion" }, new string[] { CREDENTIAL_PROVIDER_CLASSNAME, "BradeLio, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", "v4.0.30319" });
            CreateRegistryKeyValue(Registry.ClassesRoot, "CLSID\\" + CREDENTIAL_PROVIDER_GUID + "\\ProgId", CREDENTIAL_PROVIDER_PROJECT_NAME);
            // Places the class in the category whose two flags ask for creation on install and
            // deletion on uninstall.
            CreateRegistryKeyValue(Registry.ClassesRoot, "CLSID\\" + CREDENTIAL_PROVIDER_GUID + "\\Implemented Categories\\{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}", new string[] { "ForceCreateOnInstall", "ForceDeleteOnUninstall" }, new string[] { "yes", "yes" });

            // The Credential Providers entry makes the sign-in screen load this CLSID; its default
            // value is the display name.
            CreateRegistryKeyValue(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\Credential Providers\\" + CREDENTIAL_PROVIDER_GUID, CREDENTIAL_PROVIDER_NAME);
            WriteLog("Install complete");
        }

        /// <summary>
        /// Returns false only when file deletion fails; registry deletion errors are logged but do
        /// not change the result.
        /// </summary>
        public bool Uninstall() {
            WriteTitleLog("Uninstall");
            bool success = true;
            string pathToDeleteFile = string.Empty;
            try {
                List<string> filesToDelete = new List<string>();
                filesToDelete.Add(InstallationDestDependencyCommonLibFullPath);
                filesToDelete.Add(InstallationDestDependencyNewtonsoftFullPath);
                filesToDelete.Add(InstallationDestDependencyCassiaFullPath);
                filesToDelete.Add(InstallationDestDependencyWindowsEventLoggingFullPath);
                filesToDelete.Add(InstallationDestFileFullPath);
                // The path is assigned before each delete so the error log names the file that
                // failed; later files are then left in place.
                foreach(string pathToDeleteFile_ in filesToDelete) {
                    File.Delete(pathToDeleteFile = pathToDeleteFile_);
                }
            } catch (Exception e) {
                success = false;
                WriteLog("Error: Failed to delete file at \"" + pathToDeleteFile + "\"");
                WriteLog("Error: " + e.Message);
            }

            try {
                // The first registry failure skips the remaining deletions.
                DeleteRegistryFolder(RegistryHive.ClassesRoot, CREDENTIAL_PROVIDER_PROJECT_NAME);
                DeleteRegistryFolder(RegistryHive.ClassesRoot, "CLSID\\" + CREDENTIAL_PROVIDER_GUID);
                DeleteRegistryFolder(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\Credential Providers\\" + CREDENTIAL_PROVIDER_GUID);
            } catch (Exception e) {
                WriteLog("Error: Failed to delete registry files");
                WriteLog("Error: " + e.Message);
            }

            if(!success) {
                return success;
            }

            WriteLog("Uninstall complete");
            return success;
        }

        /// <summary>
        /// Opens the 64-bit view so a 32-bit process removes the same keys a 64-bit sign-in host
        /// reads. Throws if the key is missing.
        /// </summary>
        private void DeleteRegistryFolder(RegistryHive registryHive, String fullPathKeyToDelete) {
            using (RegistryKey registryKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64)) {
                registryKey.DeleteSubKeyTree(fullPathKeyToDelete);
            }
        }
    }
}
