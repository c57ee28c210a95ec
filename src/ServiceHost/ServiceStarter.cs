/*
 * Builds the SelbeRia service around the caller's exit event, names it, and hands it to the
 * Windows service runtime.
 */
using System.ServiceProcess;
using SelbeRia;

namespace ServiceHost
{
    internal static class ServiceStarter
    {
        public static string ServiceName = "SelbeRia";

        internal static void RunService(System.Threading.AutoResetEvent sExitEvent)
        {
            var service = new SelbeRia.SelbeRia(sExitEvent);
            service.ServiceName = ServiceStarter.ServiceName;
            // This call blocks while the service control manager runs the service.
            ServiceBase.Run(service);
        }
    }
}
