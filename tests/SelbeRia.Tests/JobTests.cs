/*
 * Runs each data collector once through the same call the Scheduler uses, then checks what it sent
 * by reading back the requests logged by the Agent test harness. The Agent harness stages
 * settings, canned API responses and install folders, and each test shapes them before the call.
 * Tests that change shared files on disk (packages, caches, markers) put them back or delete them
 * first, so runs stay independent of each other. MakeZip builds the small Office-style archives
 * that the macro test scans.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using AgentStorage;
using Newtonsoft.Json.Linq;
using SelbeRia.Autoruns;
using SelbeRia.Collections;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>
    /// One test a collection, run as the Scheduler runs it, against the API and helper-program stand-ins.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor gives each test a fresh
        /// Agent setup, rewritten settings and an empty request log. Counting assertions such as
        /// Assert.Single depend on that empty log.
        /// </summary>
        public JobTests()
        {
            Agent.Init();
            Agent.WriteSettings(Agent.Settings(Agent.Install));
            Agent.ClearRequests();
        }

        [Fact]
        public void SettingsAreMergedIntoConf()
        {
            // The response carries only macrointerval. The password check below shows the merge
            // adds keys to the existing configuration rather than replacing it.
            Agent.SetResponse("get-settings", new JObject { { "macrointerval", "7" } });
            new SettingsCollector().Collect();
            Assert.Single(Agent.Requests("get-settings"));
            Assert.Equal("7", SettingsProvider.GetInstance().GetSetting("macrointerval"));
            Assert.Equal("standin", SettingsProvider.GetInstance().GetSetting("password"));
        }

        [Fact]
        public void DeviceInfoIsPushedAndSettingsSurvive()
        {
            // Opens a loopback listener on the first free port from 15000 to 15999, so the
            // collector has a known port to report. A busy port throws, and the catch turns that
            // into null. First throws if every port in the range is taken.
            var listener = Enumerable.Range(15000, 1000).Select(port => { try { var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port); l.Start(); return l; } catch { return null; } }).First(l => l != null);
            new DeviceInfoCollector().Collect();
            // The collector has already read the open ports, so stopping here only frees the
            // socket. The endpoint is still read afterwards for the assertion.
            listener.Stop();
            // agentinfo arrives as a JSON string, not an object, so it is parsed a second time.
            JObject info = JObject.Parse(Agent.Requests("deviceinfo-push").Single()["agentinfo"].ToString());
            Assert.Contains(((System.Net.IPEndPoint)listener.LocalEndpoint).Port, info["ports"].Values<int>());
            Assert.Equal(Environment.MachineName, info["hostname"].ToString());
            Assert.Equal("127.0.0.1", info["external_ip"].ToString());
            Assert.False(string.IsNullOrEmpty(info["os"].ToString()));
            Assert.True(File.Exists(Path.Combine(Agent.Install, "deviceinfo.dat")));
            // Reloading from disk shows that writing device info left the stored password
            // untouched.
            SettingsProvider.GetInstance().LoadConfig();
            Assert.Equal("standin", SettingsProvider.GetInstance().GetSetting("password"));
        }

        [Fact]
        public void SysmonConfigurationReachesTheDriverOnce()
        {
            JArray definitions = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(Agent.Data, "responses.json")))["CollectSysmonConfiguration"];
            // A leading definition with no RuleConfig must be passed over. The hash check against
            // definitions[1] proves the collector moved on to the next entry.
            definitions.Insert(0, new JObject { { "SwrveGuid", "no-rule-configuration" } });
            Agent.SetResponse("CollectSysmonConfiguration", definitions);
            new SysmonLogCollector().ThreadCollection();
            Assert.Single(Agent.Requests("CollectSysmonConfiguration"));
            string driverState = Path.Combine(Agent.Install, "SysmonDrv", "Sysinternals", "Sysmon.state.json");
            string hash = (string)definitions[1]["RuleConfig"]["Hash"];
            Assert.Equal(hash, JObject.Parse(File.ReadAllText(driverState))["sha256"].ToString());
            Assert.True((bool)JObject.Parse(File.ReadAllText(Path.Combine(Agent.Install, "result.json")))["ConfigurationFound"]);
            // Deleting the driver state and running again checks that an already applied
            // configuration is not pushed to the driver a second time.
            File.Delete(driverState);
            new SysmonLogCollector().ThreadCollection();
            Assert.False(File.Exists(driverState));
        }

        [Fact]
        public void EventLogsAreFetched()
        {
            JArray pending = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(Agent.Data, "responses.json")))["logspending"];
            // A leading entry without a filter must be ignored, so the single fetch has to carry
            // the opid of pending[1].
            pending.Insert(0, new JObject { { "operationUniqueId", "no-filter" } });
            Agent.SetResponse("logspending", pending);
            new EventLogCollector().ThreadCollection();
            Assert.Single(Agent.Requests("logspending"));
            JObject fetch = Agent.Requests("fetchevent-collection").Single();
            Assert.Contains("Application", fetch.ToString());
            Assert.Equal(pending[1]["operationUniqueId"].ToString(), fetch["opid"].ToString());
        }

        [Fact]
        public void EventLogsAreDueAgainAfterAnEmptyAnswer()
        {
            // The private field is reached by reflection. If it is renamed, GetField returns null
            // and the test fails with a NullReferenceException.
            FieldInfo hasRun = typeof(Scheduler).GetField("hasEventLogRun", BindingFlags.NonPublic | BindingFlags.Instance);
            hasRun.SetValue(Scheduler.Instance, false);
            Agent.SetResponse("logspending", new JArray());
            new EventLogCollector().ThreadCollection();
            Assert.Single(Agent.Requests("logspending"));
            Assert.True((bool)hasRun.GetValue(Scheduler.Instance));
        }

        [Fact]
        public void InDepthAnalysisListsProcesses()
        {
            new InDepthAnalysis().ThreadCollection();
            JArray processes = (JArray)Agent.Requests("indepth-analysis").Single()["processes"];
            JToken self = processes.First(p => (int)p["pid"] == Environment.ProcessId);
            // A SHA-256 digest is 32 bytes, which is 64 hex characters. The entry is found by this
            // test process's own pid, which must be in the list.
            Assert.Equal(64, self["sha256"].ToString().Length);
        }

        [Fact]
        public void MacroDocumentsAreFound()
        {
            string docs = Path.Combine(Agent.Data, "docs");
            Directory.CreateDirectory(docs);
            MakeZip(Path.Combine(docs, "with-macros.docm"), "word/vbaProject.bin");
            MakeZip(Path.Combine(docs, "no-macros.docx"), "word/document.xml");
            File.WriteAllText(Path.Combine(docs, "notes.txt"), "not a document");
            new MacroInfoCollector().ThreadCollection();
            JArray documents = (JArray)Agent.Requests("macroinfo-push").Single()["documents"];
            // The count is 2 because notes.txt is skipped. Only the .docm, which has a
            // vbaProject.bin entry, reports macros.
            Assert.Equal(2, documents.Count);
            Assert.True((bool)documents.Single(d => d["path"].ToString().EndsWith("with-macros.docm"))["has_macros"]);
            Assert.False((bool)documents.Single(d => d["path"].ToString().EndsWith("no-macros.docx"))["has_macros"]);
        }

        [Fact]
        public void AutorunsAreUploaded()
        {
            new AutorunsCollector().ThreadCollection();
            Assert.Single(Agent.Requests("get_processes_for_autoruns"));
            // The upload is not found through Requests. Each line of the raw request file is
            // parsed, and the single line for the devices service that carries a result is taken.
            JObject upload = File.ReadAllLines(Agent.Api.RequestsFile).Select(JObject.Parse).Single(o => o["service"]?.ToString() == "devices" && o["result"] != null);
            Assert.NotEmpty((JArray)upload["result"]["autoruns"]);
        }

        [Fact]
        public void InventoryIsUploadedForEveryType()
        {
            new InventoryCollector().ThreadCollection();
            // Seven policy queries and seven uploads, one pair for each inventory type, with
            // OSINFO among them.
            Assert.Equal(7, Agent.Requests("query-policy").Count);
            var uploads = Agent.Requests("receive-inventory-data");
            Assert.Equal(7, uploads.Count);
            Assert.Contains(uploads, u => u["inventory_data"]["inventoryType"].ToString() == "OSINFO");
        }

        [Fact]
        public void SecuritySoftwareIsReportedPerService()
        {
            new SecuritySoftware().ThreadCollection();
            Assert.Single(Agent.Requests("get_sentinel1_tools"));
            // One tools list is fetched and three generic reports are sent back.
            Assert.Equal(3, Agent.Requests("put_sentinel1_tools_generic").Count);
        }

        [Fact]
        public void FileAnalysisHashesAndSigns()
        {
            new FileAnalysisCollector().ThreadCollection();
            JArray files = (JArray)Agent.Requests("fileanalysis-result").Single()["files"];
            string sample = Path.Combine(Agent.Data, "files", "sample.txt");
            JToken entry = files.Single(f => f["path"].ToString() == sample);
            Assert.Equal(App.Hashing.FileHashes.ComputeSha256Hash(sample), entry["sha256"].ToString());
            // An MD5 digest is 16 bytes, which is 32 hex characters.
            Assert.Equal(32, entry["md5"].ToString().Length);
            Assert.Equal("Unsigned", entry["signature"]["Verified"].ToString());
        }

        [Fact]
        public void ThorAnalysisRunsAndIsMarkedSent()
        {
            // Removes the sent marker first, so a marker left by an earlier run cannot hold this
            // run back.
            File.Delete(Path.Combine(AgentPaths.GetTempDirectory(), "local", "analysis-sent.json"));
            new ThorAnalysisCollector().ThreadCollection();
            Assert.Single(Agent.Requests("get-thor-analysis-detail"));
            Assert.Single(Agent.Requests("thor-analysis-result"));
            Assert.True(File.Exists(Path.Combine(AgentPaths.GetTempDirectory(), "local", "analysis-sent.json")));

            string package = Path.Combine(Agent.Data, "files", "analysis", "thor-primary", "package", "1.0.0");
            byte[] good = File.ReadAllBytes(package);
            // The second half breaks the package and removes the extracted folder and the marker.
            // A run on a bad package must then leave no extracted version.txt.
            File.WriteAllText(package, "not a package");
            Directory.Delete(Path.Combine(AgentPaths.GetTempDirectory(), "local", "analysis"), true);
            File.Delete(Path.Combine(AgentPaths.GetTempDirectory(), "local", "analysis-sent.json"));
            new ThorAnalysisCollector().ThreadCollection();
            // The good bytes are put back before the assertion, so a failing check does not leave
            // the package broken for other tests.
            File.WriteAllBytes(package, good);
            Assert.False(File.Exists(Path.Combine(AgentPaths.GetTempDirectory(), "local", "analysis", "ThorPrimary", "1.0.0", "version.txt")));
        }

        [Fact]
        public void NetworkAdaptersAreSentOnlyWhenChanged()
        {
            // Without the cached adapter list, the first run must push.
            File.Delete(Path.Combine(AgentPaths.GetTempDirectory(), "networkadapters.json"));
            new NetworkAdapterTrackingCollector().ThreadCollection();
            Assert.NotEmpty((JArray)Agent.Requests("networkadapters-push").Single()["adapters"]);
            // Nothing changed, so a second run must not push again and the count stays at 1.
            new NetworkAdapterTrackingCollector().ThreadCollection();
            Assert.Single(Agent.Requests("networkadapters-push"));
            // An empty cached list differs from the real adapters, so the next run pushes a second
            // time.
            File.WriteAllText(Path.Combine(AgentPaths.GetTempDirectory(), "networkadapters.json"), "[]");
            new NetworkAdapterTrackingCollector().ThreadCollection();
            Assert.Equal(2, Agent.Requests("networkadapters-push").Count);
        }

        [Fact]
        public void DnsControlAppliesInsideItsHours()
        {
            // The window runs from two hours before now to two hours after. Near midnight it
            // wraps: at 23:30 it becomes 21:30-01:30, which MatchInterval accepts.
            string now = DateTime.Now.ToString("HH:mm"), later = DateTime.Now.AddHours(2).ToString("HH:mm"), earlier = DateTime.Now.AddHours(-2).ToString("HH:mm");
            JObject control = new JObject { { "name", "dns-filter" }, { "type", "dns" }, { "dns_servers", new JArray("192.0.2.53") }, { "active_hours", earlier + "-" + later } };
            Agent.SetResponse("get-security-controls", new JArray(control));
            new SecurityControlCollector().ThreadCollection();
            Assert.True((bool)Agent.Requests("securitycontrol-status").Single()["active"]);
            // The DNS server must show up in the state file named by that environment variable,
            // and the previous settings must be backed up.
            Assert.Contains("192.0.2.53", File.ReadAllText(Environment.GetEnvironmentVariable("WMI_STANDIN_STATE")));
            Assert.True(JObject.Parse(File.ReadAllText(Path.Combine(Agent.Install, "dns_backup.json")))["interfaces"].HasValues);
            // A window of now+2h to now+3h leaves out the current time, so the next status must
            // report inactive. At 10:00 that window is 12:00-13:00.
            control["active_hours"] = later + "-" + DateTime.Now.AddHours(3).ToString("HH:mm");
            Agent.SetResponse("get-security-controls", new JArray(control));
            new SecurityControlCollector().ThreadCollection();
            Assert.False((bool)Agent.Requests("securitycontrol-status").Last()["active"]);
        }

        [Fact]
        public void RemediationJobsRunByTheirWindow()
        {
            string target = Path.Combine(Agent.Data, "remediation", "remove-me.txt");
            File.WriteAllText(target, "remove me");
            string window = DateTime.Now.AddHours(-1).ToString("HH:mm") + "-" + DateTime.Now.AddHours(1).ToString("HH:mm");
            // rj-1 has a window around now and must be done. rj-3 has "never", which is not a
            // valid window, so it must be skipped.
            Agent.SetResponse("get-remediation-jobs", JArray.Parse("[{'job_id':'rj-1','action':'delete_file','path':'" + target + "','window':'" + window + "'},{'job_id':'rj-3','action':'kill_process','path':'/no/such/program','window':'never'}]"));
            new RemediationJobs().ThreadCollection();
            var results = Agent.Requests("remediation-result").ToDictionary(r => r["job_id"].ToString(), r => r["status"].ToString());
            Assert.Equal("done", results["rj-1"]);
            Assert.Equal("skipped", results["rj-3"]);
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void ArtifactsMatchTheirPattern()
        {
            new GenericArtifactsCollector().ThreadCollection();
            JArray files = (JArray)Agent.Requests("artifacts-push").Single()["files"];
            // Single requires exactly one matching file, and that file must be app.log.
            Assert.Equal("app.log", Path.GetFileName(files.Single()["path"].ToString()));
        }

        [Fact]
        public void TempCleanupEmptiesTheBackupFolder()
        {
            string backup = Path.Combine(AgentPaths.GetTempDirectory(), "backup");
            Directory.CreateDirectory(backup);
            File.WriteAllText(Path.Combine(backup, "old.json"), "{}");
            AgentPaths.ClearTempFiles();
            // Directory.GetFiles throws if the folder is gone, so this also requires that the
            // cleanup keeps the backup folder itself.
            Assert.Empty(Directory.GetFiles(backup));
        }

        static void MakeZip(string path, string entry)
        {
            // ZipArchiveMode.Create fails on an existing file, so a file left by an earlier run is
            // removed first. File.Delete does not throw when the file is missing.
            File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Disposing the writer flushes the entry before the archive is disposed and
                // written out.
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write("data");
            }
        }
    }
}
