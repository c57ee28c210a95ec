/*
 * Holds four process-wide directory paths in static fields that other code sets and later reads,
 * and empties the backup subfolder of the temp directory. DNSHelper reads the install directory to
 * find its backup file, so SetInstallDirectory must run before any DNSHelper call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using BackgroundLogging;

namespace AgentStorage
{
    class AgentPaths
    {
        /// <summary>
        /// Static, so there is one value per process; each field stays null until its setter runs,
        /// and the setters accept any value, null included.
        /// </summary>
        private static string installDirectory;
        private static string logDirectory;
        private static string backupDirectory;
        private static string tempDirectory;
        public static string GetInstallDirectory()
        {
            return installDirectory;
        }
        public static void SetInstallDirectory(string a)
        {
            installDirectory = a;
        }
        public static string GetLogDirectory()
        {
            return logDirectory;
        }
        public static void SetLogDirectory(string a)
        {
            logDirectory = a;
        }
        public static string GetBackupDirectory()
        {
            return backupDirectory;
        }
        public static void SetBackupDirectory(string a)
        {
            backupDirectory = a;
        }
        public static string GetTempDirectory()
        {
            return tempDirectory;
        }
        public static void SetTempDirectory(string a)
        {
            tempDirectory = a;
        }
        public static void ClearTempFiles()
        {
            // The temp directory must already be set: Path.Combine throws on a null part, and that
            // throw is not caught in this method.
            string path = Path.Combine(GetTempDirectory(), "backup");
            if (Directory.Exists(path))
            {
                // Only files directly in the folder are removed; subfolders and their contents
                // stay.
                foreach (string file in Directory.GetFiles(path))
                {
                    // Each delete is tried on its own, so a file that cannot be deleted is logged
                    // and the rest are still deleted.
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        FileLogger.LogPrefixed("NetworkConfigContext.CleanBackup", "Failed to delete network configuration file (" + path + "): ");
                        FileLogger.LogPrefixed("NetworkConfigContext.CleanBackup", ex.Message ?? "");
                        FileLogger.LogPrefixed("NetworkConfigContext.CleanBackup", ex.StackTrace ?? "");
                    }
                }
            }
        }
    }
}
