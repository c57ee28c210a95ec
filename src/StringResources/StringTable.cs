/*
 * Maps integer keys to fixed strings. GetString returns the string stored under a key, or "" for a
 * key that is not in the table, so a wrong key gives an empty string instead of an exception.
 */
using System.Collections.Generic;

namespace StringResources
{
    /// <summary>
    /// The program's strings, looked up by key with StringTable.GetString(key).
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// The entries fall into groups that are read together. There are log file parts (folder,
        /// extension, date and time formats, separators), then source names that follow LogSource's
        /// eighteen members one for one and in the same order. Next come scheduler log messages and
        /// setting keys such as interval and remediationinterval, the native and WOW6432Node
        /// Uninstall registry paths, and the WMI StdRegProv class with its method and parameter
        /// names. Keys 4654 and 11014 both hold "logs", so editing one leaves the other unchanged.
        /// </summary>
        static Dictionary<int, string> table = new Dictionary<int, string>
        {
            { 290, "]" },
            { 296, "password" },
            { 2522, "request.txt" },
            { 4654, "logs" }, // log folder (Resource.WorkingDirectory)
            { 6028, ".log" },
            { 6040, "local" }, // temp sub-folder, as in Program.cs
            { 8206, "SettingsProvider" }, // AVLog source names = LogSource names = log sub-folders
            { 8244, "AutorunsCollector" },
            { 8312, "EventLogCollector" },
            { 8336, "SysmonLogCollector" },
            { 8362, "InventoryCollector" },
            { 8394, "CleanupJobs" },
            { 8422, "InDepthAnalysis" },
            { 8460, "SecuritySoftware" },
            { 8498, "SigCheck" },
            { 8518, "UninstallJobs" },
            { 8550, "MacroInfoCollector" },
            { 8574, "ThorAnalysisCollector" },
            { 8604, "FileAnalysisCollector" },
            { 8634, "NetworkAdapterTrackingCollector" },
            { 8686, "SecurityControlCollector" },
            { 8734, "RemediationJobs" },
            { 8770, "GenericArtifactsCollector" },
            { 8828, "DeviceInfoCollector" },
            { 8874, "LogWriter" }, // thread name prefix
            { 8896, "_" },
            { 8902, "yyyy-MM-dd" }, // log file name date
            { 8926, "\r\n" }, // starts every log line
            { 8934, "HH:mm:ss.fff" }, // AVLog line time
            { 8962, "  " },
            { 8970, ": " },
            { 8978, "debug.txt" }, // debug flag file in the install folder
            { 9000, "true" }, // its content
            { 9012, "yyyy-MM-dd HH:mm:ss.fff" }, // FileLogger line time
            { 9484, "Scheduler.SetCollectionInterval" },
            { 9550, "{0} collection interval: {1}." },
            { 9612, "Scheduler instance is being created and started." },
            { 9712, "--debug" }, // command-line argument: 10 s loop
            { 9730, "Configuration integrity check passed, agent configured." },
            { 9846, "Configuration integrity check failed, agent not configured." },
            { 9972, "Scheduler created, waiting for the Start call to be made" },
            { 10088, "Configuration integrity check failed: no password is configured." },
            { 10220, "Set the password in the encrypted settings file conf.dat in the install folder, then restart the service" },
            { 10432, "Scheduler.Start" },
            { 10466, "Starting the scheduler." },
            { 10518, "Agent is not configured, stopping in 2 s." },
            { 10606, "Scheduler is running." },
            { 10652, "Scheduler main thread started." },
            { 10718, "Failed to start the scheduler:" },
            { 10776, "Scheduler.Stop" },
            { 10808, "Scheduler stop requested" },
            { 10860, "Scheduler.DoWork" },
            { 10896, "Scheduler work loop begins" },
            { 10952, "Preparing working folders..." },
            { 11014, "logs" }, // backup folder (Resource.WorkingDirectory)
            { 11026, "Working folders ready." },
            { 11074, "Failed to prepare the working folders:" },
            { 11156, "Loop tick, collecting garbage." },
            { 11222, "Checking collection timers." },
            { 11282, "General interval due, clear temp files." },
            { 11364, "Temp files cleared, reading interval" },
            { 11440, "interval" },
            { 11460, "General interval is {0} minutes." },
            { 11530, "sysmoninterval" },
            { 11578, "eventloginterval" },
            { 11630, "indepthinterval" },
            { 11676, "macrointerval" },
            { 11716, "remediationinterval" },
            { 11764, "Scheduler.SetRemoteDebuggingStatus" },
            { 11834, "Checking the product uninstall string." },
            { 11914, "SelbeRia" }, // product DisplayName in the Uninstall keys and folder beside the install folder
            { 11936, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" },
            { 12042, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" },
            { 12172, "DisplayName" },
            { 12198, "WOW6432Node" },
            { 12224, "UninstallString" },
            { 12258, "Found the uninstall string of the product: [" },
            { 12348, "/I" }, // MsiExec /I (modify) ...
            { 12356, "/X" }, // ... becomes /X (remove)
            { 12364, "Uninstall string changed to remove only: [" },
            { 12452, "Uninstall string already removes the product." },
            { 12546, "Failed:" },
            { 12564, "debug" }, // request file content
            { 12578, "install_debug.log" },
            { 12616, "ProductRegistryKey" },
            { 12656, "." },
            { 19004, "0" },
            { 21030, @"root\default" },
            { 21062, "StdRegProv" },
            { 21086, "EnumKey" },
            { 21104, "hDefKey" },
            { 21122, "sSubKeyName" },
            { 21148, "sNames" },
            { 21164, "GetStringValue" },
            { 21196, "sValueName" },
            { 21220, "sValue" },
            { 21236, "CreateKey" },
            { 21258, "SetStringValue" },
            { 21290, "GetDWORDValue" },
            { 21320, "uValue" },
            { 21336, "GetBinaryValue" },
            { 21368, "EnumValues" },
        };

        public static string GetString(int key)
        {
            string value;
            // TryGetValue makes this a single lookup. No entry stores an empty string, so "" from
            // here always means the key is missing.
            return table.TryGetValue(key, out value) ? value : "";
        }
    }
}
