/*
 * Gathers a snapshot of the local machine and pushes it to the agent API: host name, domain, first
 * IPv4 address, a filtered MAC list, OS caption, logged-on user, listening ports up to 16000 and
 * the external address. ThreadCollection drives the flow. CollectData builds a DeviceInfoData,
 * which is stored in the DeviceInfo singleton only when a user name was found. Send then reads it
 * back from that singleton, posts it as a "deviceinfo-push" request and, on success, writes the
 * same request encrypted to deviceinfo.dat in the install directory. Failures are logged rather
 * than thrown past ThreadCollection, so a problem yields partial data or a skipped send.
 */
#region Using

using AgentStorage;
using BackgroundLogging;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

#endregion Using

namespace SelbeRia
{
    public class DeviceInfoCollector
    {
        public DeviceInfoCollector()
        {
            Console.WriteLine("[ThreadCollectorInfo][New]");
        }

        /// <summary>
        /// Runs the whole collection synchronously on the calling thread; it is equivalent to
        /// calling ThreadCollection directly.
        /// </summary>
        public void Collect()
        {
            ThreadCollection();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.DeviceInfoCollector, "Collecting Device Info...", false);

            try
            {
                DeviceInfoData CollectedData = CollectData();

                // A null or blank UserName makes the snapshot count as unusable: nothing is
                // stored, Send is skipped, and DeviceInfo keeps whatever it held before.
                if (CollectedData == null || string.IsNullOrWhiteSpace(CollectedData.UserName))
                {
                    AVLog.Log(LogSource.DeviceInfoCollector, "[DeviceInfoCollect][Data][info]", false);
                    return;
                }
                else
                {
                    DeviceInfo.GetInstance().SetData(CollectedData);
                }

                // SetData must come before Send, because Send reads its payload from the
                // DeviceInfo singleton rather than from CollectedData.
                Send();
            }
            catch (Exception s)
            {
                // Exceptions that escape CollectData, SetData or Send end up here; the completion
                // message below is still logged afterwards.
                AVLog.Log(LogSource.DeviceInfoCollector, "[DeviceInfoCollect][Data][exception]", false);
                AVLog.Log(LogSource.DeviceInfoCollector, s.Message ?? "", false);
                AVLog.Log(LogSource.DeviceInfoCollector, s.StackTrace ?? "", false);
            }

            AVLog.Log(LogSource.DeviceInfoCollector, "Collecting Device Info...Completed", false);
        }

