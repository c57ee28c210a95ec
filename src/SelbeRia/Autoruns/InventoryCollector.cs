/*
 * Runs a fixed set of inventory types one after another on a background thread and uploads what
 * each produces to the server. For each type it asks the server for policy items, using the device
 * id and the type's module and event. For each object item it writes a settings file, runs an
 * external executable on it and waits for it to exit. It then reads the results file back, adds
 * the device's IP address and posts it. The Scheduler is told the inventory collection has
 * finished however the thread ends.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using AgentService.DataServices;
using System.Collections.Generic;
using AgentStorage;
using ProcessHelpers;
using App.Json;

namespace SelbeRia.Autoruns
{
    /// <summary>
    /// Collects inventory data for each configured inventory type
    /// and uploads the results to the server.
    /// </summary>
    public class InventoryCollector
    {
        /// <summary>
        /// Per-type description: the names of the three files the executable exchanges, plus the
        /// module and event that select the type's policy.
        /// </summary>
        public class Inventory
        {
            /// <summary>
            /// Sent to the executable as "inventoryType" in the settings file.
            /// </summary>
            public string Type { get; set; }

            /// <summary>
            /// Written fresh before each run and passed as the executable's only argument.
            /// </summary>
            public string SettingsPath { get; set; }

            /// <summary>
            /// Handed to the executable as "resultsPath" and read back after it exits; its contents
            /// are uploaded only if they parse as a JSON object.
            /// </summary>
            public string ResultsPath { get; set; }

            /// <summary>
            /// Handed to the executable as "logsPath"; deleted before each run so no earlier
            /// content stays.
            /// </summary>
            public string LogsPath { get; set; }

            /// <summary>
            /// Sent with PolicyModule in the policy query; the seven entries share one module and
            /// differ only by this event.
            /// </summary>
            public string PolicyEvent { get; set; }
            public string PolicyModule { get; set; }
        }

        /// <summary>
        /// Filled only in the constructor and only read afterwards by the collection thread, so its
        /// order is the order types are processed.
        /// </summary>
        List<Inventory> Inventories = null;

        // runs the process on a background thread.
        private Thread backgroundThread;

        /// <summary>
        /// Builds seven entries with every path under the install directory, resolved once here, so
        /// a later change of install directory is not seen by this instance.
        /// </summary>
        public InventoryCollector()
        {
            //collect inventory data..

            Inventories = new List<Inventory>();

            Inventories.Add(new Inventory() { Type = "SMART", SettingsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "EnterpriseAgentSMART.json"), ResultsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "SMARTCmdResults.txt"), LogsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "smartlogs.log"), PolicyModule = "IntelligenceCollectorDevice", PolicyEvent = "SmartReceived" });

            Inventories.Add(new Inventory() { Type = "SAM", SettingsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "EnterpriseAgentSAM.json"), ResultsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "SAMCmdResults.txt"), LogsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "samlogs.log"), PolicyModule = "IntelligenceCollectorDevice", PolicyEvent = "SamReceived" });

            Inventories.Add(new Inventory() { Type = "OSINFO", SettingsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "EnterpriseAgentOSINFO.json"), ResultsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "OsInfoCmdResults.txt"), LogsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "oslogs.log"), PolicyModule = "IntelligenceCollectorDevice", PolicyEvent = "OSInfoReceived" });

            Inventories.Add(new Inventory() { Type = "DISPLAYDRIVER", SettingsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "EnterpriseAgentDISPLAYDRIVER.json"), ResultsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "DisplayDriverCmdResults.txt"), LogsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "dispalydriverlogs.log"), PolicyModule = "IntelligenceCollectorDevice", PolicyEvent = "DisplayDriverReceived" });

            Inventories.Add(new Inventory() { Type = "PRODUCTIVITYAPP", SettingsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "EnterpriseAgentPRODUCTIVITYAPP.json"), ResultsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "ProductivityAppCmdResults.txt"), LogsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "productivityapplogs.log"), PolicyModule = "IntelligenceCollectorDevice", PolicyEvent = "ProductivityAppReceived" });

            Inventories.Add(new Inventory() { Type = "REGISTRY", SettingsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "EnterpriseAgentREGISTRY.json"), ResultsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "RegistryCmdResults.txt"), LogsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "registrylogs.log"), PolicyModule = "IntelligenceCollectorDevice", PolicyEvent = "RegistryReceived" });

            Inventories.Add(new Inventory() { Type = "EVENTLOG", SettingsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "EnterpriseAgentEVENTLOG.json"), ResultsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "EventLogCmdResults.txt"), LogsPath = Path.Combine(AgentPaths.GetInstallDirectory(), "eventlogs.log"), PolicyModule = "IntelligenceCollectorDevice", PolicyEvent = "EventLogReceived" });

            Console.WriteLine("after 1st loop");
        }

        /// <summary>
        /// Collects local inventory.
        /// This is performed on a background thread, and
        /// all the methods are invoked from there.
        /// </summary>
        public void Collect()
        {
            // Each call starts a new thread and replaces this field, so the field only refers to
            // the latest one.
            this.backgroundThread = new Thread(new ThreadStart(this.ThreadCollection));
            this.backgroundThread.Name = "Inventory Collection";
            // A background thread does not keep the process alive at exit.
            this.backgroundThread.IsBackground = true;
            this.backgroundThread.Start();
        }

        /// <summary>
        /// Runs on the thread started by Collect. Types are handled strictly in sequence, and each
        /// run of the executable blocks until it exits.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.InventoryCollector, "++++ Started Threadcollection ++++++", false);
            try
            {
                AVLog.Log(LogSource.InventoryCollector, "Inventory is needed.", true);
                string deviceId = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.InventoryCollector, "[deviceId] " + deviceId+ "  received from SettingsProvider.GetInstance().GetDeviceGuid()", false);
                // An empty id returns at once; the finally block still reports the collection
                // finished, but the closing "ENDED" log line after it is not reached.
                if (string.IsNullOrEmpty(deviceId))
                {
                    AVLog.Log(LogSource.InventoryCollector, "The DeviceId is missing.", false);
                    return;
                }

                string cmdPS = Path.Combine(AgentPaths.GetInstallDirectory(), "No_Shortcut.exe");
                AVLog.Log(LogSource.InventoryCollector, "[ICEAgentShortcut Path] " + cmdPS, true);

                // One policy query per type, even for types that then find no configuration.
                foreach (Inventory inv in Inventories)
                {
                    AVLog.Log(LogSource.InventoryCollector, "[inventory TYPE]: " + inv.Type, true);
                    AVLog.Log(LogSource.InventoryCollector, "search policy", true);
                    // The server URL is read again for every type and again before each upload, so
                    // a changed setting takes effect on the next call.
                    string result = SettingsProvider.GetInstance().GetSetting(EnvironmentConstants.CONFIG_SERVERURL);
                    JObject msg = new JObject();
                    msg.Add(EnvironmentConstants.MSG_ACTION, EnvironmentConstants.QUERYPOLICY_ACTION);
                    msg.Add(EnvironmentConstants.MSG_DEVICE_ID, deviceId);
                    msg.Add(EnvironmentConstants.MSG_MODULE, inv.PolicyModule);
                    msg.Add(EnvironmentConstants.MSG_MODULE_EVENT, inv.PolicyEvent);

                    JArray settings = null;
                    ApiResult call_result = new APIClient(result).Call(msg);
                    // A failed call, a blank body, or a body that is not a JSON array (a JSON
                    // object included) all leave settings null and are logged as no configuration.
                    if (call_result.Success && !string.IsNullOrWhiteSpace(call_result.Result))
                    {
                        try
                        {
                            settings = JArray.Parse(call_result.Result);
                        }
                        catch { }
                    }

                    if (settings == null || settings.Count == 0)
                    {
                        AVLog.Log(LogSource.InventoryCollector, "No configuration for [invntory TYPE] " + inv.Type + ".", false);
                    }
                    else
                    {
                        AVLog.Log(LogSource.InventoryCollector, String.Format("{0} configuration(s) found.", settings.Count), false); ;
                        foreach (JToken sitem in settings)
                        {
                            try
                            {
                                // Array elements that are not objects are skipped without a log
                                // entry.
                                if (sitem is JObject)
                                {
                                    JObject item = (JObject)sitem;

                                    JObject schedule = JsonExtensions.GetNestedObject(item, "schedule");
                                    // Called for every object item, passing null when there is no
                                    // "schedule" object, so each item's interval is applied in
                                    // turn.
                                    Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.Inventory, schedule == null ? null : JsonExtensions.GetStringValue(schedule, "interval"));

                                    //overwrite...
                                    if (File.Exists(inv.SettingsPath))
                                        File.Delete(inv.SettingsPath);
                                    // Deleting the old results and logs first means any results
                                    // file found after the run was produced by this run.
                                    if (File.Exists(inv.ResultsPath))
                                        File.Delete(inv.ResultsPath);
                                    if (File.Exists(inv.LogsPath))
                                        File.Delete(inv.LogsPath);

                                    // The executable learns the type, its output paths, the device
                                    // id and the destination only from this file.
                                    JObject inventorySettings = new JObject();
                                    inventorySettings.Add("inventoryType", inv.Type);
                                    inventorySettings.Add("resultsPath", inv.ResultsPath);
                                    inventorySettings.Add("deviceId", deviceId);
                                    inventorySettings.Add("destination", EnvironmentConstants.MSG_IC_SERVER);
                                    inventorySettings.Add("logsPath",inv.LogsPath);
                                    

                                    AVLog.Log(LogSource.InventoryCollector, "saving settings to " + inv.SettingsPath, true);
                                    
                                    AVLog.Log(LogSource.InventoryCollector, "saving results to " + inv.ResultsPath, true);

                                    // Formatting.None writes the JSON on a single line; it
                                    // overwrites the file deleted above.
                                    File.WriteAllText(inv.SettingsPath, inventorySettings.ToString(Newtonsoft.Json.Formatting.None));
                                    inventorySettings = null;

                                    AVLog.Log(LogSource.InventoryCollector, "starting ICEAgentShortcut.exe", true);
                                    AVLog.Log(LogSource.InventoryCollector, "stopping running instances of ICEAgentShortcut.exe", true);

                                    // --- Start process ---
                                    ProcessStartInfo startInfo = new ProcessStartInfo(cmdPS);
                                    // Quoting keeps a path with spaces as one argument, e.g. an
                                    // install directory "C:\Program Files\X" gives "\"C:\Program
                                    // Files\X\EnterpriseAgentSAM.json\"".
                                    startInfo.Arguments = "\"" + inv.SettingsPath + "\"";
                                    startInfo.UseShellExecute = false;
                                    startInfo.CreateNoWindow = true;

                                    // Runs before the new start, matching on the executable path
                                    // and this type's settings path, so it cannot touch the
                                    // instance started below.
                                    ProcessHelper.KillMatchingProcesses(cmdPS, inv.SettingsPath);

                                    // WaitForExit has no timeout, so a hung executable stalls
                                    // every remaining item and type.
                                    Process process = Process.Start(startInfo);
                                    process.WaitForExit();
                                    process.Dispose();

                                    AVLog.Log(LogSource.InventoryCollector, "ICEAgentShortcut.exe completed for \"" + inv.Type + "\"", true);

                                    // A missing results file means nothing is uploaded and nothing
                                    // is logged for this item.
                                    if (File.Exists(inv.ResultsPath))
                                    {
                                        string results = File.ReadAllText(inv.ResultsPath);
                                        JObject results_json = null;

                                        try
                                        {
                                            // Unparsable or non-object results are swallowed here
                                            // and fall through to the else branch below.
                                            results_json = JObject.Parse(results);
                                        }
                                        catch (Exception) { }

                                        AVLog.Log(LogSource.InventoryCollector, "Preparing to call API", true);

                                        if (results_json != null)// "inventoryData" valid json
                                        {
                                            // The indexer adds "IpAddr" or replaces a value of
                                            // that name written by the executable.
                                            results_json["IpAddr"] = DeviceInfo.GetInstance().GetIPAddress();
                                            JObject json = new JObject();
                                            json.Add(EnvironmentConstants.MSG_ACTION, EnvironmentConstants.RECEIVE_INVENTORYDATA_ACTION);
                                            json.Add(EnvironmentConstants.MSG_INVENTORY_DATA, results_json);

                                            // Upload to API
                                            result = SettingsProvider.GetInstance().GetSetting(EnvironmentConstants.CONFIG_SERVERURL);
                                            // A failure is only logged; the item is not retried
                                            // and the loop moves on.
                                            ApiResult call_result2 = new APIClient(result).Call(json);

                                            if (!call_result2.Success)
                                            {

                                                AVLog.Log(LogSource.InventoryCollector, "API not successfully ", false);
                                                // Logs the parsed Result when present, otherwise the
                                                // Raw response.
                                                AVLog.Log(LogSource.InventoryCollector, "Raw response from the API: " + (call_result2.Result ?? call_result2.Raw), false);
                                            }
                                            else
                                            {
                                                AVLog.Log(LogSource.InventoryCollector, "Process Complete - The [Result of " + inv.Type + "]  should be uploaded.", false);
                                            }

                                            json = null;
                                            call_result2 = null;
                                        }
                                        else
                                        {
                                            // Reached when the results file exists but is not a
                                            // JSON object; no upload is made.
                                            AVLog.Log(LogSource.InventoryCollector, "Command Exe ", false);
                                        }
                                        if (results_json != null)
                                        {
                                            results_json = null;
                                        }
                                    }
                                    process.Dispose();
                                    process = null;
                                    inventorySettings = null;
                                    item = null; // JObject
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catching per item lets a failing item be logged while the
                                // remaining items and types still run.
                                AVLog.Log(LogSource.InventoryCollector, "Failed to Exceced CMD!   [ONE CONFIGURATION IS DONE..]", false);
                                AVLog.Log(LogSource.InventoryCollector, ex.Message ?? "", false);
                                AVLog.Log(LogSource.InventoryCollector, ex.StackTrace ?? "", false);
                            }
                        }

                        // Always true inside this branch; the array is emptied and released before
                        // the next type is queried.
                        if (settings != null)
                        {
                            settings.Clear();
                            settings = null;
                        }
                        call_result = null;
                        msg = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything thrown outside the per-item block, such as by the policy call, ends
                // processing for all remaining types.
                AVLog.Log(LogSource.InventoryCollector, "Failed to collect Inventory data!", false);
                AVLog.Log(LogSource.InventoryCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.InventoryCollector, ex.StackTrace ?? "", false);
            }
            finally
            {
                // Runs after a normal end, an early return or an exception, so the Scheduler
                // always hears that inventory collection has ended.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Inventory);
            }
            AVLog.Log(LogSource.InventoryCollector, " ++++ ENDED Current Inventory Collect Thread ++++++", false);
        }

    }
}
