/*
 * Exposes the agent's settings, read from an encrypted conf.dat in the install directory, through
 * one process-wide JObject that is loaded when GetInstance first creates the instance. LoadConfig
 * also keeps the "di" value in step with DeviceID.dat: it writes the file from the config when the
 * file is missing, and fills a blank "di" from the file. Lookups return null when loading failed
 * or a key is absent.
 */
#region Using

using AgentStorage;
using App.Text;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Management;
using System.Security.Principal;

#endregion Using

namespace SelbeRia
{
    public class SettingsProvider
    {
        private static SettingsProvider Instance = null;
        private static JObject DeviceConfFile = null;
        /// <summary>
        /// The path is computed once, at type initialization, so the install directory must be
        /// resolvable before SettingsProvider is first used.
        /// </summary>
        private static string ConfFilePath = Path.Combine(AgentPaths.GetInstallDirectory(), "conf.dat");

        private SettingsProvider()
        {
            //call once for use
            LoadConfig();
        }

        public static SettingsProvider GetInstance()
        {
            // The first call constructs the instance, and its constructor loads the config; later
            // calls return the same object without reloading.
            if (Instance == null)
            {
                Instance = new SettingsProvider();
            }
            return Instance;
        }

        /// <summary>
        /// Get settings by key
        /// </summary>
        /// <param name="name">key name</param>
        /// <returns></returns>
        public string GetSetting(String name)
        {
            return DeviceConfFile?[name]?.ToString();
        }

        /// <summary>
        /// Load config
        /// </summary>
        public void LoadConfig()
        {
            try
            {
                // A read, decrypt or parse failure here is caught below and leaves DeviceConfFile
                // unchanged, which is null on the first load, so GetSetting then returns null for
                // every key.
                DeviceConfFile = JObject.Parse(Crypto.Decrypt(File.ReadAllText(ConfFilePath)));

                String DeviceIdPath = Path.Combine(AgentPaths.GetInstallDirectory(), "DeviceID.dat");
                if (!File.Exists(DeviceIdPath))
                {
                    if (!StringHelper.IsNullOrBlank(DeviceConfFile["di"]?.ToString()))
                    {
                        File.WriteAllText(DeviceIdPath, DeviceConfFile["di"]?.ToString());
                    }
                }
                if (StringHelper.IsNullOrBlank(DeviceConfFile["di"]?.ToString()) && File.Exists(DeviceIdPath))
                {
                    DeviceConfFile["di"] = File.ReadAllText(DeviceIdPath);
                }
            }
            catch (Exception s)
            {
                AVLog.Log(LogSource.SettingsProvider, "[ErrorLoading]", false);
                AVLog.Log(LogSource.SettingsProvider, s.Message ?? "", false);
                AVLog.Log(LogSource.SettingsProvider, s.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Get device ID
        /// </summary>
        /// <returns></returns>
        public string GetDeviceGuid()
        {
            string deviceGuid = "";

            try
            {
                // "diN" from the config takes precedence, with decrypted DeviceID.dat as the
                // fallback. If the config never loaded, this lookup throws and the method returns
                // an empty string; if the key and the file are both missing, it returns null.
                deviceGuid = DeviceConfFile["diN"]?.ToString();
                if (String.IsNullOrEmpty(deviceGuid))
                {
                    string DeviceIdPath = Path.Combine(AgentPaths.GetInstallDirectory(), "DeviceID.dat");
                    if (File.Exists(DeviceIdPath))
                    {
                        deviceGuid = Crypto.Decrypt(File.ReadAllText(DeviceIdPath));
                    }
                    DeviceIdPath = null;
                }
                AVLog.Log(LogSource.SettingsProvider, "[deviceGuid][" + deviceGuid + "][OK]", false);
            }
            catch (Exception s)
            {
                AVLog.Log(LogSource.SettingsProvider, "[deviceGuid][Exception]", false);
                AVLog.Log(LogSource.SettingsProvider, s.Message ?? "", false);
                AVLog.Log(LogSource.SettingsProvider, s.StackTrace ?? "", false);
            }
            return deviceGuid;
        }
    }
}
