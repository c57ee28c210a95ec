/*
 * Fetches the security controls for this device from the management API and applies each one of
 * type dns. Collect runs ThreadCollection on a background thread. For each control object,
 * ThreadCollection first passes the control's scheduler interval to the Scheduler, then decides
 * from active_hours whether the control is active. An active control gets DNSHelper.Backup and
 * then SetDNS with the control's dns_servers; an inactive one gets RestoreDNS. The outcome is then
 * posted as securitycontrol-status. Errors in one control are logged and the next control still
 * runs, and the finally block signals the Scheduler on every exit path.
 */
using App.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Applies the security controls (DNS servers inside active hours) received from the server
    /// </summary>
    public class SecurityControlCollector
    {
        /// <summary>
        /// Each Collect call replaces this field, and nothing waits for a previous thread.
        /// </summary>
        private Thread thread;

        public SecurityControlCollector()
        {
        }

        public void Collect()
        {
            thread = new Thread(ThreadCollection);
            thread.Name = "SecurityControlCollector";
            thread.IsBackground = true;
            thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.SecurityControlCollector, "Collection started", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.SecurityControlCollector, "Device guid is empty", false);
                    return;
                }

                APIClient api = new APIClient(SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl));
                JObject request = new JObject();
                request.Add("Action", "get-security-controls");
                request.Add("guid", guid);
                JArray controls = null;
                ApiResult result = api.Call(request);
                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    // A failed call, a blank result, or a result that is not a JSON array all
                    // leave controls null, which is logged as "No security controls".
                    try { controls = JArray.Parse(result.Result); } catch { }
                }
                if (controls == null || controls.Count == 0)
                {
                    AVLog.Log(LogSource.SecurityControlCollector, "No security controls", false);
                    return;
                }

                foreach (JObject control in controls.OfType<JObject>())
                {
                    try
                    {
                        // This runs for every control, before the type check, so unsupported
                        // controls also set the interval. When there are several controls, the
                        // last one processed sets the value. A control without a scheduler object
                        // passes null.
                        Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.SecurityControl, control.GetNestedObject("scheduler")?.GetStringValue("interval"));
                        string name = control.GetStringValue("name");
                        // Controls whose type is missing or is anything other than "dns" are
                        // skipped, and no status is sent for them.
                        if (control.GetStringValue("type") != "dns")
                        {
                            AVLog.Log(LogSource.SecurityControlCollector, "Unsupported control type for [" + name + "]", false);
                            continue;
                        }

                        // No hours: always active
                        string hours = control.GetStringValue("active_hours");
                        // A control without active_hours is active on every run.
                        bool active = hours == null || DateTime.Now.MatchInterval(hours);
                        if (active)
                        {
                            // Backup runs before SetDNS on every active run.
                            DNSHelper.Backup();
                            DNSHelper.SetDNS(control.GetStringList("dns_servers").ToArray(), name);
                        }
                        else
                        {
                            DNSHelper.RestoreDNS();
                        }
                        AVLog.Log(LogSource.SecurityControlCollector, "Control [" + name + "] active: " + active, false);

                        // A status is sent only for dns controls that got this far; active is sent
                        // as a JSON boolean.
                        JObject status = new JObject();
                        status.Add("Action", "securitycontrol-status");
                        status.Add("guid", guid);
                        status.Add("name", name);
                        status.Add("active", active);
                        ApiResult res = api.Call(status);
                        if (!res.Success)
                        {
                            AVLog.Log(LogSource.SecurityControlCollector, "Failed to report [" + name + "]: " + (res.Result ?? res.Raw), false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception for this control, including one from
                        // SetCollectionInterval, skips its status report; the loop then moves on
                        // to the next control.
                        AVLog.Log(LogSource.SecurityControlCollector, "Control failed", false);
                        AVLog.Log(LogSource.SecurityControlCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.SecurityControlCollector, ex.StackTrace ?? "", false);
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SecurityControlCollector, "Collection failed", false);
                AVLog.Log(LogSource.SecurityControlCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SecurityControlCollector, ex.StackTrace ?? "", false);
            }
            finally
            {
                // The finally block also runs after the early returns, so the Scheduler is
                // released on every path.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SecurityControl);
                AVLog.Log(LogSource.SecurityControlCollector, "Collection finished", true);
            }
        }
    }
}
