/*
 * Fetches this device's remediation jobs from the management API, runs each one and posts a result
 * per job. Collect starts ThreadCollection on a background thread. ThreadCollection reads the
 * device guid and sends a get-remediation-jobs request through APIClient. It parses the reply's
 * result as a JSON array and, for each object in it, picks a branch by the job's action string,
 * then sends a remediation-result report with job_id, status and message. An error inside one job
 * becomes a failed status, so later jobs still run.
 */
using App.Json;
using Newtonsoft.Json.Linq;
using ProcessHelpers;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Runs the remediation jobs received from the server and reports their outcome
    /// </summary>
    public class RemediationJobs
    {
        /// <summary>
        /// Each Collect call overwrites this with a new thread; it neither waits for nor checks a
        /// thread started earlier.
        /// </summary>
        private Thread thread;

        public RemediationJobs()
        {
        }

        public void Collect()
        {
            // Collect returns at once. Because the thread is a background thread, it does not keep
            // the process alive on shutdown.
            thread = new Thread(ThreadCollection);
            thread.Name = "RemediationJobs";
            thread.IsBackground = true;
            thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.RemediationJobs, "Collection started", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                // The early return still passes through the finally block, so the Scheduler is
                // told the collection finished even though no API call was made.
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.RemediationJobs, "Device guid is empty", false);
                    return;
                }

                APIClient api = new APIClient(SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl));
                JObject request = new JObject();
                request.Add("Action", "get-remediation-jobs");
                request.Add("guid", guid);
                JArray jobs = null;
                ApiResult result = api.Call(request);
                // A failed call, a blank result, and a result that is not a JSON array all leave
                // jobs null. For example, an object result makes JArray.Parse throw, and the empty
                // catch swallows that. Each of these is logged as "No remediation jobs".
                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    try { jobs = JArray.Parse(result.Result); } catch { }
                }
                if (jobs == null || jobs.Count == 0)
                {
                    AVLog.Log(LogSource.RemediationJobs, "No remediation jobs", false);
                    return;
                }

                // Array elements that are not objects, such as a bare string, are skipped without
                // a report.
                foreach (JObject job in jobs.OfType<JObject>())
                {
                    string jobId = job.GetStringValue("job_id");
                    string action = job.GetStringValue("action");
                    string path = job.GetStringValue("path");
                    string window = job.GetStringValue("window");
                    string status = "done";
                    string message = "";
                    try
                    {
                        // The window is checked before the action, so a job outside its window is
                        // reported as skipped even if its action is unknown. A null window means
                        // the job has no time limit.
                        if (window != null && !DateTime.Now.MatchInterval(window))
                        {
                            status = "skipped";
                            message = "Outside window " + window;
                        }
                        else if ((action == "kill_process" || action == "delete_file") && string.IsNullOrEmpty(path))
                        {
                            // an empty path would match every process
                            status = "failed";
                            message = "No path";
                        }
                        else if (action == "kill_process")
                        {
                            // With "" as the argument, KillMatchingProcesses matches on the path
                            // alone, case-insensitively. For example, "notepad.exe" ends any
                            // process whose command line contains it. That method catches its own
                            // errors, so the job is still reported done when nothing matched or a
                            // kill failed.
                            ProcessHelper.KillMatchingProcesses(path, "");
                            message = "Processes of " + path + " ended";
                        }
                        else if (action == "delete_file")
                        {
                            // A missing file is reported as failed without an exception. A delete
                            // that throws, such as access denied, lands in the catch below and
                            // reports the exception message instead.
                            if (File.Exists(path))
                            {
                                File.Delete(path);
                                message = "Deleted " + path;
                            }
                            else
                            {
                                status = "failed";
                                message = "File not found: " + path;
                            }
                        }
                        else if (action == "restore_dns")
                        {
                            DNSHelper.RestoreDNS();
                            message = "DNS restored";
                        }
                        else
                        {
                            status = "failed";
                            message = "Unknown action: " + action;
                        }
                    }
                    catch (Exception ex)
                    {
                        status = "failed";
                        message = ex.Message ?? "";
                        AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
                    }
                    AVLog.Log(LogSource.RemediationJobs, "Job [" + jobId + "] " + action + ": " + status + " " + message, false);

                    JObject report = new JObject();
                    report.Add("Action", "remediation-result");
                    report.Add("guid", guid);
                    report.Add("job_id", jobId);
                    report.Add("status", status);
                    report.Add("message", message);
                    ApiResult res = api.Call(report);
                    // A report that fails is only logged; the job is not retried in this run.
                    if (!res.Success)
                    {
                        AVLog.Log(LogSource.RemediationJobs, "Failed to report job [" + jobId + "]: " + (res.Result ?? res.Raw), false);
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.RemediationJobs, "Collection failed", false);
                AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
            }
            finally
            {
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.RemediationJob);
                AVLog.Log(LogSource.RemediationJobs, "Collection finished", true);
            }
        }
    }
}
