/*
 * Pulls this device's settings from the management API and merges them into the encrypted conf.dat
 * in the install folder. Collect runs on the caller's thread. It reads the guid, posts
 * get-settings, and parses the result as a JSON object. It then decrypts conf.dat with Crypto,
 * overwrites each received top-level key, re-encrypts and writes the file, and calls LoadConfig so
 * later setting reads see the new values. Every exception is logged and swallowed, and a failure
 * before the write leaves conf.dat unchanged.
 */
using AgentStorage;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace SelbeRia
{
    /// <summary>
    /// Fetches the device settings from the server and merges them into conf.dat
    /// </summary>
    public class SettingsCollector
    {
        public SettingsCollector()
        {
        }

        /// <summary>
        /// Runs synchronously: the Scheduler reads the settings right after it
        /// </summary>
        public void Collect()
        {
            AVLog.Log(LogSource.SettingsProvider, "SettingsCollector: collection started", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.SettingsProvider, "SettingsCollector: device guid is empty", false);
                    return;
                }

                JObject request = new JObject();
                request.Add("Action", "get-settings");
                request.Add("guid", guid);

                ApiResult result = new APIClient(SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl)).Call(request);
                JObject received = null;
                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    try
                    {
                        received = JObject.Parse(result.Result);
                    }
                    catch { }
                }

                // received is null after a failed call, a blank result, or a result that is not a
                // JSON object, such as an array. The log then shows the result, or the raw
                // response when there is no result.
                if (received == null)
                {
                    AVLog.Log(LogSource.SettingsProvider, "SettingsCollector: no settings received: " + (result.Result ?? result.Raw ?? ""), false);
                    return;
                }

                // Received keys win, the others stay
                string confPath = Path.Combine(AgentPaths.GetInstallDirectory(), "conf.dat");
                // A missing conf.dat, or text that does not decrypt or parse, throws into the
                // catch below, and nothing is written.
                JObject conf = JObject.Parse(Crypto.Decrypt(File.ReadAllText(confPath)));
                // The merge is shallow. A received key replaces its whole value, and keys that
                // were not received keep theirs. For example, conf {"a":1,"b":{"x":1}} merged with
                // {"b":{"y":2}} gives {"a":1,"b":{"y":2}}. A received null sets the key to JSON
                // null instead of removing it.
                foreach (JProperty prop in received.Properties())
                {
                    conf[prop.Name] = prop.Value;
                }
                File.WriteAllText(confPath, Crypto.Encrypt(conf.ToString(Newtonsoft.Json.Formatting.None)));
                // The reload comes after the write, so SettingsProvider serves the merged values.
                SettingsProvider.GetInstance().LoadConfig();

                AVLog.Log(LogSource.SettingsProvider, "SettingsCollector: " + received.Count + " settings merged", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SettingsProvider, "SettingsCollector: failed to collect settings", false);
                AVLog.Log(LogSource.SettingsProvider, ex.Message ?? "", false);
                AVLog.Log(LogSource.SettingsProvider, ex.StackTrace ?? "", false);
            }
        }
    }
}
