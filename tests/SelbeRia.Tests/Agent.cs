using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AgentStorage;
using ApiStandIn;
using Newtonsoft.Json.Linq;
using SelbeRia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelbeRia.Tests
{
    /// <summary>
    /// The process-wide agent the tests share: install, temp and log folders, settings and the API stand-in.
    /// </summary>
    public static class Agent
    {
        public static string Repo, Root, Install, Data;
        public static ApiServer Api;
        /// <summary>
        /// Folder of the published program, built on the first Published call and reused
        /// afterwards.
        /// </summary>
        static string published;
        static readonly object gate = new object();

        public static void Init()
        {
            lock (gate)
            {
                // Api is assigned only near the end, so it doubles as the done flag and later
                // calls return at once.
                if (Api != null) return;
                // Climbs from the test binaries' folder through its parents until one contains
                // stubs/tools.
                Repo = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(Repo, "stubs", "tools"))) Repo = Path.GetDirectoryName(Repo);
                Root = Path.Combine(Path.GetTempPath(), "selberia-tests-" + Guid.NewGuid().ToString("N"));
                Install = Path.Combine(Root, "app");
                Data = Path.Combine(Root, "data");
                CopyTree(Path.Combine(Repo, "stubs", "tools"), Install);
                CopyTree(Path.Combine(Repo, "stubs", "data"), Data);
                Environment.SetEnvironmentVariable("WMI_STANDIN_STATE", Path.Combine(Root, "wmi-state.json"));
                Environment.SetEnvironmentVariable("SERVICES_STANDIN_DIR", Path.Combine(Root, "services"));
                Environment.SetEnvironmentVariable("PATH", Install + ":" + Environment.GetEnvironmentVariable("PATH"));
                AgentPaths.SetInstallDirectory(Install);
                AgentPaths.SetLogDirectory(Path.Combine(Install, "logs"));
                AgentPaths.SetBackupDirectory(Path.Combine(Install, "logs"));
                AgentPaths.SetTempDirectory(Path.Combine(Root, "temp"));
                Directory.CreateDirectory(AgentPaths.GetLogDirectory());
                Directory.CreateDirectory(Path.Combine(AgentPaths.GetTempDirectory(), "local"));
                Api = new ApiServer(Data);
                Api.Start();
                WriteSettings(Settings(Install));
                new Scheduler(null, false);
            }
        }

        /// <summary>The settings stubs/start.sh writes, pointing at the API stand-in.</summary>
        public static JObject Settings(string install)
        {
            JObject s = new JObject { { "password", "standin" }, { "di", "device-0001" }, { "diN", "device-0001" }, { "externalipurl", Api.Url + "ip" }, { "macroscanfolders", Path.Combine(Data, "docs") }, { "SysMonLogsEnabled", "true" }, { "EventLogDirectory", Path.Combine(install, "SysmonDrv") }, { "hashpayloadurl", Api.Url + "hash-payload" } };
            foreach (string key in new[] { "defaultapibaseaddress", "agent_api_location", "CollectUrl", "apiserverbaseurl", "deviceplugin2url", "inventoryserverurl", "collectionapiurl", "collectionapilogpath" })
            {
                s[key] = Api.Url;
            }
            return s;
        }

        public static void WriteSettings(JObject settings, string install = null)
        {
            // Without install, the file goes to Install and the in-process SettingsProvider
            // reloads it; for another folder, such as the published copy, only the file is
            // written.
            File.WriteAllText(Path.Combine(install ?? Install, "conf.dat"), Crypto.Encrypt(settings.ToString()));
            if (install == null) SettingsProvider.GetInstance().LoadConfig();
        }

        public static void SetResponse(string kind, JToken result)
        {
            string file = Path.Combine(Data, "responses.json");
            // Read, change, write: earlier changed kinds stay until ClearRequests restores the
            // repository copy.
            JObject all = JObject.Parse(File.ReadAllText(file));
            all[kind] = result;
            File.WriteAllText(file, all.ToString());
        }

        /// <summary>Forgets the requests received and the responses changed by a test.</summary>
        public static void ClearRequests()
        {
            File.Delete(Api.RequestsFile);
            File.Copy(Path.Combine(Repo, "stubs", "data", "responses.json"), Path.Combine(Data, "responses.json"), true);
        }

        /// <summary>The requests of one kind the stand-in received since the last ClearRequests.</summary>
        public static List<JObject> Requests(string kind)
        {
            if (!File.Exists(Api.RequestsFile)) return new List<JObject>();
            // One JSON object per line; ApiServer.KindOf decides the kind, e.g. "deviceinfo-push".
            // A missing file means nothing was received.
            return File.ReadAllLines(Api.RequestsFile).Select(JObject.Parse).Where(o => ApiServer.KindOf(o) == kind).ToList();
        }

        /// <summary>The program published once to its own folder with the tool stand-ins, settings and service configuration.</summary>
        public static string Published()
        {
            Init();
            lock (gate)
            {
                if (published != null) return published;
                string dir = Path.Combine(Root, "pub");
                // The publish gets 600000 ms, ten minutes.
                Run("dotnet", $"publish \"{Path.Combine(Repo, "src", "SelbeRia.csproj")}\" -o \"{dir}\"", Repo, 600000);
                CopyTree(Path.Combine(Repo, "stubs", "tools"), dir);
                File.WriteAllText(Path.Combine(dir, "service.dat"), Crypto.Encrypt("{}"));
                WriteSettings(Settings(dir), dir);
                return published = dir;
            }
        }

        public static string Run(string file, string args, string dir, int timeoutMs, Action<Process> whileRunning = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            using (Process p = Process.Start(info))
            {
                // Both streams are drained asynchronously before waiting, so a child that fills a
                // pipe cannot stall; the result is stdout followed by stderr, not interleaved.
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                whileRunning?.Invoke(p);
                // On timeout the whole process tree is killed, and the output produced so far is
                // still returned.
                if (!p.WaitForExit(timeoutMs)) { p.Kill(true); }
                return output.Result + error.Result;
            }
        }

        static void CopyTree(string from, string to)
        {
            // Only files are enumerated, so empty folders are not recreated; existing targets are
            // overwritten.
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