        /// <summary>
        /// Fills the fields one at a time inside a single try, so an exception stops filling at
        /// that point and the partly filled object is returned. For example, if the OS query
        /// throws, Hostname, DomainInfo, IP and MACList are already set but UserName stays null,
        /// and ThreadCollection then drops the snapshot.
        /// </summary>
        public DeviceInfoData CollectData()
        {
            AVLog.Log(LogSource.DeviceInfoCollector, "[Data][start]", true);
            String ExecutionPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            DeviceInfoData ParsedData = new DeviceInfoData();

            try
            {
                //Hostname
                ParsedData.Hostname = Environment.MachineName;
                //Domain and OU
                using (ManagementObjectSearcher result = new ManagementObjectSearcher(new SelectQuery("Win32_ComputerSystem")))
                {
                    foreach (ManagementObject mo in result.Get())
                    {
                        // DomainInfo is assigned only when an instance reports partOfDomain as
                        // true; for a workgroup machine this code never sets it.
                        if (((Boolean)mo["partOfDomain"]))
                        {
                            ParsedData.DomainInfo = new DomainInfoData();
                            ParsedData.DomainInfo.DomainName = mo["Domain"].ToString();
                            break;
                        }
                    }
                }
                //IP
                var unicastIPAddressInformation = NetworkInterface.GetAllNetworkInterfaces().
                    Where(nic => nic != null && nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                    .Where(xx => xx != null && xx.Address != null && xx.Address.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault();

                // Uses the first IPv4 unicast address found across all up, non-loopback interfaces
                // in enumeration order; when there is none, the value falls back to 127.0.0.1.
                ParsedData.IP = unicastIPAddressInformation?.Address?.ToString() ?? "127.0.0.1";

                ParsedData.MACList = this.MacAddress();
                // MACAddress is the first entry of the filtered list, or an empty string when
                // MacAddress returned nothing, including when it failed.
                ParsedData.MACAddress = ParsedData.MACList.Count > 0 ? ParsedData.MACList[0].ToString() : "";

                //Operating System

                var querytxt = "SELECT Caption FROM Win32_OperatingSystem";

                // Only the first Win32_OperatingSystem instance's Caption is used; an empty result
                // or a null caption gives "Unknown".
                var OSName = new ManagementObjectSearcher(querytxt).Get().Cast<ManagementObject>().Select(xx => xx.GetPropertyValue("Caption")).FirstOrDefault();

                ParsedData.OS = OSName?.ToString() ?? "Unknown";
                //-UserName
                var userNameProperty = "UserName";
                string Win32UserName = null;
                ManagementObjectSearcher qQuery = new ManagementObjectSearcher(new ObjectQuery("select " + userNameProperty + " from Win32_ComputerSystem"));
                // Only the first Win32_ComputerSystem row is read. Its UserName can be null, which
                // leaves ParsedData.UserName null and makes ThreadCollection discard the whole
                // snapshot.
                foreach (ManagementObject mObject in qQuery.Get())
                {
                    Win32UserName = mObject[userNameProperty]?.ToString();
                    break;
                }
                ParsedData.UserName = Win32UserName;
                //PortList
                var ports = new List<int>();
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                System.Net.NetworkInformation.TcpConnectionInformation[] tcpConnections = ipGlobalProperties.GetActiveTcpConnections();
                System.Net.IPEndPoint[] udpEndPoints = ipGlobalProperties.GetActiveUdpListeners();

                // TCP and UDP listener ports are merged into one list without duplicates and
                // without a protocol marker, and only ports of 16000 or below are kept. For
                // example, TCP 135 and UDP 135 yield a single 135, while TCP 49664 is dropped.
                foreach (System.Net.IPEndPoint endpoint in ipGlobalProperties.GetActiveTcpListeners())
                {
                    if (endpoint.Port <= 16000 && !ports.Contains(endpoint.Port))
                        ports.Add(endpoint.Port);
                }
                foreach (System.Net.IPEndPoint endpoint in udpEndPoints)
                {
                    if (endpoint.Port <= 16000 && !ports.Contains(endpoint.Port))
                        ports.Add(endpoint.Port);
                }
                ParsedData.Ports = ports;
                //Compose External IP address
                ParsedData.ExternalIp = APIClient.DownloadString(SettingsProvider.GetInstance().GetSetting("externalipurl") ?? "https://api.ipify.org");
                // The external address is whatever text the configured "externalipurl" returns, or
                // the ipify service when that setting is absent; trimming removes surrounding
                // whitespace such as a trailing newline.
                ParsedData.ExternalIp = ParsedData.ExternalIp?.Trim();
                AVLog.Log(LogSource.DeviceInfoCollector, "[Data][complete][OK]", true);
            }
            catch (Exception s)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "[Data][exception]", false);
                FileLogger.LogMessage(s.Message, false);
                FileLogger.LogMessage(s.StackTrace, false);
            }

            return ParsedData;
        }

