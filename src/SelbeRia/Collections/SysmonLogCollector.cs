/*
 * Installs and keeps configured a monitoring service and its driver from per-device rule
 * definitions fetched from a collection API, on a background thread started by Collect.
 * ThreadCollection first calls GetSysmonXmlDetails, which fills the config, saved and path fields
 * from agent settings and a JSON state file. Then, for each definition, GetSysmonVersion sets
 * location, CheckConfiguration turns service state into three flags, and CreateNewSysmonService
 * reads those flags to write the rule XML and run the executables that apply it. The loop then
 * writes a JSON settings file and launches a bundled executable with it. Every exit, early returns
 * included, reports completion to the scheduler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Text;
using System.Threading;
using SelbeRia;
using AgentStorage;
using App.Json;
using App.Text;
using ProcessHelpers;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Per-run state lives in instance fields that every method reads or overwrites, so two runs
    /// started by Collect on one instance share them.
    /// </summary>
    public class SysmonLogCollector
    {
        /// <summary>
        /// Reassigned by every Collect call; the thread is never joined, so nothing waits on it.
        /// </summary>
        Thread collectionThread;
        /// <summary>
        /// Current values of the four settings read in GetSysmonXmlDetails, each replaced by a
        /// default when its setting is null; these are what SaveConfigurationState writes.
        /// </summary>
        string configChannelName;
        string configChannelPath;
        string configServiceName;
        string configDriverPath;

        /// <summary>
        /// The same four values as last saved, read back from the state file and trimmed; they stay
        /// null when no file exists or it cannot be parsed.
        /// </summary>
        string savedChannelName;
        string savedChannelPath;
        string savedServiceName;
        string savedDriverPath;

        /// <summary>
        /// Fixed path under the agent temp directory, set once in the constructor; it is the parent
        /// of the state file path and the directory RemoveOldSysMonService deletes recursively.
        /// </summary>
        string sysmonXmlConfigLocation;
        /// <summary>
        /// Receives a definition's rule XML in UpdateXmlConfiguration and is copied to temp.xml for
        /// the bundled executable; derived from configChannelPath.
        /// </summary>
        string latestConfig;
        /// <summary>
        /// Executable path: derived from configChannelPath and configChannelName, then replaced by
        /// the WMI driver path when GetSysmonVersion finds one.
        /// </summary>
        string newDriverPath;
        /// <summary>
        /// Path of the JSON state file holding the four config values from the last install or
        /// reinstall.
        /// </summary>
        string oldVersionsFileName;

        /// <summary>
        /// Set true when the settings' combined hash differs from the saved one, including when no
        /// saved state exists; nothing in the class sets it back to false.
        /// </summary>
        bool configChanged = false;
        /// <summary>
        /// Driver path found through WMI for the current definition, or null; reassigned for each
        /// definition, it picks the branch taken in CheckConfiguration and CreateNewSysmonService.
        /// </summary>
        string location;

        /// <summary>
        /// Recomputed by CheckConfiguration for each definition; when location is null at most one
        /// of the three is true, in the order install, reinstall, update.
        /// </summary>
        bool installRequired = false;
        bool reinstallRequired = false;
        bool updateRequired = false;

        /// <summary>
        /// Passed through to the bundled executable as its Messaging setting.
        /// </summary>
        bool isMessaging = false;

        public SysmonLogCollector()
        {
            sysmonXmlConfigLocation = System.IO.Path.Combine(AgentPaths.GetTempDirectory(), "Sysmon.xml");
            string isMessagingFile = System.IO.Path.Combine(AgentPaths.GetInstallDirectory(), "IsMessaging.txt");
            // True only when IsMessaging.txt exists in the install directory and its trimmed text
            // is "true" in any letter case: " TRUE\n" gives true, while a missing file or "yes"
            // gives false.
            isMessaging = System.IO.File.Exists(isMessagingFile) && System.IO.File.ReadAllText(isMessagingFile).Trim().ToLower() == "true";

            Console.WriteLine("Sysmon XML Collector Constructor");
        }

        /// <summary>
        /// Returns at once; the work runs on a new background thread, which does not keep the
        /// process alive once foreground threads end.
        /// </summary>
        public void Collect()
        {
            collectionThread = new Thread(new ThreadStart(ThreadCollection));
            collectionThread.Name = "Sysmon Log Collector";
            collectionThread.IsBackground = true;
            collectionThread.Start();
        }

        /// <summary>
        /// The whole body sits in one try so that any exception is logged and the finally block
        /// still tells the scheduler this collection is done.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.SysmonLogCollector, "Sysmon Log Collecting.");

            try
            {
                // Must run first: it fills the config, saved and path fields that
                // CheckConfiguration and CreateNewSysmonService read later. Its own failures are
                // logged and swallowed.
                GetSysmonXmlDetails();

                bool isSysMonLogsEnabled;
                // A missing or unparsable setting counts as disabled, the same as "false"; for
                // example "yes" fails TryParse and takes this branch.
                if (!bool.TryParse(SettingsProvider.GetInstance().GetSetting("SysMonLogsEnabled"), out isSysMonLogsEnabled) || !isSysMonLogsEnabled)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, "SysMonLogsEnabled false.");

                    // Removal is attempted only when a state file supplied a channel name.
                    if (!string.IsNullOrEmpty(savedChannelName) && !string.IsNullOrEmpty(sysmonXmlConfigLocation))
                    {
                        RemoveOldSysMonService(savedChannelName, sysmonXmlConfigLocation);
                    }

                    // This return and the two below still pass through the finally block, so the
                    // scheduler is notified, but the closing "Finished" log line is not written.
                    return;
                }

                AVLog.Log(LogSource.SysmonLogCollector, "SysMonLogsEnabled true.", true);

                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.SysmonLogCollector, "Device GUID: " + deviceGuid + ".");

                if (string.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.SysmonLogCollector, "Device not registered, returning.");
                    return;
                }

                JArray collectionDefinitions = GetLogCollectionDefinitions(deviceGuid);

                // Null (API failure, blank reply or a reply that is not an array) and an empty
                // array are handled alike.
                if (collectionDefinitions == null || collectionDefinitions.Count == 0)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, "No Sysmon Definitions.");
                    return;
                }

                AVLog.Log(LogSource.SysmonLogCollector, string.Format("{0} Sysmon Configurations.", collectionDefinitions.Count));

                // Any leftover SysMon-Temp directory is removed with its contents before the
                // definitions are processed.
                string workingDirectory = System.IO.Path.Combine(AgentPaths.GetTempDirectory(), "SysMon-Temp");
                if (Directory.Exists(workingDirectory))
                {
                    Directory.Delete(workingDirectory, true);
                }

                // Each definition has its own try, so a failing one is logged and the loop moves
                // on; tokens that are not JSON objects are skipped without a log line.
                foreach (JToken defJToken in collectionDefinitions)
                {
                    try
                    {
                        var definition = defJToken as JObject;

                        if (definition != null)
                        {
                            string newGuid = JsonExtensions.GetStringValue(definition, "SwrveGuid");

                            JObject ruleConfig = JsonExtensions.GetNestedObject(definition, "RuleConfig");

                            if(ruleConfig != null)
                            {
                                // Reads the text stored for this guid after its last successful
                                // apply (the rule's former Hash), or null when none was stored;
                                // CreateNewSysmonService compares it with the new Hash.
                                string newHash = GetSysmonServicePath(newGuid);
                                AVLog.Log(LogSource.SysmonLogCollector, "New sysmon config setting. Guid: " + newGuid + ", hash: " + (newHash ?? "md5 is null") + ".", true);

                                // A missing ChannelName passes null, and then only services whose
                                // names begin with "sysmon" are looked at.
                                location = GetSysmonVersion(ruleConfig["ChannelName"]?.ToString());
                                // Without a WMI result newDriverPath keeps the value
                                // GetSysmonXmlDetails derived.
                                if (!StringHelper.IsNullOrBlank(location))
                                {
                                    newDriverPath = location;
                                }

                                // Order matters: CheckConfiguration sets the flags that
                                // CreateNewSysmonService reads. Both log and swallow their own
                                // errors, so the launch below runs either way.
                                CheckConfiguration();
                                CreateNewSysmonService(ruleConfig, newGuid, newHash);

                                AVLog.Log(LogSource.SysmonLogCollector, "Finished preinstall steps.", true);

                                string bin = System.IO.Path.Combine(AgentPaths.GetInstallDirectory(), @"Custom\Sysmon\64bit.exe");
                                string tempSysmonXmlConfigLocation = System.IO.Path.Combine(AgentPaths.GetInstallDirectory(), @"Custom\Sysmon\Sysmon.xml");
                                string resultsFilePath = System.IO.Path.Combine(AgentPaths.GetInstallDirectory(), "result.json");
                                string tempSysmonXmlPath = System.IO.Path.Combine(AgentPaths.GetInstallDirectory(), @"Custom\Sysmon\temp.xml");

                                AVLog.Log(LogSource.SysmonLogCollector, "bin " + bin, true);
                                AVLog.Log(LogSource.SysmonLogCollector, "sysmonXml " + tempSysmonXmlConfigLocation, true);

                                ProcessStartInfo startInfo = new ProcessStartInfo(bin);

                                // Stale files are deleted so that a result.json present after the
                                // process exits can only come from this launch.
                                if (File.Exists(tempSysmonXmlConfigLocation)) { File.Delete(tempSysmonXmlConfigLocation); }
                                if (File.Exists(tempSysmonXmlPath)) { File.Delete(tempSysmonXmlPath); }
                                if (File.Exists(resultsFilePath)) { File.Delete(resultsFilePath); }

                                AVLog.Log(LogSource.SysmonLogCollector, "Copy " + tempSysmonXmlPath, true);
                                // Copies the rule XML held at latestConfig; if that file does not
                                // exist this throws, the definition's catch logs it and the launch
                                // is skipped.
                                File.Copy(latestConfig, tempSysmonXmlPath, true);

                                // Settings handed to the bundled executable: the rule XML copy,
                                // the collection URL, the rule's Guid, the result file path and
                                // the messaging flag.
                                JObject sysmonSettings = new JObject();
                                sysmonSettings.Add("DeviceGuid", "Sysmon");
                                sysmonSettings.Add("ConfigurationFile", tempSysmonXmlPath);
                                sysmonSettings.Add("ServerURL", SettingsProvider.GetInstance().GetSetting("CollectUrl"));
                                sysmonSettings.Add("SensorGuid", ruleConfig["Guid"]);
                                sysmonSettings.Add("BaseFolder", resultsFilePath);
                                sysmonSettings.Add("Messaging", isMessaging);

                                // Written as compact JSON even though the file name ends in .xml;
                                // this is the path the -C argument points at.
                                File.WriteAllText(tempSysmonXmlConfigLocation, sysmonSettings.ToString(Newtonsoft.Json.Formatting.None));

                                AVLog.Log(LogSource.SysmonLogCollector, "Sysmon model saved.", true);
                                AVLog.Log(LogSource.SysmonLogCollector, "Starting Sysmon install.", true);

                                // ArgumentList passes each item as a separate argument and quotes
                                // it as needed, so install paths with spaces arrive intact.
                                foreach (string arg in new[] { "-accepteula", "-C", tempSysmonXmlConfigLocation, "-mt", "-firsttime" })
                                {
                                    startInfo.ArgumentList.Add(arg);
                                }
                                startInfo.UseShellExecute = false;
                                startInfo.CreateNoWindow = true;

                                ProcessHelper.KillMatchingProcesses(bin, tempSysmonXmlConfigLocation);

                                // Blocks this thread until the executable exits; its exit code is
                                // not read, and the only outcome recorded is result.json's text.
                                Process process = Process.Start(startInfo);
                                process.WaitForExit();

                                process.Dispose();

                                AVLog.Log(LogSource.SysmonLogCollector, "Install complete.");

                                // The result file is only logged; nothing else here reads it.
                                if (File.Exists(resultsFilePath))
                                {
                                    var configResult = File.ReadAllText(resultsFilePath);
                                    AVLog.Log(LogSource.SysmonLogCollector, "result.json", true);
                                    AVLog.Log(LogSource.SysmonLogCollector, "Result json: " + configResult, true);
                                }
                            }
                            else
                            {
                                // Thrown into this definition's catch, which logs it and moves on
                                // to the next definition.
                                throw new Exception("No rule configuration for " + newGuid + ".");
                            }
                        }

                        definition = null;
                    }
                    catch (EventLogNotFoundException e)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, "No results from RHS");
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, "Problem collecting messages.");
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
                    }
                }

                if (collectionDefinitions != null)
                {
                    collectionDefinitions.Clear();
                    collectionDefinitions = null;
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Problem collecting messages.");
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
            finally
            {
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SysmonLog);
            }

            AVLog.Log(LogSource.SysmonLogCollector, "Sysmon Log Collecting Finished.");
        }

        /// <summary>
        /// Returns null rather than throwing on any failure: an exception in the call, an
        /// unsuccessful or blank result, or a reply that is not a JSON array ("{}" makes
        /// JArray.Parse throw, and the empty catch swallows it).
        /// </summary>
        private JArray GetLogCollectionDefinitions(string deviceGuid)
        {
            JArray jResult = null;
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Updating Sysmon Configurations.", true);

                APIClient apiClient = new APIClient(SettingsProvider.GetInstance().GetSetting("CollectUrl"));

                // Request body: API name, device guid, machine name, PCConfig false, and
                // IncludeHash sent as the string "false".
                var jParams = new JObject {{"API", "CollectSysmonConfiguration"}, {"DeviceGuid", deviceGuid}, { "ComputerName", Environment.MachineName}, {"PCConfig", false}, { "Items", new JObject { { "IncludeHash", "false" }} } };
                
                ApiResult result = apiClient.Call(jParams);

                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    try
                    {
                        jResult = JArray.Parse(result.Result);
                    }
                    catch { }
                }

                AVLog.Log(LogSource.SysmonLogCollector, "Finished Updating Sysmon Configurations.", false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Failed to Update Sysmon Configurations.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }

            return jResult;
        }

        /// <summary>
        /// Returns the text saved for a definition guid in SysmonConfig\&lt;guid&gt;.xml under the
        /// temp directory, or null when that file is absent; a null guid gives the file name
        /// ".xml". SaveSysmonServicePath writes the same file.
        /// </summary>
        private string GetSysmonServicePath(string file)
        {
            string configuration = null;

            string fileName = System.IO.Path.Combine(AgentPaths.GetTempDirectory(), "SysmonConfig", file + ".xml");

            if (File.Exists(fileName))
            {
                configuration = File.ReadAllText(fileName);
            }

            return configuration;
        }

        /// <summary>
        /// Creates the SysmonConfig directory if needed and overwrites the guid's file; called only
        /// at the end of an apply in CreateNewSysmonService.
        /// </summary>
        private void SaveSysmonServicePath(string file, string serialisedConfiguration)
        {
            if (!Directory.Exists(System.IO.Path.Combine(AgentPaths.GetTempDirectory(), "SysmonConfig")))
            {
                Directory.CreateDirectory(System.IO.Path.Combine(AgentPaths.GetTempDirectory(), "SysmonConfig"));
            }
            File.WriteAllText(System.IO.Path.Combine(AgentPaths.GetTempDirectory(), "SysmonConfig", file + ".xml"), serialisedConfiguration);
        }

        /// <summary>
        /// Null when the file is missing or not valid JSON; GetSysmonXmlDetails then keeps
        /// savedConfigHash at -1, and the settings count as changed.
        /// </summary>
        private JObject GetSavedConfigurationState(string path)
        {
            JObject result = null;
            try
            {
                if (File.Exists(path))
                {
                    result = JObject.Parse(File.ReadAllText(path));
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Unable to parse previous configuration, item will be treated as changed.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
            return result;
        }

        /// <summary>
        /// Writes the four config values, creating the parent directory first; failures are logged,
        /// not thrown.
        /// </summary>
        private void SaveConfigurationState(string path)
        {
            try
            {
                JObject model = new JObject();

                // The key pairing here must mirror the reads in GetSysmonXmlDetails (Config to
                // savedChannelName, Driver to savedChannelPath, DriverName to savedServiceName,
                // ServiceName to savedDriverPath), or every run sees a change.
                model["Config"] = configChannelName;
                model["Driver"] = configChannelPath;
                model["DriverName"] = configServiceName;
                model["ServiceName"] = configDriverPath;

                FileInfo info = new FileInfo(path);
                info.Directory.Create();

                File.WriteAllText(path, model.ToString(Newtonsoft.Json.Formatting.Indented));
                model = null;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Unable to save configuration state.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Fills every config, saved and path field used later and sets configChanged; on an
        /// exception some of them can stay unset, and the error is only logged.
        /// </summary>
        private void GetSysmonXmlDetails()
        {
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Getting sysmon details", true);

                // The state file sits inside a directory named by sysmonXmlConfigLocation: with
                // temp directory C:\T this gives C:\T\Sysmon.xml\SysmonDrv.sys, and
                // SaveConfigurationState creates that directory when writing.
                oldVersionsFileName = Path.Combine(sysmonXmlConfigLocation, "SysmonDrv.sys");

                AVLog.Log(LogSource.SysmonLogCollector, "sysmonDriver set to: " + oldVersionsFileName + ".", true);

                // Each of the four values falls back to its default only when the setting is null;
                // an empty string is kept as is.
                configChannelName = SettingsProvider.GetInstance().GetSetting("EventLogName") ?? "Sysinternals/Sysmon4SC";

                // Environment variables such as %SystemRoot% are expanded in both the setting and
                // the default.
                configChannelPath = SettingsProvider.GetInstance().GetSetting("EventLogDirectory") != null ?
                    Environment.ExpandEnvironmentVariables(SettingsProvider.GetInstance().GetSetting("EventLogDirectory")) :
                    Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\drivers\SysmonDrv.sys");

                configServiceName = SettingsProvider.GetInstance().GetSetting("EventLogService") ?? "Sysmon4SC";
                configDriverPath = SettingsProvider.GetInstance().GetSetting("EventLogDriver") ?? "SysmonDrv.sys";

                // XOR of the four string hash codes; both sides are computed in the same process,
                // so equal strings give equal hashes. Saved values are trimmed before hashing,
                // config values are not.
                int configHash = configChannelName.GetHashCode() ^ configChannelPath.GetHashCode() ^ configServiceName.GetHashCode() ^ configDriverPath.GetHashCode();
                // Stays -1 when no usable state file was read.
                int savedConfigHash = -1;                
                JObject saved = GetSavedConfigurationState(oldVersionsFileName);

                if (saved != null)
                {
                    savedChannelName = saved?["Config"]?.ToString().Trim();
                    savedChannelPath = saved?["Driver"]?.ToString().Trim();
                    savedServiceName = saved?["DriverName"]?.ToString().Trim();
                    savedDriverPath = saved?["ServiceName"]?.ToString().Trim();

                    savedConfigHash = savedChannelName.GetHashCode() ^ savedChannelPath.GetHashCode() ^ savedServiceName.GetHashCode() ^ savedDriverPath.GetHashCode();
                }

                if (savedConfigHash != configHash)
                {
                    configChanged = true;
                }

                // Both derive from configChannelPath; latestConfig later receives the rule XML
                // despite its .evtx name, and newDriverPath may be replaced per definition by a
                // WMI result.
                latestConfig = System.IO.Path.Combine(configChannelPath, "Sysmon4SC.evtx");
                newDriverPath = System.IO.Path.Combine(configChannelPath, configChannelName);

                AVLog.Log(LogSource.SysmonLogCollector, "Finished getting sysmon details.");
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Problem Enumerating System Drivers.");
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Returns the PathName of a kernel driver whose path contains the name of a matching
        /// service, or null when no service matches, WMI returns nothing, or anything throws.
        /// </summary>
        private string GetSysmonVersion(string driver)
        {
            string result = null;
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Trying to find out version", true);

                List<string> serviceIdentifiers = new List<string>() { "Sysmon" };

                if(!StringHelper.IsNullOrBlank(driver))
                {
                    serviceIdentifiers.Add(driver);
                }

                AVLog.Log(LogSource.SysmonLogCollector, "Checking services for " + string.Join(", ", serviceIdentifiers) + ".", true);

                ServiceController target = null;
                var svcs = ServiceController.GetServices();
                for (int i = 0; i < svcs.Length; i++)
                {
                    // A service matches when its lower-cased name equals or starts with "sysmon"
                    // or the given channel name; the loop does not break, so the last match wins:
                    // with services Sysmon and Sysmon64, whichever GetServices lists later is
                    // used.
                    if (serviceIdentifiers.Any(name =>
                    {
                        return name.ToLower().Equals(svcs[i].ServiceName.ToLower()) || svcs[i].ServiceName.ToLower().StartsWith(name.ToLower());
                    }))
                    {
                        target = svcs[i];
                    }
                }

                if (target != null)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, "Found service " + target.ServiceName + ".", true);

                    // Backslashes and single quotes are escaped for the quoted WQL literal, so a
                    // name O'Svc is sent as O\'Svc.
                    string escapedServiceName = target.ServiceName.Replace("\\", "\\\\").Replace("'", "\\'");
                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SystemDriver WHERE PathName LIKE '%" + escapedServiceName + "%'"))
                    {
                        // Only the first driver WMI returns is used.
                        ManagementObject service = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                        if (service != null)
                        {
                            result = service["PathName"].ToString();
                        }
                    }
                }
                AVLog.Log(LogSource.SysmonLogCollector, "Found Version " + result + ".", false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Problem enumerating sysmon version.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
            return result;
        }

        /// <summary>
        /// True when a service's name equals, case-insensitively, the argument's file name without
        /// extension: "C:\Windows\Sysmon64.exe" and "Sysmon64" both match a service named sysmon64.
        /// Errors give false.
        /// </summary>
        private bool ServiceExists(string driver)
        {
            bool result = false;
            try
            {
                var sysmonService = ServiceController.GetServices().ToList().Where(x =>
                {
                    try
                    {
                        // If extracting the name throws for an entry, that entry is logged and
                        // counts as no match.
                        return x.ServiceName.ToLower() == System.IO.Path.GetFileNameWithoutExtension(driver).ToLower();
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, "Exception: finding sysmon service.", false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
                    }
                    return false;
                }).FirstOrDefault();

                result = sysmonService != null;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Exception: in service exists.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
            return result;
        }

        /// <summary>
        /// Same matching as ServiceExists, but true only when the matched service reports Running;
        /// Stopped, StartPending and every other state give false, as do errors.
        /// </summary>
        private bool ServiceRunning(string driver)
        {
            bool result = false;
            try
            {
                var sysmonService = ServiceController.GetServices().ToList().Where(x =>
                {
                    try
                    {
                        return x.ServiceName.ToLower() == System.IO.Path.GetFileNameWithoutExtension(driver).ToLower();
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, "Exception: finding service", false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
                    }
                    return false;
                }).FirstOrDefault();

                result = false;
                if (sysmonService != null && sysmonService.Status==ServiceControllerStatus.Running)
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Exception: service running.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
            return result;
        }

        /// <summary>
        /// Starts the service matched by the argument's file name without extension when it is not
        /// already Running, then waits up to ten seconds for Running; a start failure or timeout is
        /// logged and swallowed, so callers cannot tell whether it started.
        /// </summary>
        private void StartSysmonService(string driver)
        {
            try
            {
                var sysmonService = ServiceController.GetServices().ToList().Where(x =>
                {
                    try
                    {
                        return x.ServiceName.ToLower() == System.IO.Path.GetFileNameWithoutExtension(driver).ToLower();
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, "Exception: finding service.", false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
                    }
                    return false;
                }).FirstOrDefault();

                if (sysmonService != null && sysmonService.Status != ServiceControllerStatus.Running)
                {
                    try
                    {
                        sysmonService.Start();
                        sysmonService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, "Exception: starting sysmon service.", false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
                    }
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Exception: in trying to start sysmon service.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Creates the target directory if needed and overwrites the target; it rethrows, so in
        /// CreateNewSysmonService a failed copy skips the setup, StartSysmonService and
        /// SaveSysmonServicePath, and the stored Hash is left as it was.
        /// </summary>
        private void CopyDriverToTempLocation(string oldDriverLocation, string newDriverLocation)
        {
            try
            {                
                if (!Directory.Exists(Path.GetDirectoryName(newDriverLocation)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(newDriverLocation));
                }
                File.Copy(oldDriverLocation, newDriverLocation, true);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Exception in copying driver to temp.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
                throw;
            }
        }

        /// <summary>
        /// Sets the three flags for the current definition from service state. With a WMI location
        /// only updateRequired can become true, when the service named by the location's file name
        /// is not running. Without one the checks go by precedence: no saved channel name or no
        /// service named savedServiceName gives install, otherwise configChanged gives reinstall,
        /// otherwise a stopped service gives update.
        /// </summary>
        private void CheckConfiguration()
        {
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Checking configuration.", true);

                if (!StringHelper.IsNullOrBlank(location))
                {
                    // The driver file's name without extension is what gets matched: a location of
                    // C:\Windows\SysmonDrv.sys checks for a service named sysmondrv.
                    bool running = ServiceRunning(location);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format("Service {0} running: {1}.", location, running), true);

                    // Reset before evaluation so flags from the previous definition do not carry
                    // over.
                    installRequired = false;
                    reinstallRequired = false;
                    updateRequired = false;

                    if (!running)
                    {
                        updateRequired = true;
                    }

                    AVLog.Log(LogSource.SysmonLogCollector, string.Format("updateCheck: {0}.", updateRequired), false);
                }
                else
                {
                    bool running = !StringHelper.IsNullOrBlank(savedServiceName) ? ServiceRunning(savedServiceName) : false;
                    bool exists = !StringHelper.IsNullOrBlank(savedServiceName) ? ServiceExists(savedServiceName) : false;

                    AVLog.Log(LogSource.SysmonLogCollector, string.Format("Service {0} running: {1}.", savedServiceName, running), true);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format("Service {0} exists: {1}.", savedServiceName, exists), true);

                    installRequired = false;
                    reinstallRequired = false;
                    updateRequired = false;

                    // Worked case: state file present, service exists, settings unchanged but
                    // service stopped gives updateRequired alone.
                    if (savedChannelName == null || !exists)
                    {
                        installRequired = true;
                    }
                    else if (configChanged)
                    {
                        reinstallRequired = true;
                    }
                    else if (!running)
                    {
                        updateRequired = true;
                    }

                    AVLog.Log(LogSource.SysmonLogCollector, string.Format("serviceCheck: {0}.", installRequired), false);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format("configCheck: {0}.", reinstallRequired), false);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format("unknownVersionCheck: {0}.", updateRequired), false);
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Exception: in checking config.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Applies one definition when CheckConfiguration's flags or a changed rule Hash call for
        /// it, then starts the service and stores the Hash for the next comparison. Errors are
        /// logged, not thrown.
        /// </summary>
        private void CreateNewSysmonService(JObject ruleConfig, string guid, string previousConfig)
        {
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Creating sysmon service.", false);

                string serialisedConfiguration = ruleConfig["Hash"]?.ToString();
                // A null Hash never counts as changed; otherwise any difference from the stored
                // text does, including when nothing was stored: Hash "abc" against a null previous
                // value gives true.
                bool configurationChanged = serialisedConfiguration != null ? !serialisedConfiguration.Equals(previousConfig) : false;

                if (installRequired || reinstallRequired || updateRequired || configurationChanged)
                {
                    // An empty Configuration leaves any existing latestConfig untouched; a write
                    // failure is rethrown and caught below, skipping the rest of this method.
                    UpdateXmlConfiguration(latestConfig, JsonExtensions.GetStringValue(ruleConfig, "Configuration"));
                    AVLog.Log(LogSource.SysmonLogCollector, "Updated sysmon config " + latestConfig + ".", true);

                    // With a WMI location CheckConfiguration never sets install or reinstall, so
                    // here only an update or a changed Hash leads to StartOldSysMonService, and
                    // only when both files exist.
                    if (!StringHelper.IsNullOrBlank(location))
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, "Existing sysmon service found at " + location + ".", true);

                        if (File.Exists(newDriverPath) && File.Exists(latestConfig) && (updateRequired || configurationChanged))
                        {
                            AVLog.Log(LogSource.SysmonLogCollector, "Updating existing sysmon configuration.", true);
                            StartOldSysMonService(newDriverPath, latestConfig);
                            AVLog.Log(LogSource.SysmonLogCollector, "Updated existing sysmon configuration.", true);
                        }
                    }
                    else
                    {
                        // Copies the bundled executable to newDriverPath first; a copy failure
                        // rethrows and ends this method.
                        CopyDriverToTempLocation(Path.Combine(AgentPaths.GetInstallDirectory(), @"Custom\Sysmon\Sysmon.exe"), newDriverPath);
                        AVLog.Log(LogSource.SysmonLogCollector, "Copied sysmon to " + newDriverPath + ".", true);

                        if (File.Exists(newDriverPath) && File.Exists(latestConfig))
                        {
                            // Same precedence as CheckConfiguration: install, then reinstall, then
                            // update, then a changed Hash. State is saved only after install or
                            // reinstall.
                            if (installRequired)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, "Installing sysmon.", true);
                                // configChannelName and configDriverPath pass through UpdateConfig
                                // to CheckChannelAccessPermissions, where they name the trace
                                // session to stop.
                                UpdateConfig(newDriverPath, latestConfig, configChannelName, configDriverPath);
                                SaveConfigurationState(oldVersionsFileName);
                                AVLog.Log(LogSource.SysmonLogCollector, "Installed sysmon.", true);
                            }
                            else if (reinstallRequired)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, "Reinstalling sysmon.", true);
                                // The old service is removed before the new install, using the
                                // saved channel name and sysmonXmlConfigLocation.
                                RemoveOldSysMonService(savedChannelName, sysmonXmlConfigLocation);
                                UpdateConfig(newDriverPath, latestConfig, configChannelName, configDriverPath);
                                SaveConfigurationState(oldVersionsFileName);
                                AVLog.Log(LogSource.SysmonLogCollector, "Reinstalled sysmon.", true);
                            }
                            else if (updateRequired)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, "Updating sysmon configuration.", true);
                                StartOldSysMonService(newDriverPath, latestConfig);
                                AVLog.Log(LogSource.SysmonLogCollector, "Updated sysmon configuration.", true);
                            }
                            else if (configurationChanged)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, "Applying changed sysmon configuration.", true);
                                StartOldSysMonService(newDriverPath, latestConfig);
                                AVLog.Log(LogSource.SysmonLogCollector, "Applied changed sysmon configuration.", true);
                            }

                            AVLog.Log(LogSource.SysmonLogCollector, "Finished sysmon setup.", false);
                        }
                    }

                    // Runs in both branches once the setup above returned without throwing;
                    // storing the Hash last means a failure above leaves the old stored value, so
                    // the next run compares against it again.
                    StartSysmonService(newDriverPath);
                    SaveSysmonServicePath(guid, serialisedConfiguration);

                    AVLog.Log(LogSource.SysmonLogCollector, "Sysmon service created.", false);
                }
                else
                {
                    AVLog.Log(LogSource.SysmonLogCollector, "Sysmon configuration unchanged.", false);
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Exception: in creating sysmon service.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Runs the executable at path with -u, the config path and -d, only when path exists, then
        /// calls CheckChannelAccessPermissions after it exits. Errors are logged and swallowed.
        /// </summary>
        private void UpdateConfig(string path, string configPath, string serviceName, string altitude)
        {
            try
            {
                if (File.Exists(path))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(path);
                    startInfo.Arguments = "-u "+ configPath + " -d";
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;

                    StringBuilder output = new StringBuilder();

                    System.Diagnostics.Process process = Process.Start(startInfo);
                    // Standard output is read to its end before WaitForExit, which avoids a
                    // deadlock when the child fills the redirected pipe; lines are echoed to the
                    // console and the collected text is discarded.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        string line = process.StandardOutput.ReadLine();
                        output.AppendLine(line);
                        Console.WriteLine(line);
                    }
                    process.WaitForExit();
                    CheckChannelAccessPermissions(serviceName, altitude);

                    output.ToString();
                    output.Clear();
                    output = null;

                    process.Dispose();
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Exception: in updating config", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Stops an event trace session with logman: path supplies the lower-cased middle part with
        /// ".evtx" removed and driverLocation the suffix, so "Sysinternals/Sysmon4SC" and
        /// "SysmonDrv.sys" give "EventLog-sysinternals/sysmon4sc-SysmonDrv.sys". A blank
        /// driverLocation only logs. logman's exit code is not read.
        /// </summary>
        private void CheckChannelAccessPermissions(string path, string driverLocation)
        {
            try
            {
                if (!StringHelper.IsNullOrBlank(driverLocation))
                {
                    string sysmonDriveByChannel = path?.ToLower()?.Replace(".evtx", "");
                    ProcessStartInfo startInfo = new ProcessStartInfo("logman.exe");
                    startInfo.Arguments = "stop -ets \"EventLog-" + sysmonDriveByChannel + "-" + driverLocation + "\"";
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;

                    Process process = Process.Start(startInfo);
                    process.WaitForExit();
                    process.Dispose();
                    startInfo = null;
                    AVLog.Log(LogSource.SysmonLogCollector, "Stopping logman " + driverLocation + ".", true);
                }
                else
                {
                    AVLog.Log(LogSource.SysmonLogCollector, "Sysmon driver not found in logman.", false);
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Error in removing log manager.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
        }

        /// <summary>
        /// When the file named by the first argument exists, runs it with -u force, waits, deletes
        /// it and then recursively deletes the directory named by the second argument; nothing runs
        /// if the file is absent, and errors are logged.
        /// </summary>
        private void RemoveOldSysMonService(string oldDriverlocation, string oldServicename)
        {
            try
            {
                // Path.Combine returns the second part unchanged when it is rooted, so an absolute
                // argument is used as given; a relative one such as Sysmon64.exe is resolved
                // inside the Windows folder.
                string driverName = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), oldDriverlocation);
                driverName = Environment.ExpandEnvironmentVariables(driverName);
                if (File.Exists(driverName))
                {
                    Process process = Process.Start(new ProcessStartInfo(driverName)
                    {
                        Arguments = "-u force",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });

                    process.WaitForExit();
                    File.Delete(driverName);
                    Directory.Delete(oldServicename, true);

                    process.Dispose();
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Exception: in removing old sysmon service.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Creates the parent directory if needed and replaces the file with configXml; a null or
        /// empty configXml leaves the file as it was. Failures are rethrown for
        /// CreateNewSysmonService to catch.
        /// </summary>
        private void UpdateXmlConfiguration(string path, string configXml)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!Directory.Exists(info.Directory.FullName))
                {
                    info.Directory.Create();
                }
                if (!String.IsNullOrEmpty(configXml))
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    File.WriteAllText(path, configXml);
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Exception: in updating sysmon config.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
                throw;
            }
        }

        /// <summary>
        /// Reapplies a configuration with the executable of the same file name in the Windows
        /// folder, whatever directory oldDriverPath names: with Windows in C:\Windows,
        /// "D:\Logs\Sysmon64.exe" runs "C:\Windows\Sysmon64.exe". Callers pass latestConfig as the
        /// second parameter, which goes quoted after -u. Nothing runs if that binary is missing.
        /// </summary>
        private void StartOldSysMonService(string oldDriverPath, string newDriverPath)
        {           
            try
            {
                string bin = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows),
                    Path.GetFileName(oldDriverPath));
                bin = Environment.ExpandEnvironmentVariables(bin);
                if (File.Exists(bin))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(bin);
                    startInfo.Arguments = "-u \"" + newDriverPath + "\"";
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;

                    StringBuilder output = new StringBuilder();

                    System.Diagnostics.Process process = Process.Start(startInfo);
                    // Output is drained before WaitForExit, as in UpdateConfig, and only echoed to
                    // the console.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        string line = process.StandardOutput.ReadLine();
                        output.AppendLine(line);
                        Console.WriteLine(line);
                    }

                    process.WaitForExit();
                    process.Dispose();
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Exception: starting SysMonService.", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "");
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "");
            }
        }
    }

}
