// Stand-in for the WMI providers of root\cimv2: answers WQL `SELECT props FROM Class [WHERE Prop = 'v' | Prop LIKE '%v%']`
// from this Linux machine (/etc/os-release, /sys/class/net, /proc). Network adapter configuration methods never touch
// the system: they record the DNS list per interface in the JSON state file {"<interface>":["1.1.1.1",...]} at
// $WMI_STANDIN_STATE (default <temp>/wmi-standin-state.json).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal static class LocalMachine
    {
        private static readonly Regex Wql = new Regex(
            @"^\s*select\s+(?<props>.+?)\s+from\s+(?<class>\w+)(\s+where\s+(?<prop>\w+)\s*(?<op>=|like)\s*'(?<value>(\\.|[^'\\])*)')?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly object StateLock = new object();

        internal static List<ManagementObject> Query(string wql)
        {
            Match m = Wql.Match(wql ?? "");
            if (!m.Success)
            {
                throw new ManagementException("Invalid query");
            }
            IEnumerable<ManagementObject> rows = Rows(m.Groups["class"].Value);
            if (m.Groups["prop"].Success)
            {
                string value = Regex.Escape(Regex.Replace(m.Groups["value"].Value, @"\\(.)", "$1"));
                if (m.Groups["op"].Value.Equals("like", StringComparison.OrdinalIgnoreCase))
                {
                    // Only % and _ become wildcards here; WQL LIKE also treats [ ] as a character
                    // set, which this stub matches literally.
                    value = value.Replace("%", ".*").Replace("_", ".");
                }
                Regex test = new Regex("^" + value + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string prop = m.Groups["prop"].Value;
                rows = rows.Where(r => r.Values.TryGetValue(prop, out object v) && v != null && test.IsMatch(Convert.ToString(v, CultureInfo.InvariantCulture)));
            }
            List<ManagementObject> result = rows.ToList();
            string props = m.Groups["props"].Value.Trim();
            if (props != "*")
            {
                HashSet<string> keep = new HashSet<string>(props.Split(',').Select(p => p.Trim()), StringComparer.OrdinalIgnoreCase);
                foreach (ManagementObject row in result)
                {
                    foreach (string name in row.Values.Keys.Where(k => !keep.Contains(k)).ToList())
                    {
                        row.Values.Remove(name);
                    }
                }
            }
            return result;
        }

        internal static uint Invoke(ManagementObject target, string method, ManagementBaseObject inParameters)
        {
            switch (target.ClassName + "." + method.ToLowerInvariant())
            {
                case "Win32_NetworkAdapterConfiguration.setdnsserversearchorder":
                    object dns = null;
                    if (inParameters != null)
                    {
                        inParameters.Values.TryGetValue("DNSServerSearchOrder", out dns);
                    }
                    SaveDns(target.Key, dns as string[]);
                    return 0;
                case "Win32_NetworkAdapterConfiguration.enablestatic":
                case "Win32_NetworkAdapterConfiguration.disablestatic":
                    // These report success and record nothing, unlike WMI, where EnableStatic
                    // assigns the given static addresses.
                    return 0;
            }
            throw new ManagementException("Method not found: " + target.ClassName + "." + method);
        }

        private static IEnumerable<ManagementObject> Rows(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_computersystem":
                    string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    // PartOfDomain is fixed to false in this stub, whereas WMI reports the
                    // machine's real domain membership.
                    return new[] { Row("Win32_ComputerSystem", null, "Domain", string.IsNullOrEmpty(domain) ? "WORKGROUP" : domain,
                        "PartOfDomain", false, "UserName", Environment.MachineName + "\\" + Environment.UserName) };
                case "win32_operatingsystem":
                    Dictionary<string, string> os = (ReadText("/etc/os-release") ?? "").Split('\n').Where(l => l.Contains('='))
                        .GroupBy(l => l.Substring(0, l.IndexOf('='))).ToDictionary(g => g.Key, g => g.First().Substring(g.Key.Length + 1).Trim().Trim('"'));
                    return new[] { Row("Win32_OperatingSystem", null, "Caption", os.GetValueOrDefault("PRETTY_NAME") ?? os.GetValueOrDefault("NAME") ?? "Linux") };
                case "win32_networkadapter":
                    return Interfaces().Select(i => Row("Win32_NetworkAdapter", i, "MacAddress", Mac(i),
                        "PNPDeviceID", PnpDeviceId(i), "Manufacturer", PnpDeviceId(i) == null ? "Linux" : "VEN_" + Hex(i, "vendor"))).ToList();
                case "win32_networkadapterconfiguration":
                    return Interfaces().Select(i => Row("Win32_NetworkAdapterConfiguration", i, "SettingID", i, "MacAddress", Mac(i))).ToList();
                case "win32_process":
                    return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit)).Select(Process).Where(r => r != null).ToList();
                case "win32_systemdriver":
                    // No drivers are listed here, whereas WMI on Windows returns a row for each
                    // installed system driver.
                    return new ManagementObject[0];
            }
            throw new ManagementException("Invalid class " + className);
        }

        private static ManagementObject Row(string className, string key, params object[] namesAndValues)
        {
            ManagementObject row = new ManagementObject { ClassName = className, Key = key };
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                row.Values[(string)namesAndValues[i]] = namesAndValues[i + 1];
            }
            return row;
        }

        private static ManagementObject Process(string pid)
        {
            string dir = "/proc/" + pid;
            try
            {
                string commandLine = File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').TrimEnd();
                return Row("Win32_Process", pid, "ProcessId", uint.Parse(pid), "CommandLine", commandLine.Length == 0 ? null : commandLine);
            }
            catch (Exception)
            {
                return null; // the process ended meanwhile
            }
        }

        private static List<string> Interfaces()
        {
            return Directory.GetDirectories("/sys/class/net").Select(Path.GetFileName).Where(n => n != "lo").OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        private static string Mac(string iface)
        {
            string mac = (ReadText("/sys/class/net/" + iface + "/address") ?? "").Trim().ToUpperInvariant();
            return mac.Length == 0 || mac.Trim('0', ':').Length == 0 ? null : mac;
        }

        private static string PnpDeviceId(string iface)
        {
            string device = "/sys/class/net/" + iface + "/device";
            return Directory.Exists(device)
                ? "PCI\\VEN_" + Hex(iface, "vendor") + "&DEV_" + Hex(iface, "device") + "\\" + Path.GetFileName(new DirectoryInfo(device).ResolveLinkTarget(true)?.FullName ?? iface)
                : null;
        }

        private static string Hex(string iface, string file)
        {
            string text = (ReadText("/sys/class/net/" + iface + "/device/" + file) ?? "0x0000").Trim();
            return (text.StartsWith("0x") ? text.Substring(2) : text).ToUpperInvariant();
        }

        private static string ReadText(string path) => Try(() => File.ReadAllText(path));

        private static string Try(Func<string> read)
        {
            try
            {
                return read();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string StatePath()
        {
            string path = Environment.GetEnvironmentVariable("WMI_STANDIN_STATE");
            return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "wmi-standin-state.json") : path;
        }

        private static Dictionary<string, string[]> LoadState()
        {
            lock (StateLock)
            {
                string path = StatePath();
                return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(path)) : new Dictionary<string, string[]>();
            }
        }

        // A null list resets the interface (on Windows: back to the DHCP-supplied servers).
        private static void SaveDns(string iface, string[] servers)
        {
            lock (StateLock)
            {
                Dictionary<string, string[]> state = LoadState();
                if (servers == null)
                {
                    state.Remove(iface);
                }
                else
                {
                    state[iface] = servers;
                }
                File.WriteAllText(StatePath(), JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }
}
