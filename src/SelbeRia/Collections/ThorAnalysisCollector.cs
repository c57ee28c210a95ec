/*
 * Fetches analysis jobs for this device from a collection API on a background thread and, for each
 * qualifying job, makes sure the matching indicator package version is unpacked under the temp
 * directory, writes a config file and runs an external client executable against it. Control runs
 * from Collect into ThreadCollection. ThreadCollection uses CheckValidVersion and LoadSent to
 * decide whether a job is due, and GetVersion or GetVersionFromInstallPath to pick a package
 * version. VersionMatch and WriteVersion skip re-extraction, DownloadTar or
 * DownloadTarFromInstallPath fetch the archive, and SaveSent records the run time. The state
 * shared between runs is the JSON file at analysisDataPath, which maps each job hash to its last
 * run timestamp.
 */
using AgentStorage;
using App.Json;
using App.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessHelpers;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Each instance fixes its timestamp file path at construction, so every run through the same
    /// instance reads and writes the same per-hash history.
    /// </summary>
    public class ThorAnalysisCollector
    {
        /// <summary>
        /// Holds the thread started by the most recent Collect call; each call replaces it with a
        /// new thread.
        /// </summary>
        private Thread analysisThread;
        /// <summary>
        /// JSON file whose top-level keys are job hashes, each holding an object with the last-run
        /// timestamp; LoadSent reads it and SaveSent rewrites it whole.
        /// </summary>
        private string analysisDataPath;
        /// <summary>
        /// True only when the flag file exists and its trimmed, lower-cased text equals
        /// IMMEDIATE_FLAG; decided once per instance.
        /// </summary>
        private bool requestImmediate;

        public ThorAnalysisCollector()
        {
            // The path joins the temp directory, ANALYSIS_DATA_PATH and ANALYSIS_DATA_FILE, so the
            // file sits in the same folder that ThreadCollection later uses as the root for
            // packages and downloaded archives.
            analysisDataPath = Path.Combine(AgentPaths.GetTempDirectory(), Constants.GetInstance().ANALYSIS_DATA_PATH, Constants.GetInstance().ANALYSIS_DATA_FILE);
            string flagFile = Path.Combine(AgentPaths.GetInstallDirectory(), Constants.GetInstance().IMMEDIATE_FILE);
            // File.Exists short-circuits the read, so a missing flag file gives false; an error
            // reading an existing file propagates out of the constructor.
            requestImmediate = (File.Exists(flagFile) && File.ReadAllText(flagFile).Trim().ToLower() == Constants.GetInstance().IMMEDIATE_FLAG);
            Console.WriteLine(Constants.GetInstance().ANALYSIS_DATA_STATUS);
        }

        /// <summary>
        /// Returns at once after starting the work; because the thread is a background thread it
        /// does not keep the process alive, so a run can be cut off at process exit.
        /// </summary>
        public void Collect()
        {
            analysisThread = new Thread(ThreadCollection);
            analysisThread.Name = Constants.GetInstance().ANALYSIS_COLLECTION_THREAD_NAME;
            analysisThread.IsBackground = true;
            analysisThread.Start();
        }

        /// <summary>
        /// Runs one full collection pass synchronously on the calling thread. Every path out,
        /// including early returns and caught failures, passes through the finally block that tells
        /// the Scheduler the Thor collection has finished.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_COLLECTION_START, false);

            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_GET_API_URL, true);
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_GUID + guid + ".", false);
                // With no device GUID nothing is requested; the return still runs the finally
                // block, so the Scheduler is notified.
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_EMPTY_GUID, false);
                    return;
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_GET_INTERVAL, true);
                string apiUrl = SettingsProvider.GetInstance().GetSetting(Constants.GetInstance().COLLECTION_API_URL_KEY);
                // First request: a typed call carrying the device id, whose reply is expected to
                // be a JSON array of job rows.
                JObject request = new JObject
                {
                    { Constants.GetInstance().TYPE_STRING, Constants.GetInstance().ANALYSIS_INTERVAL_GET_VALUE },
                    { Constants.GetInstance().DEVICE_ID_STRING, guid}
                };
                JArray upgradeArray = null;
                // A failed call, blank body or unparsable body all leave upgradeArray null, and
                // the parse error is swallowed, so these cases end the same way as an empty list.
                ApiResult result = new APIClient(apiUrl).Call(request);
                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    try { upgradeArray = JArray.Parse(result.Result); } catch { }
                }
                if (upgradeArray == null || upgradeArray.Count == 0)
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_EMPTY_LIST, false);
                    return;
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, "Received " + upgradeArray.Count + " upgrades.", false);
                // Each row has its own try block, so an exception in one job is logged and the
                // loop moves on to the next row.
                foreach (JToken row in upgradeArray)
                {
                    try
                    {
                        JObject upgradeRow = row as JObject;
                        // A row is processed only when it is a JSON object whose type field equals
                        // ANALYSIS_TYPE_ANALYSIS and whose file-type field equals the primary or
                        // the secondary file type; any other row, including non-object tokens, is
                        // skipped without logging.
                        if (upgradeRow != null && upgradeRow != null && upgradeRow?[Constants.GetInstance().TYPE_STRING]?.ToString().Equals(Constants.GetInstance().ANALYSIS_TYPE_ANALYSIS) == true && new string [] { Constants.GetInstance().ANALYSIS_PRIMARY_FILE_TYPE, Constants.GetInstance().ANALYSIS_SECONDARY_FILE_TYPE }.Any(type => type.Equals(upgradeRow?[Constants.GetInstance().ANALYSIS_FILE_TYPE_KEY]?.ToString()))) //Test for analysis type
                        {
                            // The interval is pushed to the Scheduler before the due and version
                            // checks, so even a job skipped below updates the schedule; a missing
                            // schedule object passes null.
                            Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.Thor, upgradeRow.GetNestedObject(Constants.GetInstance().ANALYSIS_SCHEDULE_KEY)?.GetStringValue(Constants.GetInstance().ANALYSIS_INTERVAL_KEY));
                            string hash = upgradeRow.GetStringValue(Constants.GetInstance().ANALYSIS_HASH_KEY);
                            AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_LOG_NAME + hash + Constants.GetInstance().ANALYSIS_RECEIVED, true);
                            JObject versionLog = upgradeRow.GetNestedObject(Constants.GetInstance().ANALYSIS_VERSION_LOG_KEY);
                            // Without a version log there is no frequency or date window to check,
                            // so the job is skipped.
                            if (versionLog == null)
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_LOG_NAME + hash + Constants.GetInstance().ANALYSIS_EMPTY_VERSION_LOG, false);
                                continue;
                            }
                            // The version log's type field serves as the frequency (monthly,
                            // weekly, daily or other) and its indicator data as the allowed date
                            // window; both must pass.
                            if (!CheckValidVersion(hash, versionLog[Constants.GetInstance().TYPE_STRING]?.ToString(), versionLog[Constants.GetInstance().INDICATOR_DATA_KEY]?.ToString()))
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_LOG_NAME + hash + Constants.GetInstance().ANALYSIS_VERSION_LOG_DENIED, false);
                                continue;
                            }
                            // Second request: detail for this job by hash, whose reply must carry
                            // a files object and a base64 contents string.
                            request = new JObject();
                            request.Add(Constants.GetInstance().TYPE_STRING, Constants.GetInstance().ANALYSIS_DETAIL_GET_VALUE);
                            request.Add(Constants.GetInstance().ANALYSIS_HASH_KEY, upgradeRow.GetStringValue(Constants.GetInstance().ANALYSIS_HASH_KEY));
                            // Starts as an empty object rather than null, so a failed call or
                            // parse leaves it empty and the check below rejects it because the
                            // files object is missing.
                            JObject jsonObject = new JObject();
                            result = new APIClient(apiUrl).Call(request);
                            if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                            {
                                try { jsonObject = JObject.Parse(result.Result); } catch { }
                            }
                            if (jsonObject == null || jsonObject.GetNestedObject(Constants.GetInstance().ANALYSIS_DETAIL_FILES_KEY) == null || jsonObject.GetStringValue(Constants.GetInstance().CONTENTS_STRING) == null)
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_LOG_NAME + hash + Constants.GetInstance().ANALYSIS_EMPTY_CONTENTS, false);
                                continue;
                            }
                            // The type inside the files object selects the file, package and
                            // location names; any value other than the primary type falls through
                            // to the secondary names.
                            string fileType = jsonObject[Constants.GetInstance().ANALYSIS_DETAIL_FILES_KEY]?[Constants.GetInstance().TYPE_STRING]?.ToString();
                            string instalPath = SettingsProvider.GetInstance().GetSetting(Constants.GetInstance().COLLECTION_API_INSTALL_PATH_KEY);
                            string fileName = fileType == Constants.GetInstance().ANALYSIS_PRIMARY_FILE_TYPE ? Constants.GetInstance().ANALYSIS_PRIMARY_FILE : Constants.GetInstance().ANALYSIS_SECONDARY_FILE;
                            string packageName = fileType == Constants.GetInstance().ANALYSIS_PRIMARY_FILE_TYPE ? Constants.GetInstance().ANALYSIS_PRIMARY_PACKAGE : Constants.GetInstance().ANALYSIS_SECONDARY_PACKAGE;
                            string fileLocation = fileType == Constants.GetInstance().ANALYSIS_PRIMARY_FILE_TYPE ? Constants.GetInstance().ANALYSIS_PRIMARY_LOCATION : Constants.GetInstance().ANALYSIS_SECONDARY_LOCATION;
                            // The version comes from the API host first; the install path is
                            // consulted only when that yields nothing and an install path setting
                            // exists.
                            string version = GetVersion(apiUrl, fileName);
                            if (StringHelper.IsNullOrBlank(version) && !StringHelper.IsNullOrBlank(instalPath))
                            {
                                version = GetVersionFromInstallPath(instalPath, packageName);
                            }
                            // Without a version the package folder cannot be named, so the job is
                            // skipped.
                            if (StringHelper.IsNullOrBlank(version))
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_COLLECTION_VERSION_NULL, false);
                                continue;
                            }
                            string rootpath = Path.Combine(AgentPaths.GetTempDirectory(), Constants.GetInstance().ANALYSIS_DATA_PATH);
                            // Packages live at root/ANALYSIS_DATA_DIRECTORY/package/version, so
                            // each version gets its own folder.
                            string resultPath = Path.Combine(rootpath, Constants.GetInstance().ANALYSIS_DATA_DIRECTORY, packageName, version);
                            try
                            {
                                // This removes root/package, a folder beside the versioned tree
                                // rather than resultPath itself; a missing folder or any delete
                                // error is ignored.
                                DirectoryInfo dir = new DirectoryInfo(Path.Combine(rootpath, packageName));
                                dir.Delete(true);
                            }
                            catch { }
                            // Re-download and re-extract only when the version recorded in
                            // resultPath differs from the one wanted; a matching folder is reused
                            // as is.
                            if (!VersionMatch(resultPath, fileLocation, version))
                            {
                                if (Directory.Exists(resultPath))
                                {
                                    // Subfolders are removed first and then the folder itself;
                                    // every failure is ignored, so files that could not be deleted
                                    // may still be present when extraction starts.
                                    foreach (string directory in Directory.GetDirectories(resultPath))
                                    {
                                        try { Directory.Delete(directory, true); } catch { };
                                    }
                                    try { Directory.Delete(resultPath, true); } catch { };
                                }
                                // Both downloads write into the root folder; the install-path
                                // source is tried only when the API host returns no file.
                                string tempFile = DownloadTar(apiUrl, Path.Combine(AgentPaths.GetTempDirectory(), Constants.GetInstance().ANALYSIS_DATA_PATH), fileName, version);
                                if (StringHelper.IsNullOrBlank(tempFile))
                                {
                                    tempFile = DownloadTarFromInstallPath(instalPath, Path.Combine(AgentPaths.GetTempDirectory(), Constants.GetInstance().ANALYSIS_DATA_PATH), packageName, version);
                                }
                                if (StringHelper.IsNullOrBlank(tempFile))
                                {
                                    AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_DOWNLOAD_FAILED, false);
                                    continue;
                                }
                                // The archive is read with ZipFile, so the download must be in zip
                                // format. Creating the folder first lets extraction start in an
                                // existing directory, and ExtractToDirectory throws if an entry's
                                // file already exists. On failure it is caught and logged, and the
                                // version file is not written, so the next run tries again.
                                try
                                {
                                    new DirectoryInfo(resultPath).Create();
                                    ZipFile.ExtractToDirectory(tempFile, resultPath);
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Decompressed " + resultPath + " file.", false);
                                    WriteVersion(resultPath, fileName, version);
                                }
                                catch (Exception e)
                                {
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Decompressing " + tempFile + " failed.", false);
                                    AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                                }
                                // The downloaded archive is removed whether or not extraction
                                // succeeded.
                                try { File.Delete(tempFile); } catch { }
                            }
                            // Removes files matching the ANALYSIS_LOG_FILE pattern from the
                            // package folder; GetFiles throws when the folder does not exist, and
                            // that case is only logged.
                            try
                            {
                                DirectoryInfo resultDir = new DirectoryInfo(resultPath);
                                foreach (FileInfo file in resultDir.GetFiles(Constants.GetInstance().ANALYSIS_LOG_FILE).ToList())
                                {
                                    file.Delete();
                                }
                            }
                            catch (Exception e)
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Failed to delete autoupgrade log file.", false);
                                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                            }
                            try
                            {
                                // The job's base64 contents are decoded and written into the
                                // package folder under the file name given in the detail reply. A
                                // bad base64 string, a missing name or a missing folder skips the
                                // job, so neither the client run nor SaveSent happens.
                                byte[] contentsBytes = Convert.FromBase64String(jsonObject.GetStringValue(Constants.GetInstance().CONTENTS_STRING));
                                File.WriteAllBytes(Path.Combine(resultPath, jsonObject.GetStringValue(Constants.GetInstance().ANALYSIS_DETAIL_ORIGINAL_FILE_KEY)), contentsBytes);
                            }
                            catch (Exception e)
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Failed to save original file into " + resultPath + ".", false);
                                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                                continue;
                            }

                            // These four paths are fixed inside the install directory and shared
                            // by every job, so each job overwrites the previous job's config,
                            // input and output.
                            string exeLocation = Path.Combine(AgentPaths.GetInstallDirectory(), Constants.GetInstance().ANALYSIS_CLIENT);
                            string jsonLocation = Path.Combine(AgentPaths.GetInstallDirectory(), Constants.GetInstance().ANALYSIS_CLIENT_CONFIG);
                            string inputLocation = Path.Combine(AgentPaths.GetInstallDirectory(), Constants.GetInstance().ANALYSIS_CLIENT_INPUT);
                            string outputLocation = Path.Combine(AgentPaths.GetInstallDirectory(), Constants.GetInstance().ANALYSIS_CLIENT_OUTPUT);

                            AVLog.Log(LogSource.ThorAnalysisCollector, "ThorAnalysis client location: " + exeLocation, true);
                            AVLog.Log(LogSource.ThorAnalysisCollector, "ThorAnalysis client config location: " + jsonLocation, true);

                            ProcessStartInfo processInfo = new ProcessStartInfo(exeLocation);

                            // Old config, input and output files are removed first, so the output
                            // read after the run can only have come from this run.
                            if (File.Exists(jsonLocation))
                            {
                                File.Delete(jsonLocation);
                            }
                            if (File.Exists(inputLocation))
                            {
                                File.Delete(inputLocation);
                            }
                            if (File.Exists(outputLocation))
                            {
                                File.Delete(outputLocation);
                            }

                            AVLog.Log(LogSource.ThorAnalysisCollector, "Generating client output file at " + inputLocation, true);

                            // The request variable is reused as the nested client config, copying
                            // the client name, indicator data, destinations, input file and output
                            // object from the job row.
                            request = new JObject();
                            request.Add(Constants.GetInstance().ANALYSIS_CLIENT_NAME_KEY, upgradeRow[Constants.GetInstance().ANALYSIS_CLIENT_NAME_KEY]);
                            request.Add(Constants.GetInstance().ANALYSIS_CLIENT_CONFIG_KEY, upgradeRow.GetStringValue(Constants.GetInstance().INDICATOR_DATA_KEY));
                            request.Add(Constants.GetInstance().ANALYSIS_CLIENT_DESTINATION_KEY, upgradeRow.GetStringValue(Constants.GetInstance().ANALYSIS_CLIENT_INPUT_DESTINATION_KEY));
                            request.Add(Constants.GetInstance().ANALYSIS_CLIENT_INPUT_KEY, upgradeRow.GetStringValue(Constants.GetInstance().INDICATOR_FILE_KEY));
                            request.Add(Constants.GetInstance().ANALYSIS_CLIENT_FILE_INDICATOR_KEY, upgradeRow.GetStringValue(Constants.GetInstance().ANALYSIS_CLIENT_INPUT_FILE_KEY));
                            request.Add(Constants.GetInstance().ANALYSIS_CLIENT_OUTPUT_KEY, upgradeRow.GetNestedObject(Constants.GetInstance().ANALYSIS_CLIENT_OUTPUT_DESTINATION_KEY));
                            // Top-level client config: the device name, IP, indicator location
                            // inside the package folder, input and output paths, log path from
                            // settings, the nested config and a timeout value.
                            JObject clientConfig = new JObject();
                            clientConfig.Add(Constants.GetInstance().ANALYSIS_CLIENT_NAME_KEY, Constants.GetInstance().ANALYSIS_CLIENT_DEVICE_NAME);
                            clientConfig.Add(Constants.GetInstance().ANALYSIS_CLIENT_SYSTEM_IP_KEY, DeviceInfo.GetInstance().GetIPAddress());
                            clientConfig.Add(Constants.GetInstance().ANALYSIS_CLIENT_INDICATORS_KEY, Path.Combine(resultPath, fileLocation));
                            clientConfig.Add(Constants.GetInstance().ANALYSIS_CLIENT_DECOMPILED_FILE_KEY, outputLocation);
                            clientConfig.Add(Constants.GetInstance().ANALYSIS_CLIENT_DECOMPILED_BASE_KEY, inputLocation);
                            clientConfig.Add(Constants.GetInstance().ANALYSIS_CLIENT_LOG_KEY, SettingsProvider.GetInstance().GetSetting(Constants.GetInstance().COLLECTION_API_LOG_PATH_KEY));
                            clientConfig.Add(Constants.GetInstance().ANALYSIS_CLIENT_CONFIG_KEY, request);
                            clientConfig.Add(Constants.GetInstance().ANALYSIS_CLIENT_TIMEOUT_KEY, Constants.GetInstance().ANALYSIS_CLIENT_TIMEOUT_VALUE);

                            // Written on a single line with no indentation; the client receives
                            // this file's path as its only argument.
                            File.WriteAllText(jsonLocation, clientConfig.ToString(Newtonsoft.Json.Formatting.None));

                            AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_CLIENT_CONFIG_GENERATED, true);
                            AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_CLIENT_CONFIG_SAVED, true);

                            // The path is wrapped in quotes so that an install directory
                            // containing spaces reaches the client as one argument.
                            processInfo.Arguments = "\"" + jsonLocation + "\"";
                            processInfo.UseShellExecute = false;
                            processInfo.CreateNoWindow = true;

                            // Any still-running client instances matching this executable and
                            // config are ended before a new one starts, because both share the
                            // same fixed files.
                            ProcessHelper.KillMatchingProcesses(exeLocation, jsonLocation);

                            Process process = Process.Start(processInfo);
                            // WaitForExit has no time limit, so the collection thread blocks until
                            // the client exits; the timeout appears only in the config handed to
                            // the client.
                            process.WaitForExit();

                            AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_CLIENT_FINISHED, true);

                            // The client's output is only logged here and is not sent anywhere by
                            // this method.
                            if (File.Exists(outputLocation))
                            {
                                string outputContents = File.ReadAllText(outputLocation);
                                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_CLIENT_OUTPUT_READ, true);
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Client output file contents:\r\n" + outputContents, true);
                            }

                            process.Dispose();
                            clientConfig = null;
                            request = null;
                            upgradeRow = null;
                            // The timestamp is recorded only after the client has run. Every
                            // earlier continue leaves the old timestamp, so that job is due again
                            // on the next pass.
                            SaveSent(hash);
                        }
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_COLLECTION_ERROR, false);
                        AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                    }
                }
                // Releases the job list and request references after the loop.
                if (upgradeArray != null)
                {
                    upgradeArray.Clear();
                    upgradeArray = null;
                }
                result = null;
                request = null;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_GET_INTERVAL_FAIL, false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
            }
            finally
            {
                // Runs on every exit path, including the early returns for an empty GUID or an
                // empty list, so the Scheduler always learns the Thor pass has ended.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Thor);
            }
            AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_COLLECTION_STOP, false);
        }

        /// <summary>
        /// Returns true when the job is due by frequency and, if a date window is given, the
        /// current local time falls inside it. Example: for a weekly type, a last run 8 days ago
        /// passes and one 5 days ago fails; the window check then applies only if that first step
        /// passed.
        /// </summary>
        private bool CheckValidVersion(string hash, string type, string dataKey)
        {
            bool result = false;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_HAS_VERSION_LOG + type + Constants.GetInstance().FILE_ENTRY, false);
                string dateString = LoadSent(hash);
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_LAST_VERSION_CHECK_DATE + dateString + Constants.GetInstance().FILE_ENTRY, false);
                // A missing frequency type or no recorded previous run counts as due, so a hash's
                // first run is always allowed by this step.
                if ((!StringHelper.IsNullOrBlank(type)) && (!StringHelper.IsNullOrBlank(dateString)))
                {
                    // The stored string is parsed with the current culture; a parse failure goes
                    // to the outer catch and the method returns false.
                    DateTime latestDay = DateTime.Parse(dateString);
                    if (type.Equals(Constants.GetInstance().ANALYSIS_FREQUENCY_MONTHLY))
                    {
                        // Strict comparisons: exactly 30, 7 or 1 days after the last run is not
                        // yet due.
                        result = DateTime.Now > latestDay.AddDays(30);
                    }
                    else if (type.Equals(Constants.GetInstance().ANALYSIS_FREQUENCY_WEEKLY))
                    {
                        result = DateTime.Now > latestDay.AddDays(7);
                    }
                    else if (type.Equals(Constants.GetInstance().ANALYSIS_FREQUENCY_DAILY))
                    {
                        result = DateTime.Now > latestDay.AddDays(1);
                    }
                    else
                    {
                        // An unknown frequency type is treated as always due.
                        result = true;
                    }
                }
                else
                {
                    result = true;
                }

                AVLog.Log(LogSource.ThorAnalysisCollector, string.Format(Constants.GetInstance().ANALYSIS_DATE_VALID, result), false);

                if (result)
                {
                    // The window is "start-end" split on '-', each side parsed with
                    // DATE_TIME_FORMAT under the invariant culture, and both ends are inclusive.
                    // Both dates must therefore be written without '-' characters, since more or
                    // fewer than two parts is rejected.
                    if (!StringHelper.IsNullOrBlank(dataKey))
                    {
                        try
                        {
                            string[] dates = dataKey.Split(new char[] { '-' });
                            if (dates.Length == 2)
                            {
                                DateTime start = DateTime.ParseExact(dates[0], Constants.GetInstance().DATE_TIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
                                DateTime end = DateTime.ParseExact(dates[1], Constants.GetInstance().DATE_TIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
                                result = DateTime.Now >= start && DateTime.Now <= end;
                            }
                            else
                            {
                                // A wrong part count is turned into an exception so the local
                                // catch handles it like a parse failure.
                                throw new Exception(Constants.GetInstance().UNEXPECTED_INDICATOR_VALUE);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any problem with the window makes the job not due, even though the
                            // frequency check passed.
                            result = false;
                            AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_INIDICATOR_VALUE + dataKey + Constants.GetInstance().DATE_INVALID, false);
                            AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                            AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                        }
                    }
                    AVLog.Log(LogSource.ThorAnalysisCollector, string.Format(Constants.GetInstance().ANALYSIS_IINDICATOR_VALUE, result), false);
                }
            }
            catch (Exception e)
            {
                // The result is returned as it stood when the failure happened, which is false
                // when parsing the last-run date failed.
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_VERSION_VALIDATE_FAIL, false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
            }
            return result;
        }

        /// <summary>
        /// Reads the whole timestamp file on every call and returns this hash's last-run time,
        /// converted to UTC and formatted by ToJSONTime. It returns null when the file, the hash or
        /// the field is missing, or on any error, such as file content that is not a JSON object.
        /// </summary>
        private string LoadSent(string hash)
        {
            string sentDateString = null;
            try
            {
                if (File.Exists(analysisDataPath))
                {
                    JToken hashType = (JsonConvert.DeserializeObject(File.ReadAllText(analysisDataPath)) as JObject)[hash];
                    if (hashType != null)
                    {
                        JToken dateSent = hashType[Constants.GetInstance().ANALYSIS_LAST_VERSION_CHECK_KEY];
                        // The cast to DateTime throws when the stored value cannot be converted;
                        // that is caught above and null is returned.
                        sentDateString = dateSent != null ? ((DateTime)dateSent).ToUniversalTime().ToJSONTime() : sentDateString;
                    }
                    hashType = null;
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Loading version timestamp failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
            }
            return sentDateString;
        }

        /// <summary>
        /// Records the current time in UTC for this hash, creating the file or updating it in
        /// place; errors are only logged.
        /// </summary>
        private void SaveSent(string hash)
        {
            try
            {
                string dateString = DateTime.Now.ToUniversalTime().ToJSONTime();
                if (!File.Exists(analysisDataPath))
                {
                    // Only the temp directory itself is created; the ANALYSIS_DATA_PATH subfolder
                    // in analysisDataPath must already exist, or the write throws and is logged.
                    Directory.CreateDirectory(AgentPaths.GetTempDirectory());
                    // A new file starts with a single entry of the form hash → { last-check-key:
                    // timestamp }.
                    JObject hashWrapper = new JObject() { { Constants.GetInstance().ANALYSIS_LAST_VERSION_CHECK_KEY, dateString } };
                    JObject topWrapper = new JObject() { { hash, hashWrapper } };
                    File.WriteAllText(analysisDataPath, topWrapper.ToString());
                    hashWrapper = null;
                    topWrapper = null;
                }
                else
                {
                    JObject applicationJson = JsonConvert.DeserializeObject(File.ReadAllText(analysisDataPath)) as JObject;
                    JToken indicatorObject = applicationJson[hash];
                    // An existing hash entry that lacks the timestamp field is left unchanged, and
                    // the file is rewritten as it was.
                    if (indicatorObject != null)
                    {
                        JToken dateField = indicatorObject[Constants.GetInstance().ANALYSIS_LAST_VERSION_CHECK_KEY];
                        if (dateField != null)
                        {
                            dateField.Replace(dateString);
                        }
                    }
                    else
                    {
                        JObject valueDate = new JObject() { { Constants.GetInstance().ANALYSIS_LAST_VERSION_CHECK_KEY, dateString } };
                        applicationJson.Add(hash, valueDate);
                        valueDate = null;
                    }
                    // The whole document is rewritten, keeping other hashes' entries as they were
                    // read.
                    File.WriteAllText(analysisDataPath, applicationJson.ToString());
                    applicationJson = null;
                    indicatorObject = null;
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Saving version timestamp failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Asks the API host for the current version of the named file and returns the version
        /// field as text, or null when the call, the body or the JSON fails.
        /// </summary>
        private string GetVersion(string url, string path)
        {
            string result = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Attempting to get version.", true);
                Uri baseUri = new Uri(url);
                // Only the scheme and authority of the API URL are kept, so its path and query are
                // dropped; Authority includes a non-default port. The request is scheme +
                // BASE_ENDPOINT + authority + VERSION_ENDPOINT + file name.
                string requestString = baseUri.Scheme + Constants.GetInstance().ANALYSIS_BASE_ENDPOINT + baseUri.Authority + Constants.GetInstance().ANALYSIS_VERSION_ENDPOINT + path;
                AVLog.Log(LogSource.ThorAnalysisCollector, "Attempting GET to " + requestString + ".", true);
                JObject versionJson = null;
                string contents = APIClient.DownloadString(requestString);
                if (!string.IsNullOrWhiteSpace(contents))
                {
                    try
                    {
                        AVLog.Log(LogSource.ThorAnalysisCollector, "Received " + contents + ".", true);
                        // Unparsable JSON is swallowed, leaving versionJson null and the result
                        // null.
                        versionJson = JObject.Parse(contents);
                    }
                    catch { }
                }
                result = versionJson?[Constants.GetInstance().ANALYSIS_VERSION_KEY]?.ToString();
                versionJson = null;
                AVLog.Log(LogSource.ThorAnalysisCollector, "Got version: " + result + ".", false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_GET_VERSION_FAIL, false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Fallback version source: downloads a text resource under the install path and returns
        /// the whole body unchanged as the version, without trimming.
        /// </summary>
        private string GetVersionFromInstallPath(string installPath, string packageName)
        {
            string result = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_GET_VERSION, true);
                // Plain concatenation with no separator handling, so the install path setting and
                // the endpoint constant must already fit together as a URL.
                string requestString = installPath + Constants.GetInstance().ANALYSIS_DEVICE_ENDPOINT + packageName + Constants.GetInstance().ANALYSIS_VERSION_SUFFIX;
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_GET + requestString + Constants.GetInstance().ANALYSIS_EXTENSION, true);
                result = APIClient.DownloadString(requestString);
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_DOWNLOADED + result + Constants.GetInstance().ANALYSIS_EXTENSION, false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_DOWNLOAD_VERSION_FAIL, false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Compares the version stored in the package folder with the wanted one. A version file
        /// written by WriteVersion takes precedence, and the executable's FileVersion is used only
        /// when that file is absent.
        /// </summary>
        private bool VersionMatch(string path, string fileName, string version)
        {
            bool result = false;
            try
            {
                string currentVersion = null;
                string versionFile = Path.Combine(path, Constants.GetInstance().ANALYSIS_VERSION_FILE);
                if (File.Exists(versionFile))
                {
                    currentVersion = File.ReadAllText(versionFile);
                }
                else
                {
                    string fileLocation = Path.Combine(path, fileName);
                    if (File.Exists(fileLocation))
                    {
                        // Called with the package's file location, so this reads the version
                        // resource of that file inside the package folder.
                        currentVersion = FileVersionInfo.GetVersionInfo(fileLocation)?.FileVersion;
                    }
                }
                // An ordinal string comparison, so extra whitespace or a line ending in the stored
                // text makes it a mismatch. With neither source present the stored value is null
                // and never equals the non-blank wanted version.
                result = currentVersion == version;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_COLLECTION_VERSION_MATCH_FAILED, false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Records the extracted version as the sole content of the version file, which
        /// VersionMatch reads on later runs; the folder is created if needed.
        /// </summary>
        private void WriteVersion(string path, string fileName, string version)
        {
            try
            {
                string versionFile = Path.Combine(path, Constants.GetInstance().ANALYSIS_VERSION_FILE);
                Directory.CreateDirectory(path);
                File.WriteAllText(versionFile, version);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Writing version failed.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Downloads the package archive for a file name and version from the API host into a fixed
        /// file name in the given folder. It returns that file's path, or null when the body is
        /// empty or anything fails.
        /// </summary>
        private string DownloadTar(string api, string directory, string name, string version)
        {
            string result = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_INDICATOR_ROOT, true);
                Uri baseUri = new Uri(api);
                // As in GetVersion, only the scheme and authority of the API URL are kept.
                string baseUrl = baseUri.Scheme + Constants.GetInstance().ANALYSIS_BASE_ENDPOINT + baseUri.Authority;
                string requestString = baseUrl + Constants.GetInstance().ANALYSIS_DEVICE_ENDPOINT + name + Constants.GetInstance().ANALYSIS_DATA_ENDPOINT + version;
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_GET + requestString + Constants.GetInstance().ANALYSIS_EXTENSION, true);
                byte[] contents = APIClient.DownloadBytes(requestString);

                if (contents != null && contents.Length > 0)
                {
                    result = Path.Combine(directory, Constants.GetInstance().ANALYSIS_TAR_FILE);
                    // The folder must already exist, since WriteAllBytes does not create it; a
                    // failure is caught and null is returned.
                    File.WriteAllBytes(result, contents);
                }
                else
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_NO_CONTENT, false);
                }
                // Logged on both branches, so the logged path is empty when no content arrived.
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_TEMP_DIRECTORY + result + Constants.GetInstance().ANALYSIS_MADE_EXTENSION, false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_DOWNLOAD_INDICATOR_FAIL, false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Fallback archive source under the install path; it uses a different fixed temp file name
        /// from DownloadTar but follows the same null-on-empty and null-on-error rules.
        /// </summary>
        private string DownloadTarFromInstallPath(string installPath, string directory, string packageName, string version)
        {
            string result = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_TAR, true);
                // The package name appears twice, first as given and then lower-cased, around the
                // hash and version segments before the archive extension.
                string requestString = installPath + Constants.GetInstance().ANALYSIS_TAR_ENDPOINT + packageName + Constants.GetInstance().ANALYSIS_TAR_HASH_EXTENSION + packageName.ToLower() + Constants.GetInstance().ANALYSIS_TAR_VERSION_EXTENSION + version + Constants.GetInstance().ANALYSIS_TAR_TAR_EXTENSION;
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_GET + requestString + Constants.GetInstance().ANALYSIS_EXTENSION, true);
                byte[] contents = APIClient.DownloadBytes(requestString);

                if (contents != null && contents.Length > 0)
                {
                    result = Path.Combine(directory, Constants.GetInstance().ANALYSIS_CORTANA_TAR_FILE);
                    File.WriteAllBytes(result, contents);
                }
                else
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_NO_CONTENT, false);
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_TEMP_DIRECTORY + result + Constants.GetInstance().ANALYSIS_MADE_EXTENSION, false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, Constants.GetInstance().ANALYSIS_DOWNLOAD_TAR_FAIL, false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                result = null;
            }
            return result;
        }

    }
}