        /// <summary>
        /// Returns lower-cased MAC strings. Adapters are read from Win32_NetworkAdapter, and
        /// duplicates are skipped, as are adapters whose MAC or manufacturer starts with an entry
        /// of the exclusion list. Adapters on the PCI bus are then preferred, with a fallback to
        /// adapters whose manufacturer does not mention Microsoft. Only when both sets are empty
        /// are all non-empty MACs from Win32_NetworkAdapterConfiguration added, unfiltered and in
        /// their original case. On any failure the method returns whatever was added so far,
        /// possibly an empty array.
        /// </summary>
        private JArray MacAddress()
        {
            AVLog.Log(LogSource.DeviceInfoCollector, "[MAC][start]", true);
            var data = new JArray();
            try
            {
                List<MacInfo> Data = new List<MacInfo>();

                ManagementScope scope = null;
                ConnectionOptions options = new ConnectionOptions();
                // Impersonate makes WMI run the queries under the caller's identity against the
                // local CIMV2 namespace.
                options.Impersonation = ImpersonationLevel.Impersonate;
                scope = new ManagementScope(@"\\.\root\CIMV2", options);
                scope.Connect();
                if (scope.IsConnected)
                {
                    ObjectQuery query = new ObjectQuery("SELECT * from Win32_NetworkAdapter");

                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        using (ManagementObjectCollection queryCollection = searcher.Get())
                        {
                            List<string> VirtualBoxManufacturer = new List<string>()
                        {
                            "CADMUS COMPUTER SYSTEMS",
                            "CADMUS",
                            "oracle",
                            "0050F2",
                            "Alex Sample",
                            "Virtualbox",
                            "ozzzo"
                        };
                            foreach (ManagementBaseObject m in queryCollection)
                            {
                                string PNPDeviceID = m["PNPDeviceID"]?.ToString();
                                string MAC = m["MacAddress"]?.ToString();    // Mac
                                string Manufacturer = m["Manufacturer"]?.ToString();    // Manufacturer
                                if (!String.IsNullOrEmpty(MAC))
                                {
                                    // Each MAC is kept once. The exclusion test matches MAC
                                    // prefixes case-sensitively but manufacturer prefixes
                                    // case-insensitively, and a null manufacturer is compared as
                                    // an empty string.
                                    if (!Data.Any(x => x.MACAddress == MAC) && !VirtualBoxManufacturer.Any(ex => MAC.StartsWith(ex) || (Manufacturer ?? "").StartsWith(ex, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        Data.Add(new MacInfo { MACAddress = MAC, PNPDeviceID = PNPDeviceID, Manufacturer = Manufacturer });

                                    }
                                }
                            }
                            VirtualBoxManufacturer.Clear();
                            VirtualBoxManufacturer = null;
                        }
                    }

                    // result holds adapters whose PNPDeviceID begins with "pci\" in any case;
                    // result2 holds adapters with a known manufacturer not containing "microsoft".
                    // PCI adapters win whenever there is at least one, so one PCI NIC plus one USB
                    // adapter from another vendor yields only the PCI NIC's MAC.
                    var result = Data.Where(x => x.PNPDeviceID != null && x.PNPDeviceID.ToLower().StartsWith("pci\\")).ToList();
                    var result2 = Data.Where(x => x.Manufacturer != null && !x.Manufacturer.ToLower().Contains("microsoft")).ToList();

                    List<MacInfo> FinalResult = result.Count > 0 ? result : result2;

                    foreach (var Info in FinalResult)
                    {
                        data.Add(Info.MACAddress.ToLower());
                    }

                    // This fallback is neither deduplicated nor filtered, so the same MAC can
                    // appear once per configuration entry.
                    if (FinalResult.Count == 0)
                    {
                        query = new ObjectQuery("SELECT * from Win32_NetworkAdapterConfiguration");

                        using (var searcher = new ManagementObjectSearcher(scope, query))
                        {
                            using (ManagementObjectCollection queryCollection = searcher.Get())
                            {
                                foreach (ManagementBaseObject m in queryCollection)
                                {
                                    string MAC = m["MacAddress"]?.ToString();
                                    if (!String.IsNullOrEmpty(MAC))
                                    {
                                        data.Add(MAC);
                                    }
                                }
                            }
                        }
                        query = null;
                    }

                    FinalResult.Clear();
                    FinalResult = null;
                    result2.Clear();
                    result2 = null;
                    result.Clear();
                    result = null;
                    query = null;
                }

                options = null;
                scope = null;
                Data.Clear(); Data = null;
                AVLog.Log(LogSource.DeviceInfoCollector, "[MAC][complete][OK]", true);
            }
            catch (Exception s)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "[MAC][exception]", false);
                FileLogger.LogMessage(s.Message, false);
                FileLogger.LogMessage(s.StackTrace, false);
            }

            return data;
        }

        /// <summary>
        /// Posts the payload stored in the DeviceInfo singleton, not freshly collected data, so
        /// calling this before SetData sends whatever was stored earlier. The agent info travels as
        /// a string value inside the request object. Only a successful response triggers the
        /// encrypted save; a failure is logged and nothing is written.
        /// </summary>
        public void Send()
        {
            AVLog.Log(LogSource.DeviceInfoCollector, "[Send][start]", true);
            try
            {
                string JsonData = DeviceInfo.GetInstance().GetData();

                JObject RequestBody = new JObject { { "request", "deviceinfo-push" }, { "agentinfo", JsonData } };

                var res = new APIClient(SettingsProvider.GetInstance().GetSetting("defaultapibaseaddress")).Call(RequestBody);

                if (res.Success)
                {
                    AVLog.Log(LogSource.DeviceInfoCollector, "[Send][complete][ok]", false);
                    File_Write_AllText(JsonData);
                }
                else
                {
                    AVLog.Log(LogSource.DeviceInfoCollector, "[Send][complete][fail]", false);
                }
                RequestBody = null;
            }
            catch (Exception s)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "[Send][exception]", false);
                FileLogger.LogMessage(s.Message, false);
                FileLogger.LogMessage(s.StackTrace, false);
            }
        }

        /// <summary>
        /// Rebuilds the same request object that Send posted and overwrites deviceinfo.dat in the
        /// install directory with its encrypted text. Errors are logged and not rethrown, so a
        /// failed save does not change the outcome of the send.
        /// </summary>
        private void File_Write_AllText(string JsonData)
        {
            try
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "[Compress]", true);

                JObject Data = new JObject { { "request", "deviceinfo-push" }, { "agentinfo", JsonData } };
                string Path = System.IO.Path.Combine(AgentPaths.GetInstallDirectory(), "deviceinfo.dat");
                File.WriteAllText(Path, Crypto.Encrypt(Data.ToString()));
                Data = null;

                AVLog.Log(LogSource.DeviceInfoCollector, "Data saved in:" + Path + "...[OK]", true);
            }
            catch (Exception s)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "[Compress]...[exception]", false);
                FileLogger.LogMessage(s.Message, false);
                FileLogger.LogMessage(s.StackTrace, false);
            }
        }
    }
}
