/*
 * Fetches artifact definitions from the API server and, for each one, lists the matching files in
 * its folder and uploads their path, size, modification time and SHA-256 hash. Collect starts
 * ThreadCollection on a background thread. The thread reads the device guid, sends
 * get-artifact-definitions through one APIClient that it reuses for every later call, and then
 * sends one artifacts-push request per definition. Each definition runs in its own try block, so a
 * failure in one is logged and the loop moves on. The finally block reports the GenericArtifacts
 * collection as finished to the Scheduler.
 */
using App.Hashing;
using App.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TextJsonExtensions;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Collects the files named by the artifact definitions received from the server
    /// </summary>
    public class GenericArtifactsCollector
    {
        /// <summary>
        /// Holds the thread from the latest Collect call.
        /// </summary>
        private Thread thread;

        public GenericArtifactsCollector()
        {
        }

        public void Collect()
        {
            thread = new Thread(ThreadCollection);
            thread.Name = "GenericArtifactsCollector";
            thread.IsBackground = true;
            thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.GenericArtifactsCollector, "Collection started", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.GenericArtifactsCollector, "Device guid is empty", false);
                    return;
                }

                APIClient api = new APIClient(SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl));
                JObject request = new JObject();
                request.Add("Action", "get-artifact-definitions");
                request.Add("guid", guid);
                JArray definitions = null;
                ApiResult result = api.Call(request);
                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    // A reply that cannot be parsed as a JSON array leaves definitions null and
                    // ends the run the same way as an empty list.
                    try { definitions = JArray.Parse(result.Result); } catch { }
                }
                if (definitions == null || definitions.Count == 0)
                {
                    AVLog.Log(LogSource.GenericArtifactsCollector, "No artifact definitions", false);
                    return;
                }

                foreach (JObject definition in definitions.OfType<JObject>())
                {
                    try
                    {
                        // Set from each definition in turn, so the last definition's interval is
                        // applied last; a definition without a scheduler object gives null.
                        Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.GenericArtifacts, definition.GetNestedObject("scheduler")?.GetStringValue("interval"));
                        string artifactId = definition.GetStringValue("artifact_id");
                        // Environment variables in the folder are expanded; a missing folder
                        // becomes an empty string, which Directory.Exists rejects, so that
                        // definition is logged and skipped.
                        string folder = Environment.ExpandEnvironmentVariables(definition.GetStringValue("folder") ?? "");
                        // Defaults to * when the definition has no pattern; the text is passed to
                        // MatchesEscapedText unchanged.
                        string pattern = definition.GetStringValue("pattern") ?? "*";
                        bool recursive = definition.GetBoolean("recursive");
                        if (!Directory.Exists(folder))
                        {
                            AVLog.Log(LogSource.GenericArtifactsCollector, "Artifact [" + artifactId + "]: folder not found: " + folder, false);
                            continue;
                        }

                        // Setting AttributesToSkip to 0 includes hidden and system files, which
                        // the default options leave out; IgnoreInaccessible skips folders that
                        // deny access instead of throwing.
                        EnumerationOptions options = new EnumerationOptions() { RecurseSubdirectories = recursive, IgnoreInaccessible = true, AttributesToSkip = 0 };
                        JArray files = new JArray();
                        // Every file is enumerated and then filtered by its bare file name, not
                        // its full path, against the pattern.
                        foreach (string file in Directory.EnumerateFiles(folder, "*", options).Where(f => Path.GetFileName(f).MatchesEscapedText(pattern)))
                        {
                            // An exception on any file, such as a hash that cannot be computed,
                            // ends this definition in the catch below, so nothing is uploaded for
                            // it.
                            FileInfo fi = new FileInfo(file);
                            JObject entry = new JObject();
                            entry.Add("path", fi.FullName);
                            entry.Add("size", fi.Length);
                            entry.Add("modified", fi.LastWriteTime.ToJSONTime());
                            entry.Add("sha256", FileHashes.ComputeSha256Hash(file));
                            files.Add(entry);
                        }

                        // One upload per definition, sent even when no file matched, with an empty
                        // files array.
                        JObject upload = new JObject();
                        upload.Add("Action", "artifacts-push");
                        upload.Add("guid", guid);
                        upload.Add("artifact_id", artifactId);
                        upload.Add("files", files);
                        ApiResult res = api.Call(upload);
                        AVLog.Log(LogSource.GenericArtifactsCollector, "Artifact [" + artifactId + "]: " + files.Count + " files, upload " + (res.Success ? "succeeded" : "failed: " + (res.Result ?? res.Raw)), false);
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.GenericArtifactsCollector, "Artifact definition failed", false);
                        AVLog.Log(LogSource.GenericArtifactsCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.GenericArtifactsCollector, ex.StackTrace ?? "", false);
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.GenericArtifactsCollector, "Collection failed", false);
                AVLog.Log(LogSource.GenericArtifactsCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.GenericArtifactsCollector, ex.StackTrace ?? "", false);
            }
            finally
            {
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.GenericArtifacts);
                AVLog.Log(LogSource.GenericArtifactsCollector, "Collection finished", true);
            }
        }
    }
}
