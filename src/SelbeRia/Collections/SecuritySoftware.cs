/*
 * Collects security-tool results on a background thread and reports them to a server. The run asks
 * the server for a tool list tied to the device GUID. For each vendor entry that has a trend
 * services array, it writes an input file, runs a local executable and waits for it to exit. It
 * then posts each service's return_<service>.json output back to the same server setting.
 * GetServiceOutputFile keeps every output path inside the output folder, and the scheduler is told
 * the collection finished however the run ends.
 */
using AgentStorage;
using App.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessHelpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SelbeRia.Collections
{
    public class SecuritySoftware
    {
        /// <summary>
        /// Holds only the most recently started collection thread; each Collect call overwrites it.
        /// </summary>
        private Thread thread;

        public SecuritySoftware()
        {
            Console.WriteLine("Tanium aracına kayıt");
        }

        /// <summary>
        /// Builds "return_&lt;service&gt;.json" under outputDir and returns null when the resolved
        /// path falls outside that folder. With outputDir C:\a\output, service "x" gives
        /// C:\a\output\return_x.json and passes. Service "x\..\..\y" resolves to C:\a\y.json, fails
        /// the prefix test and yields null.
        /// </summary>
        private static string GetServiceOutputFile(string outputDir, string service)
        {
            // The trailing separator makes the prefix test match whole folder names, so a sibling
            // such as C:\a\output2 does not count as being inside C:\a\output.
            string baseDir = Path.GetFullPath(outputDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(outputDir, "return_" + service + ".json"));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return fullPath;
        }

        /// <summary>
        /// Returns at once; the work runs on a background thread, so that thread does not keep the
        /// process alive on shutdown.
        /// </summary>
        public void Collect()
        {
            thread = new Thread(new ThreadStart(this.ThreadCollection));
            thread.Name = "SecuritySoftwareThread";
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Thread body started by Collect. Every exception is caught and logged, and the finally
        /// block reports completion to the scheduler even on early returns. Those early returns
        /// skip the final "Collection stopped" log line.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.SecuritySoftware, "Collection started");

            try
            {
                AVLog.Log(LogSource.SecuritySoftware, "Getting tools list...", true);
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();

                AVLog.Log(LogSource.SecuritySoftware, "Getting guid: [" + guid + "]");
                // Without a device GUID neither the request nor the executable input can be built,
                // so the run ends here, with the finally block still running.
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.SecuritySoftware, "Failed to get device GUID");
                    return;
                }

                string url = SettingsProvider.GetInstance().GetSetting(APIPath.GENERAL_DEVICE_PLUGIN2);

                // Request asking the server for the tool list, identified by device GUID and
                // machine name.
                JObject jo = new JObject();
                jo.Add("c", "get_sentinel1_tools");
                jo.Add("guid", guid);
                jo.Add("hostname", Environment.MachineName);
                jo.Add("tool_type", "edr");
                jo.Add("report_type", "generic_tools");

                APIClient api = new APIClient(url);
                JArray toolArr = null;
                ApiResult ar = api.Call(jo);

                // The response must parse as a JSON array. A failed call, blank body or parse
                // error leaves toolArr null, which the check below treats the same as an empty
                // list.
                if (ar.Success && !string.IsNullOrWhiteSpace(ar.Result))
                {
                    try
                    {
                        AVLog.Log(LogSource.SecuritySoftware, "Got tool list: " + ar.Result, true);
                        toolArr = JArray.Parse(ar.Result);
                    }
                    catch
                    {
                    }
                }


                if (toolArr == null || toolArr.Count == 0)
                {
                    AVLog.Log(LogSource.SecuritySoftware, "Tool list is empty");
                    return;
                }
                else
                {
                    AVLog.Log(LogSource.SecuritySoftware, string.Format("Number of tools [{0}]", toolArr.Count), true);
                }

                // All four paths share the av_managed folder under the install directory. The
                // input file and error path are reused for every vendor in the loop.
                string exePath = Path.Combine(AgentPaths.GetInstallDirectory(), "av_managed", "agent.exe");
                string exeInputPath = Path.Combine(AgentPaths.GetInstallDirectory(), "av_managed", "input.json");
                string exeOutputPath = Path.Combine(AgentPaths.GetInstallDirectory(), "av_managed", "output");
                string exeErrorPath = Path.Combine(AgentPaths.GetInstallDirectory(), "av_managed", "error");

                AVLog.Log(LogSource.SecuritySoftware, "SecuritySoftware.exe path: " + exePath, true);
                AVLog.Log(LogSource.SecuritySoftware, "InputJson path: " + exeInputPath, true);
                AVLog.Log(LogSource.SecuritySoftware, "OutputJson path: " + exeOutputPath, true);


                // Elements that are not JSON objects are skipped without logging. Any exception
                // for one vendor is caught at the end of the loop body, so the remaining vendors
                // still run.
                foreach (var t in toolArr)
                {
                    try
                    {
                        if (t is JObject vendor)
                        {
                            if (vendor != null)
                            {
                                JObject settings = JsonExtensions.GetNestedObject(vendor, "settings");
                                string scanInterval;
                                if (settings == null)
                                {
                                    scanInterval = null;
                                }
                                else
                                {
                                    scanInterval = JsonExtensions.GetStringValue(settings, "scan_interval");
                                }
                                // Runs for every vendor object, so the interval from the last
                                // object processed is the one left in place. A vendor without
                                // settings passes null.
                                Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.SecuritySoftware, scanInterval);
                                string av_name = JsonExtensions.GetStringValue(vendor, "vendor");
                                AVLog.Log(LogSource.SecuritySoftware, "Vendor JSON [" + av_name + "]", true);


                                List<string> services = new List<string>();
                                // Only vendors with a "trend" object and a non-empty services
                                // array are run; the others throw below and are logged by the
                                // per-vendor catch.
                                JObject trend = JsonExtensions.GetNestedObject(vendor, "trend");
                                if (trend != null)
                                {
                                    var collectionServices = new JArray();
                                    if (trend["services"].Type == JTokenType.Array)
                                    {
                                        collectionServices = (JArray)trend["services"];
                                    }

                                    if (collectionServices != null)
                                    {
                                        foreach (var service in collectionServices)
                                        {
                                            // Each service entry's "name" becomes part of the
                                            // output file name read after the run.
                                            services.Add(service["name"].ToString());
                                        }
                                    }



                                    // Input, error and earlier output files are deleted first, so
                                    // any file found after the run was written by this run.
                                    if (services.Count > 0)
                                    {
                                        if (File.Exists(exeInputPath))
                                        {
                                            File.Delete(exeInputPath);
                                        }
                                        if (File.Exists(exeErrorPath))
                                        {
                                            File.Delete(exeErrorPath);
                                        }
                                        foreach (var service in services)
                                        {
                                            string opFile = GetServiceOutputFile(exeOutputPath, service);
                                            // Names that resolve outside the output folder are not
                                            // deleted here. They are logged and skipped after the
                                            // run.
                                            if (opFile != null && File.Exists(opFile))
                                            {
                                                File.Delete(opFile);
                                            }
                                        }

                                        // The executable reads this file. av_name is fixed to
                                        // "trend", and the whole vendor object is passed as a
                                        // serialized string rather than a nested object.
                                        JObject exeInputJson = new JObject();
                                        exeInputJson.Add("av_name", "trend");
                                        exeInputJson.Add("input_json", vendor.ToString(Formatting.None));
                                        exeInputJson.Add("output_json", exeOutputPath);
                                        exeInputJson.Add("guid", guid);
                                        exeInputJson.Add("endpoint_name", "bp");
                                        exeInputJson.Add("error_log_path", exeErrorPath);
                                        File.WriteAllText(exeInputPath, exeInputJson.ToString(Formatting.None));

                                        AVLog.Log(LogSource.SecuritySoftware, "Running executable.", true);
                                        AVLog.Log(LogSource.SecuritySoftware, "Executable input prepared.", true);



                                        System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo(exePath);
                                        // The input path is quoted so an install directory
                                        // containing spaces stays a single argument.
                                        start.Arguments = "\"" + exeInputPath + "\"";
                                        start.UseShellExecute = false;
                                        start.CreateNoWindow = true;

                                        ProcessHelper.KillMatchingProcesses(exePath, exeInputPath);



                                        var process = System.Diagnostics.Process.Start(start);
                                        // Waits with no timeout, so this thread blocks until the
                                        // executable exits. The exit code is not checked, and
                                        // success is judged only by which output files exist.
                                        process.WaitForExit();


                                        AVLog.Log(LogSource.SecuritySoftware, "Executable completed.", true);

                                        foreach (var service in services)
                                        {
                                            string opFile = GetServiceOutputFile(exeOutputPath, service);
                                            if (opFile == null)
                                            {
                                                AVLog.Log(LogSource.SecuritySoftware, "Ignoring service name outside output folder: [" + service + "]");
                                                continue;
                                            }
                                            // A service with no output file is skipped without a
                                            // log entry.
                                            if (File.Exists(opFile))
                                            {
                                                string opFileText = File.ReadAllText(opFile);

                                                JObject resultJson = null;

                                                // An unparseable file leaves resultJson null and
                                                // logs "Error parsing result JSON" below.
                                                try
                                                {
                                                    resultJson = JObject.Parse(opFileText);
                                                }
                                                catch (Exception)
                                                {

                                                }



                                                AVLog.Log(LogSource.SecuritySoftware, "Reading JSON from [" + opFile + "]", true);
                                                if (resultJson != null)
                                                {
                                                    // Sets or overwrites hostname before the result is
                                                    // wrapped under "data" and posted.
                                                    resultJson["hostname"] = Environment.MachineName;
                                                    JObject final = new JObject();
                                                    final.Add("c", "put_sentinel1_tools_generic");
                                                    final.Add("data", resultJson);

                                                    // Each service result is sent in its own call, and
                                                    // the URL setting is read again for every call.
                                                    ApiResult result = new APIClient(SettingsProvider.GetInstance().GetSetting(APIPath.GENERAL_DEVICE_PLUGIN2)).Call(final);
                                                    if (!result.Success)
                                                    {
                                                        AVLog.Log(LogSource.SecuritySoftware, "Failed to send SecuritySoftware results");
                                                        AVLog.Log(LogSource.SecuritySoftware, "Server response: " + (result.Result ?? result.Raw));
                                                    }
                                                    else
                                                    {
                                                        AVLog.Log(LogSource.SecuritySoftware, "Sent [" + service + "] results to server.");
                                                    }

                                                    result = null;
                                                    final = null;
                                                }
                                                else
                                                {
                                                    AVLog.Log(LogSource.SecuritySoftware, "Error parsing result JSON");
                                                }

                                                resultJson = null;
                                            }
                                        }

                                        process.Dispose();
                                        process = null;
                                        exeInputJson = null;
                                    }
                                    else
                                    {
                                        // A trend object with no service names counts as an error
                                        // for this vendor only.
                                        throw new Exception("Could not get services for: [" + av_name + "]");
                                    }

                                    collectionServices.Clear();
                                    collectionServices = null;
                                }
                                else
                                {
                                    throw new Exception("Could not get [trend] element from: [" + av_name + "]");
                                }

                                trend = null;
                                services.Clear();
                                services = null;
                            }
                            else
                            {
                                throw new Exception("Vendor object is NULL");
                            }

                            vendor = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.SecuritySoftware, "Error computing element from JArray");
                        AVLog.Log(LogSource.SecuritySoftware, ex.Message ?? "");
                        AVLog.Log(LogSource.SecuritySoftware, ex.StackTrace ?? "");
                    }
                }

                if (toolArr != null)
                {
                    toolArr.Clear();
                    toolArr = null;
                }

                ar = null;
                jo = null;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SecuritySoftware, "Error occurred while executing Security Software CSTP:");
                AVLog.Log(LogSource.SecuritySoftware, ex.Message ?? "");
                AVLog.Log(LogSource.SecuritySoftware, ex.StackTrace ?? "");
            }
            finally
            {
                // Runs on every exit path, including the early returns for a missing GUID or empty
                // tool list.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SecuritySoftware);
            }
            AVLog.Log(LogSource.SecuritySoftware, "Collection stopped", true);
        }
    }
}
