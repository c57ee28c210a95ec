/*
 * Pulls pending log-fetch operations for this device from the API server and hands each
 * operation's filter to a PowerShell script that runs in a separate process. Collect starts
 * ThreadCollection on a background thread. That thread reads the device guid and asks
 * CheckLogpendinglist for pending operations. For each operation it writes a request JSON file
 * into the install directory, runs logfetch.ps1 against it, and waits for the script to exit
 * before taking the next one. A failure in one operation is logged and the loop moves on, and the
 * scheduler is told the collection finished however the main try block ends. Separate helpers post
 * event records to the API, keep a per-guid marker date in a JSON file under the temp directory,
 * and render a filter as text; the flag read by the constructor decides whether posted events are
 * also saved locally.
 */
using SelbeRia;
using AgentStorage;
using ProcessHelpers;
using App.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;
using System.Threading;
using System.IO;
using System.IO.Compression;

namespace SelbeRia.Collections
{
    public class EventLogCollector
    {
        /// <summary>
        /// Holds the most recently started collection thread; each call to Collect replaces it.
        /// </summary>
        private Thread cThread = null;
        private static EventLogCollector instance = null;
        /// <summary>
        /// Path of the marker file, a JSON object keyed by device guid whose values carry a
        /// "markerdate" entry, as written by SetMarkerDate and read by GetLastCollectionMarkerDate.
        /// </summary>
        private string markerFilePath;
        /// <summary>
        /// When true, SendCollectionMarkerResponse also writes each outgoing request to a file
        /// under the EVTLOGS temp folder before calling the API.
        /// </summary>
        private bool logfetchroutine = false;
        /// <summary>
        /// Tolerance in milliseconds that GetLastCollectionMarkerDate subtracts from the current
        /// time when no stored marker exists.
        /// </summary>
        private int devTimedif = 0;
		
		/// <summary>
		/// Fixes the marker file location and turns on local saving only if a "fetchlogsroutine"
		/// file in the install directory contains "true" after trimming and lowercasing; for
		/// example, " TRUE\n" enables it. A missing file or any other text leaves it off.
		/// </summary>
		public EventLogCollector()
		{
			markerFilePath = Path.Combine(AgentPaths.GetTempDirectory(), @"evtData.json");
			string dirRPath = Path.Combine(AgentPaths.GetInstallDirectory(), "fetchlogsroutine");
			if (File.Exists(dirRPath))
			{
				string fileRoutineText = File.ReadAllText(dirRPath).Trim().ToLower();
				if (fileRoutineText == "true")
				{
					logfetchroutine = true;
				}
			}
			Console.WriteLine("logfetchroutine: ");

		}

		/// <summary>
		/// Returns at once; the work runs on a background thread, so the process can exit without
		/// waiting for it. Calling this again starts a second thread without stopping the first.
		/// </summary>
		public void Collect()
        {
			cThread = new Thread(new ThreadStart(ThreadCollection));
			cThread.Name = "Event Log Collection";
			cThread.IsBackground = true;
			cThread.Start();
        }

