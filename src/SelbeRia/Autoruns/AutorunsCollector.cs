/*
 * Starts a background thread that asks the agent API for a list of entries and, for each JSON
 * object entry, updates the Autoruns collection interval, runs sigcheck64.exe from the install
 * directory with a JSON arguments file, and uploads the output it parses. Every entry reuses the
 * same four fixed file paths in the install directory, so stale files are deleted before each run.
 * Each entry runs one at a time: the thread waits for each process to exit before handling the
 * next. The scheduler is told the Autoruns collection finished in a finally block, so this happens
 * on success, on early return and on failure.
 */
namespace SelbeRia.Autoruns
{
    using System;
    using System.Diagnostics;
    using System.Security.Policy;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.IO;
    using App.Json;
    using AgentStorage;
    using ProcessHelpers;

    /// <summary>
    /// Collects autoruns information for the device
    /// </summary>
    public class AutorunsCollector
    {
        /// <summary>
        /// Holds the most recent worker thread; each Collect call replaces it without checking
        /// whether an earlier run is still going.
        /// </summary>
        private Thread CollectThread;

        /// <summary>
        /// Creates a new instance of `AutorunsCollector`
        /// </summary>
        public AutorunsCollector()
        {
        }

        /// <summary>
        /// Collects Autoruns
        /// </summary>
        public void Collect()
        {
            // Collect returns at once and the work runs in ThreadCollection; the background flag
            // means this thread does not keep the process alive at shutdown.
            CollectThread = new Thread(ThreadCollection);
            CollectThread.Name = "AutorunsCollector";
            CollectThread.IsBackground = true;
            CollectThread.Start();
        }

        /// <summary>
        /// Runs the whole collection synchronously, so calling it directly blocks the caller until
        /// every entry's process has exited.
        /// </summary>
        public void ThreadCollection()
        {

            AVLog.Log(LogSource.AutorunsCollector, "Collect: collection starting", false);
            try
            {
                AVLog.Log(LogSource.AutorunsCollector, "Collect: starting", true);
                // Nothing can be requested without the device guid; the early return below still
                // passes through finally, so the scheduler is told collection finished.
                string deviceid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.AutorunsCollector, "Collect: device guid: " + deviceid + " 1", false);
                if (string.IsNullOrEmpty(deviceid))
                {
                    AVLog.Log(LogSource.AutorunsCollector, "Collect: deviceid is null", false);
                    return;
                }

                AVLog.Log(LogSource.AutorunsCollector, "Collect: retrieving health", true);
                string servicelocation = SettingsProvider.GetInstance().GetSetting("agent_api_location");
                // Request body sets service to "devices", the device guid, and both command and
                // action to "get_processes_for_autoruns".
                JObject rootObject = new JObject();
                rootObject.Add("service", "devices");
                rootObject.Add("device_guid", deviceid);
                rootObject.Add("command", "get_processes_for_autoruns");
                rootObject.Add("action", "get_processes_for_autoruns");

                // Execute the API call
                JArray processes = null;
                ApiResult result = new APIClient(servicelocation).Call(rootObject);
                // A failed call, a blank body or a body that is not a JSON array all leave
                // processes null, because the parse exception is swallowed; all three end at the
                // empty check below with the same log line.
                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    try
                    {
                        processes = JArray.Parse(result.Result);
                    }
                    catch { }
                }
               

                // verify result is valid
                if (processes == null || processes.Count == 0)
                {
                    AVLog.Log(LogSource.AutorunsCollector, "Collect: result is null or empty", false);
                    return;
                }

                AVLog.Log(LogSource.AutorunsCollector, $"Collect: {processes.Count} processes", false);
                
