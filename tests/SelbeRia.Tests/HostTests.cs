using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ServiceHost;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>
    /// The Scheduler's start rules, the service life cycle, and the built program's command line.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test; Init does the real setup only the first time.
        /// </summary>
        public HostTests()
        {
            Agent.Init();
        }

        [Fact]
        public void UnconfiguredAgentStopsAsServiceAndInteractively()
        {
            JObject settings = Agent.Settings(Agent.Install);
            // Dropping the password is how this test produces an unconfigured agent.
            settings.Remove("password");
            Agent.WriteSettings(settings);
            try
            {
                SelbeRia.Instance = null;
                AutoResetEvent interactive = new AutoResetEvent(false);
                // The interactive scheduler must signal the event within ten seconds.
                new Scheduler(interactive, false).Start();
                Assert.True(interactive.WaitOne(10000));

                AutoResetEvent service = new AutoResetEvent(false);
                // RunService must return by itself within ten seconds, having signalled its event
                // and set SelbeRia.Instance with the service name.
                Task run = Task.Run(() => ServiceStarter.RunService(service));
                Assert.True(run.Wait(10000));
                Assert.True(service.WaitOne(1000));
                Assert.Equal(ServiceStarter.ServiceName, SelbeRia.Instance.ServiceName);
            }
            finally
            {
                // Restores the settings and rebuilds the scheduler so that later tests see a
                // configured agent.
                SelbeRia.Instance = null;
                Agent.WriteSettings(Agent.Settings(Agent.Install));
                new Scheduler(null, false);
            }
        }

        [Fact]
        public void CollectionIntervalFallsBackToTenMinutes()
        {
            // Reads the private interval field directly, since the check needs the stored value.
            FieldInfo minutes = typeof(Scheduler).GetField("collectionMinutesMacro", BindingFlags.NonPublic | BindingFlags.Instance);
            Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.Macro, "3");
            Assert.Equal(3, minutes.GetValue(Scheduler.Instance));
            // A non-numeric value such as "soon" gives 10, not the previous 3.
            Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.Macro, "soon");
            Assert.Equal(10, minutes.GetValue(Scheduler.Instance));
        }

        [Fact]
        public void InstallAndUninstallTheService()
        {
            string dir = Agent.Published();
            string program = Path.Combine(dir, "SelbeRia");
            string first = Agent.Run(program, "/install", dir, 60000);
            Assert.Contains("Service successfully installed.", first);
            Assert.Contains("Service started.", first);
            // Repeating the flag, in either case, must still be detected as an existing
            // installation.
            Assert.Contains("Service already installed", Agent.Run(program, "/install /INSTALL", dir, 60000));

            Agent.ClearRequests();
            JObject payload = new JObject { { "manifest", new JObject { { "mode", "local" }, { "files", 3 } }.ToString() } };
            // payload.dat holds an encrypted manifest (mode "local", files 3) that uninstall sends
            // to the API.
            File.WriteAllText(Path.Combine(dir, "payload.dat"), Crypto.Encrypt(payload.ToString()));
            string removed = Agent.Run(program, "/uninstall", dir, 60000);
            Assert.Contains("Manifest transmitted successfully to cloud.", removed);
            Assert.Contains("Service successfully uninstalled.", removed);
            // Single() requires exactly one request since ClearRequests, and the sent manifest
            // must carry mode as JSON null.
            JObject sent = JObject.Parse(File.ReadAllLines(Agent.Api.RequestsFile).Select(JObject.Parse).Single()["manifest"].ToString());
            Assert.Equal(JTokenType.Null, sent["mode"].Type);
            // The service was removed above, so a second uninstall must report a failure.
            Assert.Contains("There was an issue uninstalling the service.", Agent.Run(program, "/uninstall", dir, 60000));
        }

        [Fact]
        public void InteractiveModeRunsUntilCtrlC()
        {
            string dir = Agent.Published();
            string program = Path.Combine(dir, "SelbeRia");
            Agent.ClearRequests();
            string output = Agent.Run("setsid", program, dir, 60000, p =>
            {
                // Waits up to 300 × 100 ms = 30 s for the first deviceinfo-push, then sends
                // SIGINT, as Ctrl+C would.
                for (int i = 0; i < 300 && Agent.Requests("deviceinfo-push").Count == 0; i++) Thread.Sleep(100);
                Process.Start("kill", "-INT " + p.Id).WaitForExit();
            });
            Assert.Contains("Mode: Interactive", output);
            Assert.Contains("Received termination request.", output);

            JObject settings = Agent.Settings(dir);
            settings.Remove("password");
            Agent.WriteSettings(settings, dir);
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Contains("Bye!", Agent.Run("setsid", program, dir, 30000));
            // Without a password the program must print Bye! and exit in under 15 s, half the
            // run's timeout.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
            Agent.WriteSettings(Agent.Settings(dir), dir);
        }
    }
}
