/*
 * Holds device details with no behaviour of their own. DeviceInfoData carries host, network,
 * operating system, user and port data, with the domain in a nested DomainInfoData. MacInfo pairs
 * a MAC address with an adapter's device ID and manufacturer.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SelbeRia
{
    public class DeviceInfoData
    {
        public string Hostname { get; set; }
        public DomainInfoData DomainInfo { get; set; }
        public string IP { get; set; }
        /// <summary>
        /// The full list is kept as a raw JArray, while MACAddress holds a single address as text.
        /// </summary>
        public JArray MACList { get; set; }
        public string MACAddress { get; set; }
        public string OS { get; set; }
        public string UserName { get; set; }
        public List<int> Ports { get; set; }
        public string ExternalIp { get; set; }
    }

    public class DomainInfoData
    {
        public string DomainName { get; set; }
    }

    public class MacInfo
    {
        public string MACAddress { get; set; }
        public string PNPDeviceID { get; set; }
        public string Manufacturer { get; set; }
    }
}