                // Each element is handled on its own, and exceptions are caught per element, so
                // one failing entry does not stop the rest; elements that are not JSON objects are
                // skipped without a log line.
                foreach (var p in processes)
                {
                    try
                    {
                        JObject obj = p as JObject;
                        if (obj != null)
                        {
                            JObject intervalSettings = JsonExtensions.GetNestedObject(obj, "scheduler");
                            // Reads "scheduler.scheduler_interval" from the entry and passes null
                            // when the object or value is absent; since this runs for every entry,
                            // the last object processed sets the interval.
                            Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.Autoruns, intervalSettings == null ? null : JsonExtensions.GetStringValue(intervalSettings, "scheduler_interval"));

                            // All four paths are fixed names in the install directory, so every
                            // iteration writes and reads the same files.
                            string sigcheck = Path.Combine(AgentPaths.GetInstallDirectory(), "sigcheck64.exe");
                            string outputfilepath = Path.Combine(AgentPaths.GetInstallDirectory(), "output_file.txt");
                            string inputfilepath = Path.Combine(AgentPaths.GetInstallDirectory(), "input_file.txt");
                            string argsfilepath = Path.Combine(AgentPaths.GetInstallDirectory(), "args.json");

                            AVLog.Log(LogSource.AutorunsCollector, $" Sigcheck: {sigcheck}", true);
                            AVLog.Log(LogSource.AutorunsCollector, $" Outputfilepath {argsfilepath}", true);

                            ProcessStartInfo startInfo = new ProcessStartInfo(sigcheck);

                            // Removing stale files first means the output read after the process
                            // exits came from this run; otherwise output left by an earlier entry
                            // could be uploaded again if the tool writes nothing.
                            if (File.Exists(argsfilepath))
                            {
                                File.Delete(argsfilepath);
                            }
                            if (File.Exists(outputfilepath))
                            {
                                File.Delete(outputfilepath);
                            }                                
                            if (File.Exists(inputfilepath))
                            {
                                File.Delete(inputfilepath);
                            }

                            AVLog.Log(LogSource.AutorunsCollector, $" Inputfilepath: {outputfilepath}", true);

                            JObject settings = new JObject();
                            settings.Add("action", "get_autoruns");
                            settings.Add("agent_module_location", Path.Combine(AgentPaths.GetInstallDirectory(), "PowerShellCollection.dll"));
                            // Falls back to the built-in argument string when the setting returns
                            // null.
                            settings.Add("powershell_args", SettingsProvider.GetInstance().GetSetting("powershell_args") ?? "-ExecutionPolicy Bypass -File");                                
                            settings.Add("powershell_script", "_module.CollectConnectedDevices()");
                            settings.Add("output_path", outputfilepath);
                            settings.Add("device_guid", deviceid);
                            settings.Add("collection_type", "autoruns");
                            settings.Add("input_path", inputfilepath);                             

                            // The args file must exist before the process starts because its path
                            // is passed on the command line; Formatting.None writes it as one
                            // line.
                            File.WriteAllText(argsfilepath, settings.ToString(Formatting.None));

                            AVLog.Log(LogSource.AutorunsCollector, $" Outputfilepath 1 {outputfilepath}", true);
                            AVLog.Log(LogSource.AutorunsCollector, $" Outputfilepath2 {outputfilepath}", true);
                            startInfo.Arguments = "/accepteula -nobanner -a -h -t -nologo -v -vt -accepteula PSExec.exe -ExecutionPolicy ByPass -NoExit -File \"" + argsfilepath + "\""; 

                            startInfo.UseShellExecute = false;
                            startInfo.CreateNoWindow = true;

                            // Called with the same executable path and args file path the new
                            // process will use, before that process is started.
                            ProcessHelper.KillMatchingProcesses(sigcheck, argsfilepath);

                            // Start the process and wait for it to exit
                            Process process = Process.Start(startInfo);
                            // WaitForExit has no timeout, so a tool that never exits stalls this
                            // thread and the finally block that reports to the scheduler is never
                            // reached.
                            process.WaitForExit();

                            AVLog.Log(LogSource.AutorunsCollector, $" Outputfilepath clear {outputfilepath}", true);

                            // When no output file exists, nothing is uploaded for this entry and
                            // nothing is logged about it.
                            if (File.Exists(outputfilepath))
                            {
                                string content = File.ReadAllText(outputfilepath);
                                JObject results = null;
                                try
                                {
                                    // Content that is not a JSON object leaves results null, which
                                    // skips the upload below.
                                    results = JObject.Parse(content);
                                }
                                catch (Exception)
                                {
                                }
                                AVLog.Log(LogSource.AutorunsCollector, "Failed to parse autoruns results json failed", false);
                                if (results != null)
                                {
                                    // The upload body carries only the service name and the parsed
                                    // results, with no device guid or command at top level.
                                    JObject root = new JObject();
                                    root.Add("service", "devices");
                                    root.Add("result", results);
                                    ApiResult res = new APIClient(SettingsProvider.GetInstance().GetSetting("agent_api_location")).Call(root);
                                    if(res.Success==false)
                                    {
                                        AVLog.Log(LogSource.AutorunsCollector, "uploading autoruns results json failed", false);
                                        // Logs the Result text, or Raw when Result is null.
                                        AVLog.Log(LogSource.AutorunsCollector, "results are : "+(res.Result??res.Raw), false);
                                    }
                                    else
                                    {
                                        AVLog.Log(LogSource.AutorunsCollector, "uploading autoruns results json succeeded", false);
                                    }
                                    root = null;
                                    res = null;
                                }

                                if(results!=null){ results = null;  }
                            }

                            // Only reached when nothing above threw for this entry; an exception
                            // skips the Dispose call.
                            process.Dispose();
                            process = null;
                            settings = null;

                            obj = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.AutorunsCollector, $"Autoruns", false);
                        AVLog.Log(LogSource.AutorunsCollector, ex.Message??"", false);
                        AVLog.Log(LogSource.AutorunsCollector, ex.StackTrace??"", false);
                    }
                }

                if (processes != null)
                {
                    processes.Clear();
                    processes = null;
                }

                result = null;
                rootObject = null;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.AutorunsCollector, "AutorunsCollector failed to collect", false);
                AVLog.Log(LogSource.AutorunsCollector, ex.Message??"", false);
                AVLog.Log(LogSource.AutorunsCollector, ex.StackTrace??"", false);
            }
            finally
            {
                // Runs after a normal finish, an early return or a caught exception, so the
                // scheduler learns the Autoruns collection ended.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Autoruns);
            }
            // Not reached on the early returns for a missing device guid or an empty list, since
            // those return from inside the try.
            AVLog.Log(LogSource.AutorunsCollector, $"collection completed", false);

        }


    }
}
