/*
 * Saves, overrides and restores the IPv4 DNS server list of each active Wi-Fi or Ethernet adapter
 * through WMI Win32_NetworkAdapterConfiguration. Backup writes each adapter's current servers into
 * dns_backup.json in the install directory. SetDNS applies a given list, and RestoreDNS reads the
 * saved lists back and applies them. Both skip adapters whose current list already equals the
 * target in the same order. Both also toggle the static setting only after SetDnsOrder reports 0
 * or 1. Backup must run before SetDNS for RestoreDNS to get the earlier servers back.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using AgentStorage;
using BackgroundLogging;

namespace SelbeRia
{
    public static class DNSHelper
    {
        public static void Backup() {
            try
            {
                var netinterfaces = GetNetworkInterfaces();
                string path = Path.Combine(AgentPaths.GetInstallDirectory(), "dns_backup.json");
                string content = null;
                if (!File.Exists(path))
                {
                    // A missing file is seeded with an empty interfaces object, so the parse and
                    // the interfaces lookup below have something to work on.
                    File.WriteAllText(path, "{\"interfaces\":{}}");
                }
                content = File.ReadAllText(path);
                JObject jsonObj = null;
                if (!string.IsNullOrWhiteSpace(content))
                {
                    jsonObj = JObject.Parse(content);
                }

                foreach (var ni in netinterfaces)
                {
                    // Example: an id of {12AB-34CD} becomes the key 12ab34cd. RestoreDNS builds
                    // keys the same way, so the two must stay in step.
                    var key = ni.Id.Replace("{", "").Replace("}", "").Replace("-","").ToLower();

                    JObject _root = (JObject)jsonObj["interfaces"];
                    if (_root != null)
                    {
                        // An existing entry is kept as it is, so only an adapter's first backup is
                        // stored and later backups, even after SetDNS, do not overwrite it.
                        JArray _dns = (JArray)(_root[key]);
                        if (_dns == null)
                        {
                            // the key does not exists, add only dns https://learn.microsoft.com/en-gb/dotnet/api/system.net.networkinformation.ipaddressinformationcollection.dnsaddresses?view=net-8.0#system-net-networkinformation-ipaddressinformationcollection-dnsaddresses
                            // Loopback and Any are special network addresses: https://learn.microsoft.com/en-gb/dotnet/api/system.net.ipaddress.loopback?view=net-8.0
                            _dns = new JArray();
                            foreach (var dns in ni.GetIPProperties().DnsAddresses.Where(x=>(
                                x!= IPAddress.Any && // network number is zero
                                x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && // IP addresses only
                                IPAddress.IsLoopback(x) == false // not loopback address
                                )))
                            {
                                _dns.Add(dns.ToString());
                            }
                        }
                        (jsonObj["interfaces"] as JObject).Remove(key);
                        (jsonObj["interfaces"] as JObject).Add(key, _dns);
                    }
                }
                File.WriteAllText(path, jsonObj.ToString());
                FileLogger.LogMessage("DNS configuration backup.", false);
            }
            catch(Exception _ex)
            {
                // Any failure, including a malformed file, is only logged, and the file is left
                // unwritten.
                FileLogger.LogMessage(_ex.Message, false);
            }
        }

        private static List<NetworkInterface> GetNetworkInterfaces()
        {
            // Keeps only adapters that are up, Wi-Fi or Ethernet, and have at least one IPv4
            // gateway; no other adapter is backed up, changed or restored.
            return NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up && ( 
                x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || 
                x.NetworkInterfaceType == NetworkInterfaceType.Ethernet) &&
                x.GetIPProperties().GatewayAddresses.Any(y => y.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ).ToList();
        }

        public static void SetDNS(string[] dnsValues, string reason)
        {
            try
            {
                foreach (NetworkInterface nic in GetNetworkInterfaces())
                {
                    // Adapters already showing exactly dnsValues in this order are skipped, so
                    // they get no toggle and no log line.
                    if( SetDNS_DoWeHaveToUpdate(nic, dnsValues) == false) { continue; }
                    try
                    {
                        ManagementObjectSearcher query = new ManagementObjectSearcher(
                            "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID = '" + EscapeWql(nic.Id) + "'");
                        foreach (ManagementObject mo in query.Get())
                        {
                            // SetDnsOrder runs its own query for the same id and returns
                            // UInt32.MaxValue when no object accepts the call, which fails the
                            // 0-or-1 check below.
                            var uDNSOrderResult = SetDnsOrder(nic.Id, dnsValues);

                            if (uDNSOrderResult == 0 || uDNSOrderResult == 1)
                            {
                                // A one-second pause follows each call, so the caller blocks about
                                // two seconds per updated adapter.
                                mo.InvokeMethod("DisableStatic", null);
                                Thread.Sleep(1000);
                                mo.InvokeMethod("EnableStatic", null);
                                Thread.Sleep(1000);
                                FileLogger.LogMessage($"Set DNS({reason}) on {nic.Id} to {String.Join(";", dnsValues)} .", false);
                            }
                        }
                    }
                    catch(Exception _ex)
                    {
                        // A WMI failure on one adapter is logged here, and the loop moves on to
                        // the next adapter.
                        FileLogger.LogMessage(_ex.Message, false);
                    }
                }
            }
            catch(Exception _ex)
            {
                FileLogger.LogMessage(_ex.Message, false);
            }
        }
        public static UInt32 SetDnsOrder(string id, string[] dnsValues)
        {
            // Stays MaxValue if the query finds nothing or no object has SetDNSServerSearchOrder;
            // with several matches the last result wins.
            UInt32 returnValue = UInt32.MaxValue;

            var managementObjects = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID = '" + EscapeWql(id) + "'").Get();
            foreach (ManagementObject managementObject in managementObjects)
            {
                var _parameters = managementObject.GetMethodParameters("SetDNSServerSearchOrder");
                if (_parameters != null)
                {
                    _parameters["DNSServerSearchOrder"] = dnsValues;
                    returnValue = (UInt32)(managementObject.InvokeMethod("SetDNSServerSearchOrder", _parameters, null))["ReturnValue"];
                }
            }

            return returnValue;
        }
        public static void RestoreDNS()
        {
            try
            {
                var netinterfaces = GetNetworkInterfaces();
                JObject jsonObj = null;
                string path = Path.Combine(AgentPaths.GetInstallDirectory(), "dns_backup.json");
                if (File.Exists(path)) {
                    jsonObj = JObject.Parse(File.ReadAllText(path));
                }
                foreach (var ni in netinterfaces)
                {
                    var key = ni.Id.Replace("{", "").Replace("}", "").Replace("-","").ToLower();
                    // Without the file, or with a null interfaces token, nothing is restored;
                    // adapters with no saved key are skipped too.
                    if (jsonObj != null && jsonObj["interfaces"].Type != JTokenType.Null)
                    {
                        var _values = (JArray)jsonObj["interfaces"][key];
                        if (_values == null)
                        {
                            continue;
                        }
                        var dns_list = new List<string>();
                        foreach (var _value in _values) {
                            // Only string tokens are kept, so other entries are dropped before the
                            // list is compared and applied.
                            if (_value.Type == JTokenType.String) {
                                dns_list.Add(_value.ToString());
                            }
                        }

                        // check if we have to update
                        if (SetDNS_DoWeHaveToUpdate(ni, dns_list.ToArray()))
                        {
                            var query = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID = '" + EscapeWql(ni.Id) + "'");
                            foreach (ManagementObject mo in query.Get())
                            {
                                var uDNSOrderResult = SetDnsOrder(ni.Id, dns_list.ToArray());
                                if (uDNSOrderResult == 0 || uDNSOrderResult == 1)
                                {
                                    mo.InvokeMethod("DisableStatic", null);
                                    // The pauses here are 100 ms, against 1000 ms in SetDNS.
                                    Thread.Sleep(100);
                                    mo.InvokeMethod("EnableStatic", null);
                                    Thread.Sleep(100);
                                    FileLogger.LogMessage($"Restore DNS Configuration on {ni.Id} : {String.Join(";", dns_list)}", false);
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception _ex)
            {
                FileLogger.LogMessage(_ex.Message, false);
            }
        }


        private static bool SetDNS_DoWeHaveToUpdate(NetworkInterface a, string[] d) {
            bool setDns_HaveToUpdate = false;
            var dns_v = a.GetIPProperties().DnsAddresses.Where(x => x != IPAddress.Any && x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(x)).Select(x => x.ToString()).ToList().ToArray();
            // if length does not match -> we have to update
            if (d.Length != dns_v.Length) { return true; }
            // length is equal but we might have different order
            for(int i=0; i < d.Length; i++) {
                if (d[i] != dns_v[i]) { return true; }
            }
            return setDns_HaveToUpdate;
        }

        private static string EscapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added before a
            // quote is not doubled again; a'b becomes a\'b.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
