/*
 * Asks the API server which files to examine for this device, hashes each listed file that exists
 * and uploads the results. Collect starts ThreadCollection on a background thread, which reads the
 * device guid and server URL from SettingsProvider, sends get-file-analysis and parses the reply
 * as a JSON array of entries. For each existing file it builds one record with MD5, SHA-1 and
 * SHA-256 hashes and the result of GetSigcheckResultFromCache, and all records go out in a single
 * fileanalysis-result request. The finally block reports the FileAnalysis collection as finished
 * whether the run returned early, succeeded or threw.
 */
using App.Hashing;
using App.Json;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Uploads hashes and signature of the files the server asks for
    /// </summary>
    public class FileAnalysisCollector
    {
        /// <summary>
        /// Holds the thread from the latest Collect call; each call replaces it without waiting on
        /// the previous one.
        /// </summary>
        private Thread thread;

        public FileAnalysisCollector()
        {
        }

        /// <summary>
        /// Starts the pass on a background thread and returns at once; as a background thread it
        /// does not keep the process alive on exit.
        /// </summary>
        public void Collect()
        {
            thread = new Thread(ThreadCollection);
            thread.Name = "FileAnalysisCollector";
            thread.IsBackground = true;
            thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.FileAnalysisCollector, "Collection started", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                // An empty guid ends the run here, but the finally block still reports the
                // collection as finished.
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, "Device guid is empty", false);
                    return;
                }

                string url = SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl);
                JObject request = new JObject();
                request.Add("Action", "get-file-analysis");
                request.Add("guid", guid);

                JArray entries = null;
                ApiResult result = new APIClient(url).Call(request);
                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    try
                    {
                        // A reply that is not a JSON array is swallowed and leaves entries null,
                        // so it is handled like an empty list and nothing is uploaded.
                        entries = JArray.Parse(result.Result);
                    }
                    catch { }
                }

                if (entries == null || entries.Count == 0)
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, "File list is empty", false);
                    return;
                }

                JArray files = new JArray();
                foreach (JObject entry in entries.OfType<JObject>())
                {
                    // Runs once per entry, so with several entries the last entry's interval is
                    // applied last; an entry without a scheduler object passes null.
                    Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.FileAnalysis, entry.GetNestedObject("scheduler")?.GetStringValue("interval"));

                    string path = entry.GetStringValue("path");
                    // Missing or nonexistent paths are logged and left out of the upload rather
                    // than failing the run.
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        AVLog.Log(LogSource.FileAnalysisCollector, "File not found: " + (path ?? ""), false);
                        continue;
                    }

                    JObject file = new JObject();
                    file.Add("path", path);
                    file.Add("md5", FileHashes.ComputeMd5Hash(path));
                    file.Add("sha1", FileHashes.ComputeSha1Hash(path));
                    file.Add("sha256", FileHashes.ComputeSha256Hash(path));
                    file.Add("signature", SigCheckHelper.GetSigcheckResultFromCache(path));
                    files.Add(file);
                }

                // Sent even when every entry was skipped, in which case files is an empty array.
                JObject upload = new JObject();
                upload.Add("Action", "fileanalysis-result");
                upload.Add("guid", guid);
                upload.Add("files", files);

                result = new APIClient(url).Call(upload);
                if (result.Success)
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, "Sent " + files.Count + " files", false);
                }
                else
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, "Failed to send files: " + (result.Result ?? result.Raw), false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Collection failed", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
            }
            finally
            {
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.FileAnalysis);
                AVLog.Log(LogSource.FileAnalysisCollector, "Collection finished", true);
            }
        }
    }
}
