/*
 * Builds a list of the device's active, non-loopback network adapters and uploads it only when it
 * differs from the list last sent successfully. Collect starts ThreadCollection on a background
 * thread. The thread serializes the adapter array compactly, compares that text with
 * networkadapters.json in the agent temp directory and returns early on an exact match. Otherwise
 * it sends a networkadapters-push request with host details and the adapters, and writes the new
 * text to the file only after the server accepts it. The finally block reports the NetworkAdapter
 * collection as finished.
 */
using AgentStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Sends the network adapters of the device when they changed since the last list sent
    /// </summary>
    public class NetworkAdapterTrackingCollector
    {
        private Thread thread;

        public NetworkAdapterTrackingCollector()
        {
        }

        public void Collect()
        {
            thread = new Thread(ThreadCollection);
            thread.Name = "NetworkAdapterTrackingCollector";
            thread.IsBackground = true;
            thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Collection started", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Device guid is empty", false);
                    return;
                }

                JArray adapters = new JArray();
                // Sorting by Id keeps the order stable between runs, so an unchanged set of
                // adapters serializes to the same text and the comparison below matches.
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderBy(x => x.Id))
                {
                    // IP properties are read per adapter, and the unicast addresses are split by
                    // address family into the ipv4 and ipv6 arrays.
                    IPInterfaceProperties props = ni.GetIPProperties();
                    JObject adapter = new JObject();
                    adapter.Add("name", ni.Name);
                    adapter.Add("description", ni.Description);
                    adapter.Add("id", ni.Id);
                    adapter.Add("type", ni.NetworkInterfaceType.ToString());
                    // PhysicalAddress.ToString gives the hex digits with no separators, and an
                    // adapter without an address gives an empty string.
                    adapter.Add("mac", ni.GetPhysicalAddress().ToString());
                    adapter.Add("ipv4", new JArray(props.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString())));
                    adapter.Add("ipv6", new JArray(props.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6).Select(a => a.Address.ToString())));
                    adapter.Add("gateways", new JArray(props.GatewayAddresses.Select(g => g.Address.ToString())));
                    adapter.Add("dns_servers", new JArray(props.DnsAddresses.Select(d => d.ToString())));
                    adapters.Add(adapter);
                }

                // Compare with the last list sent
                string adaptersText = adapters.ToString(Formatting.None);
                // Only the adapters text is compared, so a change in hostname, IP or external IP
                // alone triggers no send; the comparison is exact and ordinal, so any difference
                // in order or content counts as a change.
                string lastSentPath = Path.Combine(AgentPaths.GetTempDirectory(), "networkadapters.json");
                if (File.Exists(lastSentPath) && File.ReadAllText(lastSentPath) == adaptersText)
                {
                    AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Adapters unchanged, nothing sent", true);
                    return;
                }

                JObject request = new JObject();
                request.Add("Action", "networkadapters-push");
                request.Add("guid", guid);
                // Null values from DeviceInfo are sent as empty strings.
                request.Add("hostname", DeviceInfo.GetInstance().GetHostname() ?? "");
                request.Add("ip_address", DeviceInfo.GetInstance().GetIPAddress() ?? "");
                request.Add("mac_address", DeviceInfo.GetInstance().GetMACAddress() ?? "");
                request.Add("external_ip", DeviceInfo.GetInstance().GetExternalIPAddress() ?? "");
                request.Add("adapters", adapters);

                ApiResult result = new APIClient(SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl)).Call(request);
                if (result.Success)
                {
                    // Saving only after success means a failed upload leaves the old file in
                    // place, so the next run finds a difference and tries again.
                    File.WriteAllText(lastSentPath, adaptersText);
                    AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Sent " + adapters.Count + " adapters", false);
                }
                else
                {
                    AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Failed to send adapters: " + (result.Result ?? result.Raw), false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Collection failed", false);
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, ex.StackTrace ?? "", false);
            }
            finally
            {
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.NetworkAdapter);
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Collection finished", true);
            }
        }
    }
}
