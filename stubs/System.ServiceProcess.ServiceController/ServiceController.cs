// Stand-in for System.ServiceProcess.ServiceController (the Service Control Manager) on non-Windows hosts.
// A registered service is the file <folder>/<name>.json {"name","binpath","displayname","status"}, folder =
// $SERVICES_STANDIN_DIR (default <temp>/services-standin), shared with stubs/tools/sc.exe. Start/Stop only record the status.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        private static string Folder()
        {
            string dir = Environment.GetEnvironmentVariable("SERVICES_STANDIN_DIR");
            return string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "services-standin") : dir;
        }

        // Service names are case-insensitive, as in the SCM.
        private string FilePath()
        {
            string path = Directory.Exists(Folder())
                ? Directory.GetFiles(Folder(), "*.json").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
                : null;
            if (path == null)
            {
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            }
            return path;
        }

        public string ServiceName => Path.GetFileNameWithoutExtension(FilePath());

        public ServiceControllerStatus Status
        {
            get
            {
                string status = (string)JsonNode.Parse(File.ReadAllText(FilePath()))["status"];
                return status == null ? ServiceControllerStatus.Stopped : Enum.Parse<ServiceControllerStatus>(status, true);
            }
        }

        /// <summary>
        /// True whenever the recorded status is Running, unlike the SCM-backed class, where it also
        /// depends on whether the service accepts stop requests.
        /// </summary>
        public bool CanStop => Status == ServiceControllerStatus.Running;

        /// <summary>
        /// Start and Stop never throw for a service already in that state, unlike the SCM-backed
        /// class, and nothing is run.
        /// </summary>
        public void Start() => SetStatus(ServiceControllerStatus.Running);

        public void Stop() => SetStatus(ServiceControllerStatus.Stopped);

        private void SetStatus(ServiceControllerStatus status)
        {
            string path = FilePath();
            JsonNode service = JsonNode.Parse(File.ReadAllText(path));
            service["status"] = status.ToString();
            File.WriteAllText(path, service.ToJsonString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus) => WaitForStatus(desiredStatus, TimeSpan.MaxValue);

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (watch.Elapsed >= timeout)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public static ServiceController[] GetServices()
        {
            return Directory.Exists(Folder())
                ? Directory.GetFiles(Folder(), "*.json").OrderBy(f => f, StringComparer.Ordinal).Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f))).ToArray()
                : new ServiceController[0];
        }

        public void Dispose()
        {
        }
    }

    public class ServiceBase
    {
        private readonly ManualResetEventSlim stopRequested = new ManualResetEventSlim(false);

        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnContinue()
        {
        }

        public void Stop()
        {
            stopRequested.Set();
        }

        // Runs the service in this process, as the SCM would: OnStart, then wait for Stop(), then OnStop.
        public static void Run(ServiceBase service)
        {
            service.stopRequested.Reset();
            service.OnStart(new string[0]);
            service.stopRequested.Wait();
            service.OnStop();
        }
    }
}
