/*
 * Lists the running processes and uploads, for each one whose executable can be read, its id,
 * name, path, SHA-256 hash and file version. Collect starts ThreadCollection on a background
 * thread, which reads the device guid, walks Process.GetProcesses and builds one JSON record per
 * process. All records are sent in a single indepth-analysis request. The finally block reports
 * the InDepth collection as finished to the Scheduler.
 */
using App.Hashing;
using App.Text;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Threading;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Uploads the running processes with their executable hash and version
    /// </summary>
    public class InDepthAnalysis
    {
        private Thread thread;

        public InDepthAnalysis()
        {
        }

        public void Collect()
        {
            thread = new Thread(ThreadCollection);
            thread.Name = "InDepthAnalysis";
            thread.IsBackground = true;
            thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.InDepthAnalysis, "Collection started", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.InDepthAnalysis, "Device guid is empty", false);
                    return;
                }

                JArray processes = new JArray();
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        // Processes whose main module cannot be read are skipped
                        string path = p.MainModule.FileName;

                        JObject process = new JObject();
                        process.Add("pid", p.Id);
                        process.Add("name", p.ProcessName);
                        // The hash and the version are read from the raw path, while the uploaded
                        // path goes through ReplaceEnvironmentValues.
                        process.Add("path", StringHelper.ReplaceEnvironmentValues(path));
                        process.Add("sha256", FileHashes.ComputeSha256Hash(path));
                        process.Add("file_version", FileVersionInfo.GetVersionInfo(path).FileVersion);
                        processes.Add(process);
                    }
                    catch (Exception ex)
                    {
                        // A failure at any step, hashing and version lookup included, drops the
                        // whole process rather than sending a partial record.
                        AVLog.Log(LogSource.InDepthAnalysis, "Skipping process " + p.Id + ": " + (ex.Message ?? ""), true);
                    }
                    finally
                    {
                        // Runs for every process, whether recorded or skipped, releasing the
                        // resources each Process object holds.
                        p.Dispose();
                    }
                }

                // Sent even when every process was skipped, with an empty processes array.
                JObject request = new JObject();
                request.Add("Action", "indepth-analysis");
                request.Add("guid", guid);
                request.Add("processes", processes);

                ApiResult result = new APIClient(SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl)).Call(request);
                if (result.Success)
                {
                    AVLog.Log(LogSource.InDepthAnalysis, "Sent " + processes.Count + " processes", false);
                }
                else
                {
                    AVLog.Log(LogSource.InDepthAnalysis, "Failed to send processes: " + (result.Result ?? result.Raw), false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.InDepthAnalysis, "Collection failed", false);
                AVLog.Log(LogSource.InDepthAnalysis, ex.Message ?? "", false);
                AVLog.Log(LogSource.InDepthAnalysis, ex.StackTrace ?? "", false);
            }
            finally
            {
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.InDepth);
                AVLog.Log(LogSource.InDepthAnalysis, "Collection finished", true);
            }
        }
    }
}
