/*
 * Bootstraps the agent process. It prepares the install, log, backup and temp folders, loads the
 * service configuration, then parses slash-separated arguments to pick a mode. Install and
 * uninstall run sc.exe to create or delete the Windows service, and uninstall first tries to send
 * the locally stored manifest through the API client. A process in a user session without those
 * flags runs the Scheduler interactively until Ctrl+C; a process in session 0 hands control to
 * ServiceStarter. Interactive and service modes both block Main on a shared AutoResetEvent, and
 * configuration reads and writes go through one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SelbeRia;
using AgentStorage;
using BackgroundLogging;
using ServiceHost;

namespace ServiceBootstrap
{
    internal class Program
    {
        //
        // Entry point into the tool. It will inspect the command line arguments for a KEYWORD command. If found
        // then it will execute the desired service lifecycle event. If no keyword is present then it assumes
        // service start.
        //

        private static AutoResetEvent waitHandle;
        /// <summary>
        /// Parsed configuration JSON, set by LoadServiceConfiguration before any mode runs and read
        /// through GetServiceConfigurationProperty, both under rLock.
        /// </summary>
        private static JObject serviceConfiguration;
        /// <summary>
        /// Lock object for serviceConfiguration; Main must create it before
        /// LoadServiceConfiguration runs, or the lock statement throws on null.
        /// </summary>
        private static Object rLock;

        /// <summary>
        /// One parsed command-line switch: Name is the lowercased text before '=', and Value is the
        /// lowercased text after it, or null when the switch has no '='.
        /// </summary>
        private class ArgumentPair
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        private static async Task Main(string[] args)
        {
            // CompactOnce makes the next blocking full collection also compact the large object
            // heap, and the setting then reverts to default, so the GC.Collect that follows does
            // the one compaction.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
            System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            rLock = new Object();
            AgentPaths.SetInstallDirectory(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
            // Log and backup directories resolve to the same folder under the install directory.
            AgentPaths.SetLogDirectory(Path.Combine(AgentPaths.GetInstallDirectory(), Resource.WorkingDirectory));
            AgentPaths.SetBackupDirectory(Path.Combine(AgentPaths.GetInstallDirectory(), Resource.WorkingDirectory));
            // The temp directory lives under the machine-wide application data folder, not the
            // install folder, and gets a "local" subfolder below.
            AgentPaths.SetTempDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resource.ScriptDirectory));

            if (!Directory.Exists(AgentPaths.GetLogDirectory())) Directory.CreateDirectory(AgentPaths.GetLogDirectory());
            if (!Directory.Exists(AgentPaths.GetBackupDirectory())) Directory.CreateDirectory(AgentPaths.GetBackupDirectory());
            if (!Directory.Exists(AgentPaths.GetTempDirectory())) Directory.CreateDirectory(AgentPaths.GetTempDirectory());

            if (!Directory.Exists(Path.Combine(AgentPaths.GetTempDirectory(), "local")))
            {
                Directory.CreateDirectory(Path.Combine(AgentPaths.GetTempDirectory(), "local"));
            }

            // Any failure here, such as a missing file or unparsable JSON, is logged and ends
            // Main, so even install and uninstall need a readable configuration file.
            try
            {
                LoadServiceConfiguration();
            }
            catch (Exception ex)
            {
                FileLogger.LogMessage("There was an issue reading service configuration:", false);
                FileLogger.LogMessage(Resource.ServiceConfiguration, false);
                FileLogger.LogMessage(ex.Message ?? "", false);
                FileLogger.LogMessage(ex.StackTrace ?? "", false);

                return;
            }

            // Arguments are concatenated without separators before splitting on '/', so "/a=B"
            // "/c" becomes "a=B/c" and then ["a=B", "c"]. A value containing '/' is therefore cut
            // at that slash.
            var parameters = String.Concat(args).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .ToList()
                .Select(x =>
                {
                    if (x.Contains('='))
                    {
                        // Splitting on '=' keeps only the first two tokens: "x=1=2" yields Name
                        // "x", Value "1". "x=" yields Value "" rather than null.
                        string[] tokens = x.Split("=".ToCharArray());
                        return new ArgumentPair { Name = tokens[0].Trim().ToLower(), Value = ((tokens.Length > 1) ? tokens[1].Trim().ToLower() : null) };
                    }
                    else
                    {
                        return new ArgumentPair { Name = x.ToLower(), Value = null };
                    }
                }).GroupBy(x => x.Name).ToDictionary(x => x.Key, x => x.First());

            //
            // A command line request is handled in any session; without one we run the interactive mode in a
            // user session, while a service runs in session 0.
            //

            int sessionId = Process.GetCurrentProcess().SessionId;
            bool isHelp = parameters.ContainsKey("help");
            bool isInstall = parameters.ContainsKey("install");
            bool isUninstall = parameters.ContainsKey("uninstall");
            bool isUserSession = sessionId > 0;
            // Session 0 with none of these flags is the service path; every other case is handled
            // here. A help flag alone reaches the interactive branch, and install takes precedence
            // when both install and uninstall are given.
            if (isUserSession || isHelp || isInstall || isUninstall)
            {
                //
                // A service cannot install itself, so we need to start a new process to install the service,
                // then we exit.
                //
                if (parameters.ContainsKey("install"))
                {

                    // Reading ServiceName on a controller for a service that is not registered can
                    // throw; the empty catch leaves serviceName null, which counts as not
                    // installed.
                    using (ServiceController sc = new ServiceController(ServiceStarter.ServiceName))
                    {
                        string serviceName = null;
                        try
                        {
                            serviceName = sc.ServiceName;
                        }
                        catch { }

                        if (sc != null && serviceName == ServiceStarter.ServiceName)
                        {
                            Console.WriteLine("Service already installed");
                            return;
                        }
                    }

                    //
                    // .NET framework sets CurrentDirectory to "System32" when executed as a service, so the
                    // binary path is taken from the assembly location.
                    //
                    string strPath = Assembly.GetExecutingAssembly().Location;
                    Console.WriteLine($"Location assembly: {strPath}");

                    // Each fallback runs only when the previous lookup gave an empty or whitespace
                    // path, which is what Assembly.Location returns for single-file published
                    // apps.
                    if (string.IsNullOrWhiteSpace(strPath))
                    {
                        strPath = typeof(Program).GetTypeInfo().Assembly.Location;
                        Console.WriteLine($"Location typeof: {strPath}");
                    }

                    if (string.IsNullOrWhiteSpace(strPath))
                    {
                        strPath = Assembly.GetEntryAssembly().Location;
                        Console.WriteLine($"Location GetEntryAssembly: {strPath}");
                    }
                    if (string.IsNullOrWhiteSpace(strPath))
                    {
                        strPath = Process.GetCurrentProcess().MainModule.FileName;
                        Console.WriteLine($"Location MainModule: {strPath}");
                    }
                    string fullWorkingDirectory = Path.GetDirectoryName(strPath);
                    Console.WriteLine($"fullWorkingDirectory: {fullWorkingDirectory}");
                    Console.WriteLine($"Location: {strPath}");
                    Console.WriteLine($"ServiceName: {ServiceStarter.ServiceName}");
                    // The registered binary is ServiceName.exe in the located folder, not the path
                    // found above, so the executable must carry the service's name.
                    string command = Path.Combine(fullWorkingDirectory, $"{ServiceStarter.ServiceName}.exe");
                    Console.WriteLine($"Command: {command}");

                    // sc.exe requires the space after "binpath=" and "displayname="; without it
                    // the option is not recognized.
                    ProcessStartInfo info = new ProcessStartInfo("sc.exe", $"create {ServiceStarter.ServiceName} binpath= \"{command}\" displayname= \"PluginServiceAgent.\"");
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                    info.RedirectStandardOutput = true;

                    List<string> stdout = new List<string>();
                    Process p = Process.Start(info);
                    // Standard output is drained before WaitForExit, because a full redirected
                    // pipe would block sc.exe and WaitForExit would never return.
                    while (!p.StandardOutput.EndOfStream)
                    {
                        stdout.Add(p.StandardOutput.ReadLine());
                    }
                    p.WaitForExit();
                    if (p.ExitCode == 0)
                    {
                        Console.WriteLine("Service successfully installed.");

                        using (ServiceController sc = new ServiceController(ServiceStarter.ServiceName))
                        {
                            try
                            {
                                // Start is attempted only after a zero exit code. WaitForStatus
                                // has no timeout here, so a service that never reaches Running
                                // keeps this process waiting. Any exception from Status, Start or
                                // the wait prints the failure message instead.
                                if (sc.Status != ServiceControllerStatus.Running)
                                {
                                    sc.Start();
                                    sc.WaitForStatus(ServiceControllerStatus.Running);
                                    Console.WriteLine("Service started.");
                                }
                            }
                            catch
                            {
                                Console.WriteLine("Failed to start service.");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("There was an issue installing the service. Check the inspector.log in the installation folder.");
                        Console.WriteLine(string.Concat(stdout.ToArray()));
                    }

                    p.Dispose();
                    p = null;
                }
                else if (parameters.ContainsKey("uninstall"))
                {
                    // The manifest upload runs before the service is stopped and deleted, and it
                    // swallows its own errors, so uninstall proceeds even when the upload fails.
                    SaveManifestLocally();

                    using (ServiceController sc = new ServiceController(ServiceStarter.ServiceName))
                    {
                        string serviceName = null;
                        try
                        {
                            serviceName = sc.ServiceName;
                        }
                        catch { }
                        finally
                        {
                            if (sc != null)
                            {
                                // Stop is requested only when the service exists and accepts stop
                                // requests. The code does not wait for the Stopped state before
                                // sc.exe delete runs.
                                if (serviceName == ServiceStarter.ServiceName && sc.CanStop)
                                {
                                    sc.Stop();
                                }
                            }
                        }
                    }

                    ProcessStartInfo info = new ProcessStartInfo("sc.exe", $"delete {ServiceStarter.ServiceName}");
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                    info.RedirectStandardOutput = true;

                    List<string> stdout = new List<string>();
                    Process p = Process.Start(info);
                    while (!p.StandardOutput.EndOfStream)
                    {
                        stdout.Add(p.StandardOutput.ReadLine());
                    }
                    p.WaitForExit();
                    if (p.ExitCode == 0)
                    {
                        Console.WriteLine("Service successfully uninstalled.");
                    }
                    else
                    {
                        Console.WriteLine("There was an issue uninstalling the service. Check the inspector.log in the installation folder.");
                        Console.WriteLine(string.Concat(stdout.ToArray()));
                    }
                }
                else
                {
                    #region Execution mode checking

                    //
                    // Register the event handler for KeyPress
                    //
                    Scheduler s;

                    Console.WriteLine("\n");
                    Console.WriteLine("=== DORDETO Sensor Service - v1.0.0 (Configuration) ===");
                    Console.WriteLine("=== Mode: Interactive. Use Ctrl+C to finish. ===");

                    // The same handle is passed to the Scheduler; Main blocks on it below until it
                    // is set.
                    waitHandle = new AutoResetEvent(false);
                    waitHandle.Reset();
                    s = new Scheduler(waitHandle, false);
                    // Ctrl+C asks the scheduler to stop; the main thread is released only when the
                    // wait handle is signalled.
                    Console.CancelKeyPress += (c_sender, c_args) =>
                    {
                        Console.WriteLine("Received termination request.");
                        s.Stop();
                    };
                    s.Start();

                    //
                    // Wait until the task is interrupted.
                    //
                    waitHandle.WaitOne();
                    Console.WriteLine("Bye!");

                    #endregion
                }
            }
            else
            {
                waitHandle = new AutoResetEvent(false);
                waitHandle.Reset();
                // In session 0 the service host receives the wait handle, and Main waits on it so
                // the process stays alive while the service runs.
                ServiceStarter.RunService(waitHandle);
                waitHandle.WaitOne();
            }

            parameters.Clear();
            parameters = null;
        }

        private static void LoadServiceConfiguration()
        {
            // Reads the configuration file from the install folder, passes its text through
            // Crypto.Decrypt and parses the result as a JSON object, replacing any earlier
            // configuration under the lock.
            lock (rLock)
            {
                serviceConfiguration = JObject.Parse(Crypto.Decrypt(
                    File.ReadAllText(Path.Combine(AgentPaths.GetInstallDirectory(), Resource.ServiceConfiguration))
                    ));
            }
        }

        private static string GetServiceConfigurationProperty(string property)
        {
            // A missing property gives null from the JObject indexer, so ToString throws
            // NullReferenceException rather than returning an empty string.
            lock (rLock)
            {
                return serviceConfiguration[property].ToString();
            }
        }

        private static void SaveManifestLocally()
        {
            try
            {
                string localFile = Path.Combine(AgentPaths.GetInstallDirectory(), Resource.LocalFile);
                // With no local file, nothing is sent and nothing is logged.
                if (File.Exists(localFile))
                {
                    ApiResult res = null;
                    JObject payload = new JObject();
                    payload = JObject.Parse(Crypto.Decrypt(File.ReadAllText(localFile)));

                    JObject manifest = new JObject();
                    try
                    {
                        // The manifest is held as a JSON string inside the payload and is parsed
                        // separately. If the key is missing or the text is not JSON, the exception
                        // is swallowed and the empty object created above is sent as "{}".
                        manifest = JObject.Parse(payload[Resource.PayloadManifest].ToString());

                        //Clear mode as it comes with local and we need the cloud mode
                        if (manifest != null)
                        {
                            // The provider mode is set to null before upload, so the receiving
                            // side does not get the local mode value.
                            manifest[Resource.ProviderMode] = null;
                        }
                    }
                    catch { }

                    // The manifest is written back as text, not as a nested object, keeping the
                    // payload shape it was read in.
                    payload[Resource.PayloadManifest] = manifest.ToString();

                    // The API client is built with the HashPayload setting from the settings
                    // singleton and sends the whole decrypted payload.
                    res = new APIClient(SettingsProvider.GetInstance().GetSetting(Resource.HashPayload)).Call(payload);

                    // Success needs both the Success flag and a non-blank Result; a successful
                    // call with an empty result is reported as a transmission error.
                    if (res.Success && !string.IsNullOrWhiteSpace(res.Result))
                    {
                        Console.WriteLine("Manifest transmitted successfully to cloud.");
                        FileLogger.LogMessage(Resource.APILogTransmitted, false);
                    }
                    else
                    {
                        Console.WriteLine("There was an error while transmitting to cloud.");
                        FileLogger.LogMessage(Resource.APILogTransmissionError, false);
                    }

                    manifest = null;
                    payload = null;
                    res = null;
                }
            }
            catch (Exception ex)
            {
                // Failures anywhere above, including decryption, parsing and the API call, land
                // here and are reported to the console and the log; nothing is rethrown to the
                // uninstall path.
                Console.WriteLine("Error while sending configuration to cloud: {0}", ex.Message);
                FileLogger.LogMessage(Resource.APILogUncaughtTransmissionError, false);
                FileLogger.LogMessage(ex.Message, false);
                FileLogger.LogMessage(ex.StackTrace, false);
            }
        }
    }
}