        /// <summary>
        /// Runs one collection pass. The finally block reports completion to the Scheduler even
        /// after the early returns for an empty guid or an empty pending list, so the scheduler is
        /// not left waiting.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.EventLogCollector, "ThreadCollection - Entered");
            try
            {
                AVLog.Log(LogSource.EventLogCollector, "Getting device guid", true);
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.EventLogCollector, "device guid =" + guid + "-");
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.EventLogCollector, "Empty guid in cache");
                    return;
                }

                // Returns null when the API call fails or its body is not a JSON array; both cases
                // fall into the empty check below.
                JArray json = CheckLogpendinglist(guid);

                if (json == null || json.Count() == 0)
                {
                    AVLog.Log(LogSource.EventLogCollector, "logs fetch response empty");
                    return;
                }
                AVLog.Log(LogSource.EventLogCollector, "Opps count =" + json.Count() + "-");

                // Clears any EVTLOGS folder left by earlier runs, with its contents, before new
                // operations are processed.
                string dirLPath = Path.Combine(AgentPaths.GetTempDirectory(), @"EVTLOGS");
                if (Directory.Exists(dirLPath))
                {
                    Directory.Delete(dirLPath, true);
                }


                foreach (var item in json)
                {
                    // Each operation has its own try block, so a bad entry or a script failure is
                    // logged and the loop continues with the next one.
                    try
                    {
                        // Skips array elements that are not JSON objects, such as bare strings or
                        // numbers.
                        JObject obj = item as JObject;
                        if (obj == null)
                            continue;

                        string opid = "";

                        opid = JsonExtensions.GetStringValue(obj, "operationUniqueId");
                        AVLog.Log(LogSource.EventLogCollector, "opid =" + opid + "-", true);

                        JObject filter = JsonExtensions.GetNestedObject(obj, "filter");
                        // An operation is accepted only if its filter has a "logName" array;
                        // otherwise the thrown exception is caught below and only this operation
                        // is skipped.
                        if (filter == null || filter["logName"] == null || filter["logName"].Type != JTokenType.Array)
                            throw new Exception("invalid filter for opid =" + opid + "-");
                        // psutpath is the script that gets run; defpath receives the request JSON
                        // and is passed to that script as an argument; respath is where the
                        // script's response is read back.
                        string psutpath = Path.Combine(AgentPaths.GetInstallDirectory(), "logfetch.ps1");
                        string defpath = Path.Combine(AgentPaths.GetInstallDirectory(), "testfetchlog.ps1");
                        string cmdpath = Path.Combine(AgentPaths.GetInstallDirectory(), "code-FirstFetchSample.ps1");
                        string respath = Path.Combine(AgentPaths.GetInstallDirectory(), "responsefile.json");

                        AVLog.Log(LogSource.EventLogCollector, "fetchlogsroutine file: " + psutpath, true);
                        AVLog.Log(LogSource.EventLogCollector, "fetchlogsroutine file: " + defpath, true);

                        ProcessStartInfo psi = new ProcessStartInfo("powershell.exe");

                        //Deleting all files
                        if (File.Exists(defpath))
                        {
                            // Removes output from the previous operation so a stale response file
                            // cannot be read as this operation's result.
                            File.Delete(defpath);

                        }
                        if (File.Exists(cmdpath))
                        {
                            File.Delete(cmdpath);
                        }
                        if (File.Exists(respath))
                        {
                            File.Delete(respath);
                        }

                        AVLog.Log(LogSource.EventLogCollector, "json request file: " + cmdpath, true);


                        // Builds the request the script reads: device guid, operation id, API base
                        // URL, the response path it should write to, an agent marker, and the
                        // original filter unchanged.
                        JObject newobj = new JObject();
                        newobj.Add("guid", guid);
                        newobj.Add("opid", opid);
                        newobj.Add("url", SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl));
                        newobj.Add("respath", respath);
                        newobj.Add("isagent", true);
                        newobj.Add("filter", filter);
                        // Written as compact single-line JSON, replacing any earlier content at
                        // that path.
                        File.WriteAllText(defpath, newobj.ToString(Newtonsoft.Json.Formatting.None));
                        AVLog.Log(LogSource.EventLogCollector, "Created request jsonfile", true);
                        AVLog.Log(LogSource.EventLogCollector, "Creating jsonfile", true);

                        // Each argument goes in as its own ArgumentList entry, so .NET quotes
                        // paths that contain spaces without manual escaping; the request file path
                        // follows the script path as its first positional argument.
                        foreach (string arg in new[] { "-executionpolicy", "unrestricted", "-file", psutpath, defpath, "-exectype", "agent" })
                        {
                            psi.ArgumentList.Add(arg);
                        }
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        // Called with the script and request paths before the launch, ahead of
                        // starting a new process for this operation.
                        ProcessHelper.KillMatchingProcesses(psutpath, defpath);
                        Process p = Process.Start(psi);
                        // Blocks this thread until the script exits, so operations run strictly
                        // one after another and the response file is complete before it is read.
                        p.WaitForExit();
                        p.Dispose();
                        AVLog.Log(LogSource.EventLogCollector, "Process end");

                        string responsejsonstr = "";
                        // The response is only logged here; if the script wrote no file, the
                        // operation simply ends without an error.
                        if (File.Exists(respath))
                        {
                            responsejsonstr = File.ReadAllText(respath);

                            AVLog.Log(LogSource.EventLogCollector, "response file", true);
                            AVLog.Log(LogSource.EventLogCollector, "response =" + responsejsonstr, true);
                        }

                        filter = null;
                        obj = null;
                    } catch (EventLogNotFoundException ex)
                    {
                        AVLog.Log(LogSource.EventLogCollector, "Event LogNot found exception", false);
                        AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "");
                        AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "");

                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.EventLogCollector, "ThreadCollection - Execption", false);
                        AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "");
                        AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "");
                    }
                }

                // json cannot be null here because of the earlier return; clearing it just drops
                // the parsed operations.
                if (json != null)
                {
                    json.Clear();
                    json = null;
                }

            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "ThreadCollection - Execption", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "");
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "");
            }
            finally
            {
                // Runs on success, on the early returns and after a caught exception alike.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.EventLog);
            }

            AVLog.Log(LogSource.EventLogCollector, "ThreadCollection - Exited");
        }

        /// <summary>
        /// Posts a "logspending" request for the given guid, with the machine name, and returns the
        /// response body parsed as a JSON array. It returns null when the call is unsuccessful, the
        /// body is empty or whitespace, the body is not a valid array (the parse error is
        /// swallowed), or the client throws.
        /// </summary>
        private JArray CheckLogpendinglist(string guid)
        {
            JArray message = null;
            try
            {
                AVLog.Log(LogSource.EventLogCollector, "performing logs pending check", true);
                APIClient client = new APIClient(SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl));
                JObject input = new JObject()
                {
                    {"Action","logspending" },
                    {"guid",guid },
                    {"AgentDeviceId", System.Environment.MachineName},
                    {"Category","Cybereason" },
                    {"ActionKey","CybereasonSoftwareDownloadLog" }
                };
                ApiResult result = client.Call(input);
                if (result.Success)
                {
                    if (!(string.IsNullOrWhiteSpace(result.Result)))
                    {
                        try
                        {
                            message = JArray.Parse(result.Result);
                        }
                        catch
                        {

                        }
                    }

                }
                input = null;
                AVLog.Log(LogSource.EventLogCollector, "performing logs pending check", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "requsting logs pending check", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "");
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "");
            }
            return message;
        }

        /// <summary>
        /// Converts each non-null EventRecord from its XML form to JSON and posts the whole batch,
        /// with the filter, as a "fetchevent-collection" request. It returns 1 when the API reports
        /// success and -1 on failure or exception. On the normal path it clears the caller's
        /// entries list, so callers must not reuse that list afterwards.
        /// </summary>
        private int SendCollectionMarkerResponse(List<EventRecord> entries, JObject filter, string OpId)
        {
            int ret = 0;
            try
            {
                JArray events = new JArray();
                foreach (var entry in entries)
                {
                    if (entry == null)
                        continue;

                    // xml to json, to combine them later
                    XDocument xDoc = XDocument.Parse(entry.ToXml());
                    // SerializeXNode wraps the document in an object keyed by its root element
                    // name, so indexing "Event" keeps only the inner event body, for example
                    // {"Event":{"System":...}} becomes {"System":...}.
                    events.Add(((JObject)JsonConvert.DeserializeObject(JsonConvert.SerializeXNode(xDoc)))["Event"]);

                }
                JObject input = new JObject()
                {
                    {"Action","fetchevent-collection" },
                    {"Events", events },
                    {"Filter", filter },
                    {"AgentType","Opswat_Endpoint_Security_(Windows)"}
                };

                // The EVTLOGS folder is deleted and recreated on every call, so it holds only the
                // latest saved request; a failure here is logged and does not stop the API call.
                if (logfetchroutine)
                {
                    try
                    {
                        if (Directory.Exists(Path.Combine(AgentPaths.GetTempDirectory(), @"EVTLOGS")))
                        {
                            Directory.Delete(Path.Combine(AgentPaths.GetTempDirectory(), @"EVTLOGS"), true);
                        }
                        Directory.CreateDirectory(Path.Combine(AgentPaths.GetTempDirectory(), @"EVTLOGS"));

                        string content = JsonConvert.SerializeObject(input, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings()
                        {
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                        });
                        // The file name is the operation id, an underscore, and the local time as
                        // 14 digits (year through seconds), so two calls within the same second
                        // would write the same name.
                        File.WriteAllText(Path.Combine(AgentPaths.GetTempDirectory(), @"EVTLOGS",
                            OpId + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".json"), content);
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.EventLogCollector, "Exception while saving event logs to file", false);
                        AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "");
                        AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "");
                    }
                }

                ApiResult result;
                APIClient client = new APIClient(SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl));

                result = client.Call(input);

                // On failure the log shows Result, falling back to Raw when Result is null.
                if (!result.Success)
                {
                    ret = -1;
                    AVLog.Log(LogSource.EventLogCollector, "fetchevent-collection API returned FALSE", false);
                    AVLog.Log(LogSource.EventLogCollector, "error result:" + (result.Result ?? result.Raw));
                }
                else
                {
                    AVLog.Log(LogSource.EventLogCollector, "fetchevent-collection API returned SUCCESS");
                    ret = 1;

                }

                result = null;

                input = null;
                events.Clear();
                events = null;
                entries.Clear();
                entries = null;
            }
            catch (Exception ex)
            {
                ret = -1;
                AVLog.Log(LogSource.EventLogCollector, "fetchevent-collection API call Exception", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "");
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "");
            }
            return ret;
        }

        /// <summary>
        /// Returns the marker date for guid from the marker file. Without a stored value, it uses
        /// the current time shifted earlier by devTimedif milliseconds; with devTimedif at 5000,
        /// that is five seconds before now. In both cases the value is converted to UTC, formatted
        /// with ToJSONTime and wrapped in ")" on each side. Read or parse errors are logged and the
        /// fallback value is returned.
        /// </summary>
        private string GetLastCollectionMarkerDate(string guid)
        {
            string date;
            DateTime now = DateTime.Now;

            now = now.AddMilliseconds(devTimedif * -1);// adding the tolerance
            date = ")" + now.ToUniversalTime().ToJSONTime() + ")";

            try
            {
                if (File.Exists(markerFilePath))
                {
                    var jobj = JsonConvert.DeserializeObject(File.ReadAllText(markerFilePath)) as JObject;
                    var entry = jobj[guid];
                    if (entry != null)
                    {
                        var md = entry["markerdate"];
                        if (md != null)
                        {
                            // The stored token is cast to DateTime, so a markerdate that cannot be
                            // read as a date throws and the catch keeps the fallback.
                            date = ")" + ((DateTime)md).ToUniversalTime().ToJSONTime() + ")";
                        }
                    }
                    entry = null;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Excepting while getting last recorded marker", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "");
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "");
            }

            return date;
        }

        /// <summary>
        /// Records the current UTC time, formatted with ToJSONTime, as the marker date for guid. It
        /// creates the temp directory and the file on first use; otherwise it updates or adds this
        /// guid's entry while keeping other guids' entries. Errors, such as file content that is
        /// not a JSON object, are logged and swallowed.
        /// </summary>
        private void SetMarkerDate(string guid)
        {
            try
            {

                var timeJs = DateTime.Now.ToUniversalTime().ToJSONTime();
                if (!File.Exists(markerFilePath))
                {
                    Directory.CreateDirectory(AgentPaths.GetTempDirectory());
                    JObject entry = new JObject()
                    {
                        {"markerdate",timeJs}
                    };
                    JObject markers = new JObject()
                    {
                        {  guid, entry}

                    };
                    File.WriteAllText(markerFilePath, markers.ToString());

                    entry = null;
                    markers = null;
                }
                else
                {
                    var jsonObj = JsonConvert.DeserializeObject(File.ReadAllText(markerFilePath)) as JObject;
                    var entry = jsonObj[guid];
                    // If the guid entry exists but has no "markerdate", nothing is changed, yet
                    // the file is still rewritten below.
                    if (entry != null)
                    {
                        var md = entry["markerdate"];
                        if (md != null)
                        {
                            md.Replace(timeJs);
                        }
                    }
                    else {
                        var newEntry = new JObject()
                        {
                            {"markerdate",timeJs}
                        };
                        jsonObj.Add(guid, newEntry);
                        newEntry = null;
                    }

                    File.WriteAllText(markerFilePath, jsonObj.ToString());

                    jsonObj = null;
                    entry = null;

                }


            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Exception while setting marker date", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "");
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Renders a filter as readable text, skipping "logName" and joining the other properties
        /// with " AND ". For example, {"logName":[...],"level":[2,3],"source":"x"} gives "level= (
        /// level EQUALS 2 OR level EQUALS 3 )  " followed by " AND source=\"x ". Nested objects are
        /// described recursively without passing prefix on. Any exception is logged and the text
        /// built so far is returned.
        /// </summary>
        private string describe(JObject filter, string prefix = "")
        {
            string message = "";
            int count = 1;
            try
            {

                foreach (var child in filter)
                {

                    if (child.Key == "logName")
                        continue;

                    if (count != 1)
                        message = message + " AND ";

                    // Object values get no "key=" label and no trailing space; their nested
                    // description is appended directly.
                    if (child.Value.Type.ToString() != "Object")
                    {
                        message = message + child.Key + "=";
                        if (child.Key == "searchForMarker")
                            message = message + (prefix != null ? "\"" + prefix + "\" )" : "");
                    }

                    if (child.Value is JObject)
                    {
                        message = message + describe(child.Value as JObject);
                    }
                    else
                    {
                        if (child.Value.Type.ToString() == "Array")
                        {
                            message = message + " ( ";
                            // Array items are split on commas after removing the brackets from the
                            // compact JSON, so string items keep their JSON quotes and a string
                            // containing a comma is split into two parts.
                            string[] split = child.Value.ToString(Newtonsoft.Json.Formatting.None).Replace("[", "").Replace("]", "").Split(',');
                            for (int i = 0; i < split.Length; i++)
                            {
                                message = message + child.Key + " EQUALS " + split[i];
                                if (i < split.Length - 1)
                                    message = message + " OR ";
                            }
                            message = message + " ) ";

                        }
                        else
                            message = message + "\"" + child.Value.ToString();
                    }
                    if (child.Value.Type.ToString() != "Object")
                        message = message + " ";
                    count++;



                }


            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Exception occurred describeEventFilter", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "");
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "");
            }

            return message;
        }




    }
}
