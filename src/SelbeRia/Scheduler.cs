/*
 * Runs a periodic collection loop on a background thread, deciding once per pass (60 seconds, or
 * 10 seconds in debug mode) which collectors to run. The constructor publishes the static
 * instance, checks that a required setting exists, may delete a leftover log file, and may rewrite
 * one registry value. Start launches the worker only when that check passed, and Stop clears the
 * flag the loop tests. Each collection type pairs an interval (counted in passes) with a has-run
 * flag. The loop clears a flag when it launches that collector, and within this class only
 * CollectionFinished sets it back, so such a type cannot start again until it reports completion.
 */
using AgentStorage;
using App.Text;
using BackgroundLogging;
using SelbeRia.Collections;
using Newtonsoft.Json.Linq;
using StringResources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SelbeRia
{
    public class Scheduler
    {
        /// <summary>
        /// Set by every constructor call, so it holds the most recently constructed scheduler.
        /// SetCollectionInterval writes through it, so that method throws NullReferenceException if
        /// no Scheduler has been constructed yet.
        /// </summary>
        private static Scheduler _instance = null;
        public static Scheduler Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Supplied by the caller through the three-argument constructor and null for the other
        /// two. Stop signals it so that whoever waits on it is released.
        /// </summary>
        private AutoResetEvent stopSignal = null;
        private Thread mainThread = null;
        /// <summary>
        /// The worker loop's condition. Start sets it true before starting the thread, and Stop
        /// sets it false. The loop only reads it after a full pass and its sleep, so a stop takes
        /// effect up to one wait interval later.
        /// </summary>
        private bool keepRunning = false;
        private string filePath = "";

        /// <summary>
        /// Only shortens the sleep between passes from 60 s to 10 s, which makes every interval
        /// count 10-second ticks instead of minutes.
        /// </summary>
        private bool debug = false;

        /// <summary>
        /// Result of ConfigurationIntegrityCheck, set in the constructor. When false, Start
        /// schedules a shutdown instead of launching the worker.
        /// </summary>
        private bool isConfigured = false;


        /// <summary>
        /// Each member except General maps to one interval field and one has-run flag. General has
        /// an interval but no flag, so it runs purely on time.
        /// </summary>
        public enum CollectionType
        {
            General = 0,
            Inventory = 1,
            Autoruns = 2,
            SecuritySoftware = 3,
            FileAnalysis = 4,
            Thor = 5,
            NetworkAdapter = 6,
            SecurityControl = 7,
            RemediationJob = 8,
            GenericArtifacts = 9,
            SysmonLog = 10,
            EventLog = 11,
            InDepth = 12,
            Macro = 13,
        }

        /// <summary>
        /// Intervals are measured in loop passes, not wall-clock minutes. All of them start at 10.
        /// A parsed value of 0 or below makes the check counter &gt;= interval true on every pass.
        /// </summary>
        private int collectionMinutes = 10;
        private int collectionMinutesSysmon = 10;
        private int collectionMinutesEventLog = 10;
        private int collectionMinutesMacro = 10;
        private int collectionMinutesInDepth = 10;
        private int collectionMinutesSecurityControl = 10;
        private int collectionMinutesNetworkMap = 10;
        private int collectionMinutesThor = 10;
        private int collectionMinutesFileAnalysis = 10;
        private int collectionMinutesSecuritySoftware = 10;
        private int collectionMinutesAutorunsList = 10;
        private int collectionMinutesInventory = 10;
        private int collectionMinutesRemediationJobs = 10;
        private int collectionMinutesGenericArtifacts = 10;

        /// <summary>
        /// Start true so that every gated collector is eligible on the first pass. A flag stays
        /// false after launch until CollectionFinished is called for that type, so a collector that
        /// never reports completion never runs again.
        /// </summary>
        private bool hasThorRun = true;
        private bool hasSysmonRun = true;
        private bool hasEventLogRun = true;
        private bool hasInDepthRun = true;
        private bool hasMacroRun = true;
        private bool hasAutorunsListRun = true;
        private bool hasInventoryRun = true;
        private bool hasSecuritySoftwareRun = true;
        private bool hasFileAnalysisRun = true;
        private bool hasNetworkMapRun = true;
        private bool hasSecurityControlRun = true;
        private bool hasRemediationJobsRun = true;
        private bool hasGenericArtifactsRun = true;

        /// <summary>
        /// Re-arms one collector so the loop may launch it again once its counter has reached its
        /// interval. General has no case here and is ignored.
        /// </summary>
        public void CollectionFinished(CollectionType collectionType)
        {
            switch(collectionType)
            {
                case CollectionType.Inventory:
                    hasInventoryRun = true;
                    break;
                case CollectionType.Autoruns:
                    hasAutorunsListRun = true;
                    break;
                case CollectionType.SecuritySoftware:
                    hasSecuritySoftwareRun = true;
                    break;
                case CollectionType.FileAnalysis:
                    hasFileAnalysisRun = true;
                    break;
                case CollectionType.Thor:
                    hasThorRun = true;
                    break;
                case CollectionType.NetworkAdapter:
                    hasNetworkMapRun = true;
                    break;
                case CollectionType.SecurityControl:
                    hasSecurityControlRun = true;
                    break;
                case CollectionType.RemediationJob:
                    hasRemediationJobsRun = true;
                    break;
                case CollectionType.GenericArtifacts:
                    hasGenericArtifactsRun = true;
                    break;
                case CollectionType.SysmonLog:
                    hasSysmonRun = true;
                    break;
                case CollectionType.EventLog:
                    hasEventLogRun = true;
                    break;
                case CollectionType.InDepth:
                    hasInDepthRun = true;
                    break;
                case CollectionType.Macro:
                    hasMacroRun = true;
                    break;
            }
        }
        public void SetCollectionInterval(CollectionType collectionType, string intervalAsString)
        {
            // TryParse writes 0 to the out variable on failure, so the explicit reset below is
            // what produces the default. For example, "abc" or null gives 10, "0" gives 0, and
            // "-5" is accepted as -5.
            int collectionMinutes = 10;
            if(!Int32.TryParse(intervalAsString, out collectionMinutes))
            {
                collectionMinutes = 10;
            }
            // Writes to the static instance rather than this. With a single scheduler they are the
            // same object.
            switch (collectionType)
            {
                case CollectionType.General:
                    Scheduler._instance.collectionMinutes = collectionMinutes;
                    break;
                case CollectionType.Inventory:
                    Scheduler._instance.collectionMinutesInventory = collectionMinutes;
                    break;
                case CollectionType.Autoruns:
                    Scheduler._instance.collectionMinutesAutorunsList = collectionMinutes;
                    break;
                case CollectionType.SecuritySoftware:
                    Scheduler._instance.collectionMinutesSecuritySoftware = collectionMinutes;
                    break;
                case CollectionType.FileAnalysis:
                    Scheduler._instance.collectionMinutesFileAnalysis = collectionMinutes;
                    break;
                case CollectionType.Thor:
                    Scheduler._instance.collectionMinutesThor = collectionMinutes;
                    break;
                case CollectionType.NetworkAdapter:
                    Scheduler._instance.collectionMinutesNetworkMap = collectionMinutes;
                    break;
                case CollectionType.SecurityControl:
                    Scheduler._instance.collectionMinutesSecurityControl = collectionMinutes;
                    break;
                case CollectionType.RemediationJob:
                    Scheduler._instance.collectionMinutesRemediationJobs = collectionMinutes;
                    break;
                case CollectionType.GenericArtifacts:
                    Scheduler._instance.collectionMinutesGenericArtifacts = collectionMinutes;
                    break;
                case CollectionType.SysmonLog:
                    Scheduler._instance.collectionMinutesSysmon = collectionMinutes;
                    break;
                case CollectionType.EventLog:
                    Scheduler._instance.collectionMinutesEventLog = collectionMinutes;
                    break;
                case CollectionType.InDepth:
                    Scheduler._instance.collectionMinutesInDepth = collectionMinutes;
                    break;
                case CollectionType.Macro:
                    Scheduler._instance.collectionMinutesMacro = collectionMinutes;
                    break;
            }
            // Logs the raw input string, not the parsed number, so a fallback to 10 appears in the
            // log with the original text.
            FileLogger.Append(StringTable.GetString(1406803387 ^ 1406810295), string.Format(StringTable.GetString(-849574708 ^ -849567358), collectionType, intervalAsString), false);
        }

        /// <summary>
        /// A null waiter means Stop can only clear keepRunning and has no event to signal.
        /// </summary>
        public Scheduler() : this(null, false) { }
        public Scheduler(bool debug) : this(null, debug) { }
        /// <summary>
        /// Steps run in this order: store debug and waiter, publish the static instance, run the
        /// configuration check, handle the previous request file, then adjust the registry value.
        /// The request file and registry steps run whether or not the check passed.
        /// </summary>
        public Scheduler(AutoResetEvent waiter, bool debug)
        {
            FileLogger.LogMessage(StringTable.GetString(-2088205470 ^ -1440987183 ^ 697622847), true);
            this.debug = debug;
            this.stopSignal = waiter;
            Scheduler._instance = this;

            // An attached debugger forces the short 10-second pass regardless of the debug
            // argument.
            if (Debugger.IsAttached)
            {
                this.debug = true;
            }

            // The command line is only scanned when the check passes. Any argument equal to the
            // string-table entry turns on debug. GetCommandLineArgs also includes the program name
            // as its first element.
            if(ConfigurationIntegrityCheck())
            {
                this.isConfigured = true;
                List<string> argList = Environment.GetCommandLineArgs().ToList();
                foreach(string arg in argList)
                {
                    if(arg == StringTable.GetString(-95778265 ^ -95768617))
                    {
                        this.debug = true;
                        break;
                    }
                }

                FileLogger.LogMessage(StringTable.GetString(21205278 ^ 21215004), true);
            }
            else
            {
                this.isConfigured = false;
                // The failure is logged only when the outer SelbeRia instance already exists.
                if (SelbeRia.Instance != null)
                {
                    FileLogger.LogMessage(StringTable.GetString(unchecked(-302698561 - 1886126479) ^ 2106132550), false);
                }
            }

            RemovePreviousRequestFile();

            SetRemoteDebuggingStatus();

            FileLogger.LogMessage(StringTable.GetString(-471680791 ^ -471687651), false);
        }

        /// <summary>
        /// The only condition checked is that one named setting is neither null nor empty. If it is
        /// missing, two log messages are written and false is returned.
        /// </summary>
        private bool ConfigurationIntegrityCheck()
        {
            bool integrityPassing = true;

            bool passwordAvailable = false;
            string password = SettingsProvider.GetInstance().GetSetting(StringTable.GetString(-667683379 ^ -667683611));
            if (!string.IsNullOrEmpty(password))
            {
                passwordAvailable = true;
            }

            if (!passwordAvailable)
            {
                integrityPassing = false;
                FileLogger.LogMessage(StringTable.GetString(466152537 ^ 466144049), false);
                FileLogger.LogMessage(StringTable.GetString(-1792162801 ^ -1792154653), false);
            }

            return integrityPassing;
        }

        /// <summary>
        /// Exceptions raised while starting are logged and not rethrown, so a failed Start leaves
        /// the scheduler idle without the caller being told.
        /// </summary>
        public void Start()
        {
            try
            {
                FileLogger.Append(StringTable.GetString(-714963606 ^ 951259135 ^ -305028523), $"{StringTable.GetString(unchecked(1285445614 + 409212576) ^ 1694647916)}", true);
                if (!this.isConfigured)
                {
                    FileLogger.Append(StringTable.GetString(unchecked(-(-1211292655)) ^ 1211298607), StringTable.GetString(1850928276 << 4 ^ -449912746), false);
                    // Start returns at once. A separate foreground thread waits 2 seconds and then
                    // stops either the outer SelbeRia instance, if it exists, or this scheduler.
                    new Thread(delegate ()
                    {
                        Thread.Sleep(2000);
                        if (SelbeRia.Instance != null) SelbeRia.Instance.Stop(); else this.Stop();
                    }).Start();
                }
                else
                {
                    // The install directory comes from the running executable's location. It must
                    // be set before the worker starts, because DoWork builds its log and backup
                    // paths from it.
                    this.filePath = Process.GetCurrentProcess().MainModule.FileName;

                    AgentPaths.SetInstallDirectory(Path.GetDirectoryName(this.filePath));

                    // Must be true before the thread starts, or the first while check would end
                    // DoWork immediately.
                    this.keepRunning = true;
                    this.mainThread = new Thread(new ThreadStart(this.DoWork));
                    // A background thread does not keep the process alive, so process exit can end
                    // it mid-pass.
                    this.mainThread.IsBackground = true;
                    this.mainThread.Start();

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine(StringTable.GetString(-1743361372 ^ -1743371318));
                    FileLogger.Append(StringTable.GetString(1954507371 ^ 1954497195), StringTable.GetString(unchecked(-(797657232)) ^ -797663508), false);
                }
            }
            catch (Exception ex)
            {
                FileLogger.Append(StringTable.GetString(-41468702 ^ -41479134), StringTable.GetString(unchecked(-(-86360034)) ^ 86349372), false);
                FileLogger.Append(StringTable.GetString(~-1096461297 ^ 1096450864), ex.Message ?? "", false);
                FileLogger.Append(StringTable.GetString(~-926508492 ^ 926502155), ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Does not join or interrupt the worker. The worker leaves its loop only after finishing
        /// its current pass and sleep.
        /// </summary>
        public void Stop()
        {
            this.keepRunning = false;
            if (this.stopSignal != null)
            {
                // Set is called twice. On an AutoResetEvent each Set releases at most one waiting
                // thread, and a Set on an event that is already signaled has no further effect.
                this.stopSignal.Set();
                this.stopSignal.Set();
            }

            FileLogger.Append(StringTable.GetString(-1966439627 ^ -1966429907), StringTable.GetString(unchecked(-(1828339580)) ^ -1828328772), false);
        }

        /// <summary>
        /// Body of the worker thread: one-time directory setup, then the pass loop, until
        /// keepRunning is false.
        /// </summary>
        private void DoWork()
        {
            FileLogger.Append(StringTable.GetString(~-646626724 ^ 646617039), StringTable.GetString(1723431832 ^ 1723420936), true);
            // Each counter holds the number of passes since its collector last ran. Starting at 10
            // equals the default intervals, so every collector is due on the first pass.
            int minuteCounter = 10;
            int sysmonCounter = 10;
            int eventLogCounter = 10;
            int inDepthCounter = 10;
            int macroCounter = 10;
            int auCounter = 10;
            int invCounter = 10;
            int secswCounter = 10;
            int farCounter = 10;
            int netmapCounter = 10;
            int secctrlcounter = 10;
            int thorCounter = 10;
            int rjCounter = 10;
            int gaCounter = 10;
            // Setup failures are logged, and the loop still runs afterwards.
            try
            {
                FileLogger.Append(StringTable.GetString(459088781 ^ 459082209), StringTable.GetString(1690265149 >> 5 ^ 52810233), true);
                // Log and backup directories live under the install directory set in Start.
                AgentPaths.SetLogDirectory(Path.Combine(AgentPaths.GetInstallDirectory(), StringTable.GetString(74051535 ^ 74055137)));
                AgentPaths.SetBackupDirectory(Path.Combine(AgentPaths.GetInstallDirectory(), StringTable.GetString(unchecked(-(1726272231)) ^ -1726282209)));

                if (!Directory.Exists(AgentPaths.GetLogDirectory()))
                {
                    Directory.CreateDirectory(AgentPaths.GetLogDirectory());
                }
                
                if (!Directory.Exists(AgentPaths.GetBackupDirectory()))
                {
                    Directory.CreateDirectory(AgentPaths.GetBackupDirectory());
                }

                // The temp directory and one fixed subfolder inside it are created if absent.
                if (!Directory.Exists(AgentPaths.GetTempDirectory()))
                {
                    Directory.CreateDirectory(AgentPaths.GetTempDirectory());
                }
                
                if (!Directory.Exists(Path.Combine(AgentPaths.GetTempDirectory(), StringTable.GetString(unchecked(-(-1711035797)) ^ 1711030797))))
                {
                    Directory.CreateDirectory(Path.Combine(AgentPaths.GetTempDirectory(), StringTable.GetString(-1909994576 << 3 ^ 1899907608)));
                }
                

                FileLogger.Append(StringTable.GetString(-466356731 ^ -466363287), StringTable.GetString(294977729 >> 6 ^ 4620049), false);
            }
            catch (Exception ex)
            {
                FileLogger.Append(StringTable.GetString(1022521366 ^ 1022515834), StringTable.GetString(unchecked(-(778969210)) ^ -778963772), false);
                FileLogger.Append(StringTable.GetString(unchecked(-(797657232)) ^ -797663972), ex.Message ?? "", false);
                FileLogger.Append(StringTable.GetString(459088781 ^ 459082209), ex.StackTrace ?? "", false);
            }

            // No exception handler wraps the loop body, so a throw from any Collect or settings
            // lookup ends the worker thread.
            while (this.keepRunning)
            {
                FileLogger.Append(StringTable.GetString(1296607145 ^ 1296600517), StringTable.GetString(-849574708 ^ -849563816), true);
                // Forces a full garbage collection and runs pending finalizers at the start of
                // every pass.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                FileLogger.Append(StringTable.GetString(-1474279996 ^ -1474269272), StringTable.GetString(-2088205470 ^ -1440987183 ^ 697626469), false);

                // The general block runs on time alone. Its interval is reloaded from settings
                // after each run. For example, if the setting reads "30", the counter resets to 0,
                // is incremented at the end of each pass, and reaches 30 thirty passes later.
                if (minuteCounter >= this.collectionMinutes)
                {
                    SettingsCollector collector = new SettingsCollector();
                    collector.Collect();

                    DeviceInfoCollector deviceInfoCollector = new DeviceInfoCollector();
                    deviceInfoCollector.Collect();

                    FileLogger.Append(StringTable.GetString(-31108246 << 6 ^ -1990922004), StringTable.GetString(-482807847 ^ -482819125), true);
                    // Temp files are cleared right after the settings and device-info collectors.
                    AgentPaths.ClearTempFiles();

                    FileLogger.Append(StringTable.GetString(unchecked(1950187251 - -693901497) ^ -1650868800), StringTable.GetString(-1152140523 ^ -1152149647), false);
                   
                    SetCollectionInterval(CollectionType.General, SettingsProvider.GetInstance().GetSetting(StringTable.GetString(1983883082 ^ 1983876090)));

                    minuteCounter = 0;
                    FileLogger.Append(StringTable.GetString(-648886065 >> 5 ^ -20267990), string.Format(StringTable.GetString(-216267032 << 4 ^ 834683460), this.collectionMinutes), false);
                }

                // The flag is cleared before Collect, so this type stays blocked until
                // CollectionFinished re-arms it. While it is blocked its counter keeps growing.
                // For example, with interval 10 and a completion reported at count 25, the
                // collector runs again on the next pass and its counter then restarts from 0.
                if (sysmonCounter >= collectionMinutesSysmon && hasSysmonRun)
                {
                    hasSysmonRun = false;
                    Collections.SysmonLogCollector sysmonCollector = new Collections.SysmonLogCollector();
                    sysmonCollector.Collect();

                    // The interval is refreshed from settings after each Sysmon run, and the new
                    // value applies from the next check.
                    SetCollectionInterval(CollectionType.SysmonLog, SettingsProvider.GetInstance().GetSetting(StringTable.GetString(unchecked(-1870917879 + 114291059) ^ -1756615306)));

                    sysmonCounter = 0;
                }

                if (eventLogCounter >= collectionMinutesEventLog && hasEventLogRun)
                {
                    hasEventLogRun = false;
                    Collections.EventLogCollector eventLogCollector = new Collections.EventLogCollector();
                    eventLogCollector.Collect();

                    // Same refresh-after-run step, here for the event-log interval.
                    SetCollectionInterval(CollectionType.EventLog, SettingsProvider.GetInstance().GetSetting(StringTable.GetString(unchecked(889471991 - -1791904260) ^ -1613586239)));

                    eventLogCounter = 0;
                }

                if (inDepthCounter >= collectionMinutesInDepth && hasInDepthRun)
                {
                    hasInDepthRun = false;
                    Collections.InDepthAnalysis inDepthCollector = new Collections.InDepthAnalysis();
                    inDepthCollector.Collect();

                    // Same refresh-after-run step, here for the in-depth interval.
                    SetCollectionInterval(CollectionType.InDepth, SettingsProvider.GetInstance().GetSetting(StringTable.GetString(294977729 >> 6 ^ 4618605)));

                    inDepthCounter = 0;
                }

                if (macroCounter >= collectionMinutesMacro && hasMacroRun)
                {
                    hasMacroRun = false;
                    Collections.MacroInfoCollector collector = new Collections.MacroInfoCollector();

                    collector.Collect();

                    // Same refresh-after-run step, here for the macro interval.
                    SetCollectionInterval(CollectionType.Macro, SettingsProvider.GetInstance().GetSetting(StringTable.GetString(1901008640 ^ 1901017756)));

                    macroCounter = 0;
                }

                // Autoruns, inventory, security software, file analysis, Thor, network adapter,
                // security control and generic artifacts do not reload their intervals inside this
                // loop. They keep their current value, 10 by default, unless another caller uses
                // SetCollectionInterval.
                if (auCounter >= collectionMinutesAutorunsList && hasAutorunsListRun)
                {
                    hasAutorunsListRun = false;
                    Autoruns.AutorunsCollector alCollector = new Autoruns.AutorunsCollector();
                    alCollector.Collect();

                    auCounter = 0;
                }

                if (invCounter >= collectionMinutesInventory && hasInventoryRun)
                {
                    hasInventoryRun = false;
                    Autoruns.InventoryCollector inventoryCollector = new Autoruns.InventoryCollector();
                    inventoryCollector.Collect();

                    invCounter = 0;
                }

                if (secswCounter >= collectionMinutesSecuritySoftware && hasSecuritySoftwareRun)
                {
                    hasSecuritySoftwareRun = false;
                    Collections.SecuritySoftware secswCollector = new Collections.SecuritySoftware();
                    secswCollector.Collect();

                    secswCounter = 0;
                }

                if (farCounter >= collectionMinutesFileAnalysis && hasFileAnalysisRun)
                {
                    hasFileAnalysisRun = false;
                    Collections.FileAnalysisCollector farCollector = new Collections.FileAnalysisCollector();
                    farCollector.Collect();

                    farCounter = 0;
                }

                if (thorCounter >= collectionMinutesThor && hasThorRun)
                {
                    hasThorRun = false;
                    Collections.ThorAnalysisCollector thorCollector = new Collections.ThorAnalysisCollector();
                    thorCollector.Collect();

                    thorCounter = 0;
                }

                if (netmapCounter >= collectionMinutesNetworkMap && hasNetworkMapRun)
                {
                    hasNetworkMapRun = false;
                    Collections.NetworkAdapterTrackingCollector netmapCollector = new Collections.NetworkAdapterTrackingCollector();
                    netmapCollector.Collect();

                    netmapCounter = 0;
                }

                if (secctrlcounter >= collectionMinutesSecurityControl && hasSecurityControlRun)
                {
                    hasSecurityControlRun = false;
                    Collections.SecurityControlCollector secControlCollector = new Collections.SecurityControlCollector();
                    secControlCollector.Collect();

                    secctrlcounter = 0;
                }

                if (rjCounter >= collectionMinutesRemediationJobs && hasRemediationJobsRun)
                {
                    hasRemediationJobsRun = false;
                    Collections.RemediationJobs rjCollector = new Collections.RemediationJobs();
                    rjCollector.Collect();

                    // Same refresh-after-run step, here for the remediation-job interval.
                    SetCollectionInterval(CollectionType.RemediationJob, SettingsProvider.GetInstance().GetSetting(StringTable.GetString(-216267032 << 4 ^ 834683716)));

                    rjCounter = 0;
                }

                if (gaCounter >= collectionMinutesGenericArtifacts && hasGenericArtifactsRun)
                {
                    hasGenericArtifactsRun = false;
                    Collections.GenericArtifactsCollector gaCollector = new Collections.GenericArtifactsCollector();
                    gaCollector.Collect();

                    gaCounter = 0;
                }

                // One pass is one tick for every counter, so 60 s normally and 10 s in debug mode.
                int waitTimeMS = 60000;
                //shorten up the collection interval so we can debug the service easier
                if (this.debug)
                {
                    waitTimeMS = 10000;
                }

                // Counters are incremented after all collector checks, so a counter reset to 0 in
                // this pass reads 1 on the next pass.
                minuteCounter++;
                sysmonCounter++;
                eventLogCounter++;
                inDepthCounter++;
                macroCounter++;
                auCounter++;
                invCounter++;
                secswCounter++;
                farCounter++;
                thorCounter++;
                netmapCounter++;
                secctrlcounter++;
                rjCounter++;
                gaCounter++;
                // The sleep comes after the increments, so Stop is noticed only after it ends.
                Thread.Sleep(waitTimeMS);
            }
        }

        /// <summary>
        /// Searches two registry paths under HKLM. For each path it looks for the first subkey
        /// whose named value equals a fixed string. In the matching key, if one specific value
        /// contains a given substring, that substring is replaced and the result is written back.
        /// The search stops at the first matching subkey, whether or not a change was made.
        /// </summary>
        private void SetRemoteDebuggingStatus()
        {
            FileLogger.Append(StringTable.GetString(-657482497 ^ -657477365), StringTable.GetString(-142446508 >> 2 ^ -35605969), false);
            string remoteDebugTrackingKeyValue = StringTable.GetString(-1356882603 ^ -1356876833);
            string[] remoteDebugTrackingKeyPaths = new string[2]
            {
                StringTable.GetString(-252646648 ^ -252656216),
                StringTable.GetString(unchecked(22574358 - 1221382593) ^ -1198814113)
            };
            string remoteDebugTrackingSubKey = StringTable.GetString(-1909994576 << 3 ^ 1899917836);
            try
            {
                foreach (string currentSubKey in remoteDebugTrackingKeyPaths)
                {
                    Microsoft.Win32.RegistryKey localkey = null;
                    // A path containing the string-table marker opens the 32-bit registry view,
                    // and any other path opens the 64-bit view.
                    if (currentSubKey.Contains(StringTable.GetString(-1924266054 ^ -1924257764)))
                    {
                        localkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);

                    }
                    else
                    {
                        localkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    }

                    // Opened writable, which needs write access to HKLM. A missing key returns
                    // null and the next path is tried.
                    localkey = localkey.OpenSubKey(currentSubKey, true);
                    if (localkey == null)
                    {
                        continue;
                    }
                    string[] allsubKeys = localkey.GetSubKeyNames();
                    Microsoft.Win32.RegistryKey targetKey = null;
                    foreach (string key in allsubKeys)
                    {
                        // Subkeys are opened writable because the matching one may be modified.
                        // GetValue returns the empty-string default when the value is absent, so
                        // such keys compare as empty.
                        Microsoft.Win32.RegistryKey currentKeyToCheck = localkey.OpenSubKey(key, true);
                        var keyValue = currentKeyToCheck.GetValue(remoteDebugTrackingSubKey, string.Empty);

                        // Culture-sensitive comparison, and the first matching subkey wins.
                        if (string.Equals(remoteDebugTrackingKeyValue, keyValue.ToString(), StringComparison.CurrentCulture))
                        {
                            targetKey = currentKeyToCheck;

                            break;
                        }
                    }

                    if (targetKey != null)
                    {
                        foreach (string keyvalueName in targetKey.GetValueNames())
                        {
                            // Only one value name is examined. If it lacks the substring, a
                            // message is logged and nothing is written.
                            if (keyvalueName == StringTable.GetString(1786970659 ^ 1786981859))
                            {
                                string value = targetKey.GetValue(keyvalueName).ToString();
                                FileLogger.Append(StringTable.GetString(336430176 << 1 ^ 672867636), StringTable.GetString(-849574708 ^ -849564882) + value + StringTable.GetString(200367117 ^ 200367407), false);
                                if (value.Contains(StringTable.GetString(unchecked(22574358 - 1221382593) ^ -1198812311)))
                                {
                                    // Writes the text with the substring replaced to a value name
                                    // taken from the string table, then logs the new text.
                                    targetKey.SetValue(StringTable.GetString(597333481 ^ 597342761), value.Replace(StringTable.GetString(unchecked(-2043019250 - -209458043) ^ -1833557067), StringTable.GetString(-482807847 ^ -482812003)));
                                    FileLogger.Append(StringTable.GetString(-1028971571 ^ -1028977095), StringTable.GetString(1681226015 ^ 1681213779) + value.Replace(StringTable.GetString(unchecked(-(1696067299)) ^ -1696063199), StringTable.GetString(-253590334 ^ 815272976 ^ -1065705322)) + StringTable.GetString(466152537 ^ 466152827), false);
                                    break;
                                }
                                else
                                {
                                    FileLogger.Append(StringTable.GetString(74051535 ^ 74039867), StringTable.GetString(1022521366 ^ 1022509234), false);
                                }
                            }
                        }

                        // Leaves the outer loop after the first matching subkey, so the second
                        // path is examined only when the first has no match.
                        break;
                    }
                    else
                    {
                        if (localkey != null)
                        {
                            localkey.Dispose();
                            localkey = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Append(StringTable.GetString(-1734858281 ^ -1734867933), StringTable.GetString(-667683379 ^ -667695921), false);
                FileLogger.Append(StringTable.GetString(1117187476 ^ 1117175904), ex.Message ?? "", false);
                FileLogger.Append(StringTable.GetString(unchecked(-(1828339580)) ^ -1828328080), ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Reads a request file in a folder next to the install directory. Only when its whole
        /// content equals a fixed string does it look up a registry entry, and when that lookup
        /// finds nothing it deletes a log file in the same folder. Any exception is swallowed.
        /// </summary>
        private void RemovePreviousRequestFile()
        {
            try
            {
                // GetDirectoryName takes the parent of the install directory, so this folder is a
                // sibling of the install directory, not inside it.
                string programDataPath = Path.Combine(Path.GetDirectoryName(AgentPaths.GetInstallDirectory()), StringTable.GetString(21205278 ^ 21217172));
                string currentRequestFile = Path.Combine(programDataPath, StringTable.GetString(1743255903 >> 5 ^ 54474256));
                string allText = "";
                if (File.Exists(currentRequestFile))
                {
                    allText = File.ReadAllText(currentRequestFile);
                }
                // A missing file leaves allText empty and returns here. Any content other than the
                // exact expected string also returns without changes.
                if (StringHelper.IsNullOrBlank(allText) || allText != StringTable.GetString(unchecked(-2023015367 + 1409290650) ^ -613712697))
                {
                    return;
                }

                // A null result, meaning no matching registry entry or a lookup error, is what
                // triggers the deletion below.
                JObject obj = GetRegistryJSON(StringTable.GetString(unchecked(-516220250 + -1043066195) ^ -1559297063));
                if (obj == null)
                {
                    string currentLogFile = Path.Combine(programDataPath, StringTable.GetString(-849574708 ^ -849562130));
                    if (File.Exists(currentLogFile))
                    {
                        File.Delete(currentLogFile);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the same two-path, 32/64-bit search as SetRemoteDebuggingStatus, but compares each
        /// subkey's named value with registryValue. It returns all values of the first matching key
        /// as string properties, plus one extra property holding the key's full name. It returns
        /// null when nothing matches or an error occurs before a match.
        /// </summary>
        private JObject GetRegistryJSON(string registryValue)
        {
            string[] keyPaths = new string[2] { StringTable.GetString(-30308356 ^ -30299812), StringTable.GetString(-1909994576 << 3 ^ 1899917962) };
            string localKeyToCheck = StringTable.GetString(1850928276 << 4 ^ -449911092);

            JObject retVal = null;

            try
            {
                foreach (string currentRegistryKey in keyPaths)
                {
                    Microsoft.Win32.RegistryKey localkey = null;
                    if (currentRegistryKey.Contains(StringTable.GetString(1503610765 ^ -951726293 ^ -1629837568)))
                    {
                        localkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);

                    }
                    else
                    {
                        localkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    }

                    // The parent key is opened writable although only reads follow. A missing path
                    // is skipped.
                    localkey = localkey.OpenSubKey(currentRegistryKey, true);
                    if (localkey == null)
                    {
                        continue;
                    }
                    string[] allsubKeys = localkey.GetSubKeyNames();
                    Microsoft.Win32.RegistryKey targetKey = null;
                    foreach (string key in allsubKeys)
                    {
                        // Candidate subkeys are opened read-only, unlike in
                        // SetRemoteDebuggingStatus.
                        Microsoft.Win32.RegistryKey currentKeyToCheck = localkey.OpenSubKey(key);
                        var keyValue = currentKeyToCheck.GetValue(localKeyToCheck, string.Empty);

                        if (string.Equals(registryValue, keyValue.ToString(), StringComparison.CurrentCulture))
                        {
                            targetKey = currentKeyToCheck;

                            break;
                        }
                    }

                    if (targetKey != null)
                    {
                        // retVal is assigned before any property is added. If an Add throws, such
                        // as the extra property name colliding with a value name, the catch below
                        // still returns the partly filled object.
                        retVal = new JObject();
                        foreach (string keyvalueName in targetKey.GetValueNames())
                        {
                            // Every value is converted with ToString, so numbers and multi-string
                            // values appear in their string form.
                            retVal.Add(keyvalueName, targetKey.GetValue(keyvalueName).ToString());
                        }
                        // RegistryKey.ToString yields the key's full name, which is stored
                        // alongside the values.
                        retVal.Add(StringTable.GetString(-1202203973 << 6 ^ 368353160), targetKey.ToString());

                        // The first match ends the search across both paths.
                        break;
                    }
                    else
                    {
                        if (localkey != null)
                        {
                            localkey.Dispose();
                            localkey = null;
                        }
                    }
                }
            }
            catch (Exception) { }

            return retVal;
        }
    }
}
