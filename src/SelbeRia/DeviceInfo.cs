/*
 * Keeps the most recently supplied DeviceInfoData in a static field and turns it into a JSON
 * string for the server, adding the device GUID from the settings provider and an asset tag read
 * from a text file in the install directory. Callers get the lazily created singleton, call
 * SetData to store a snapshot, then call GetData or the single-value getters. Exceptions raised
 * while building the JSON or reading the asset tag are logged, not thrown.
 */
using AgentStorage;
using BackgroundLogging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;

namespace SelbeRia
{
    public class DeviceInfo
    {
        private static DeviceInfo instance;
        /// <summary>
        /// Static, so the snapshot is shared by every DeviceInfo instance, not only the singleton.
        /// </summary>
        private static DeviceInfoData deviceInfoData;

        public static DeviceInfo GetInstance()
        {
            if (instance == null)
            {
                instance = new DeviceInfo();
            }
            return instance;
        }

        /// <summary>
        /// A null argument is ignored, so the previous snapshot stays in place.
        /// </summary>
        public void SetData(DeviceInfoData newData)
        {
            if (newData != null)
            {
                deviceInfoData = newData;
            }
        }

        public string GetData()
        {
            AVLog.Log(LogSource.DeviceInfoCollector, "Getting Data To Send To Server", true);
            // Created before the try block, so if an exception occurs the properties added up to
            // that point are still returned.
            JObject data = new JObject();
            try
            {
                // Adding Host Name
                data.Add("hostname", deviceInfoData?.Hostname ?? "");

                // Adding IP Address
                data.Add("ip_address", deviceInfoData?.IP ?? "");

                // Adding MAC List
                data.Add("mac_address", deviceInfoData?.MACList);

                // Adding MAC Address
                data.Add("MacAddress", deviceInfoData?.MACAddress ?? "");

                // Adding OS
                data.Add("os", deviceInfoData?.OS ?? "");

                // Adding User Name Already Logged In PC
                data.Add("username", deviceInfoData?.UserName ?? "");

                // Adding External IP Address
                data.Add("external_ip", deviceInfoData?.ExternalIp ?? "");

                // Adding Device ID
                data.Add("device_guid", SettingsProvider.GetInstance().GetDeviceGuid());

                // Adding Asset Tag
                data.Add("asset_tag", GetAssetTag());

                // Adding Ports
                JArray ports = new JArray();
                // With no snapshot, or null or empty Ports, the result still carries "ports": [].
                if (deviceInfoData != null && deviceInfoData.Ports != null && deviceInfoData.Ports.Count > 0)
                {
                    foreach (int port in deviceInfoData.Ports)
                    {
                        ports.Add(port);
                    }
                }
                // The JArray constructor copies the items, so clearing the local array on the next
                // line does not empty the one already added.
                data.Add("ports", new JArray(ports));
                ports.Clear();
                ports = null;
                AVLog.Log(LogSource.DeviceInfoCollector, "Data To Send " + data.ToString(Newtonsoft.Json.Formatting.None), true);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "Exception happened", false);
                FileLogger.LogMessage(e.Message, false);
                FileLogger.LogMessage(e.StackTrace, false);
            }
            // Returns indented JSON, while the log line above writes it unindented.
            return data.ToString();
        }

        /// <summary>
        /// Returns the file's text trimmed and lower-cased, so " ABC-12\n" becomes "abc-12". A
        /// missing, unreadable or blank file gives "not available". Null is returned only if
        /// building the path throws.
        /// </summary>
        private string GetAssetTag()
        {
            string assetTag = null;
            try
            {
                string path = Path.Combine(AgentPaths.GetInstallDirectory(), "AssetTag.txt");
                string assetTagFromFile = null;
                try
                {
                    // Read errors are swallowed here so they fall through to "not available"
                    // instead of being logged.
                    assetTagFromFile = File.ReadAllText(path);
                }
                catch { }

                if (!string.IsNullOrWhiteSpace(assetTagFromFile))
                {
                    assetTag = assetTagFromFile.Trim().ToLower();
                }
                else
                {
                    assetTag = "not available";
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "Exception happened", false);
                FileLogger.LogMessage(e.Message, false);
                FileLogger.LogMessage(e.StackTrace, false);
            }
            return assetTag;
        }

        /// <summary>
        /// Before any SetData call this and the other getters return null, whereas GetData
        /// substitutes an empty string.
        /// </summary>
        public string GetIPAddress()
        {
            string ip = null;
            if (deviceInfoData != null)
            {
                ip = deviceInfoData.IP;
            }
            return ip;
        }

        public string GetMACAddress()
        {
            string mac = null;
            if (deviceInfoData != null)
            {
                mac = deviceInfoData.MACAddress;
            }
            return mac;
        }    

        public string GetExternalIPAddress()
        {
            string ext_ip = null;
            if (deviceInfoData != null)
            {
                ext_ip = deviceInfoData.ExternalIp;
            }
            return ext_ip;
        }

        public string GetHostname()
        {
            string hostname = null;
            if (deviceInfoData != null)
            {
                hostname = deviceInfoData.Hostname;
            }
            return hostname;
        }

    }
}
