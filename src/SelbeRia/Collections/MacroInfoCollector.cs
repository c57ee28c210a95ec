/*
 * Scans the folders named in the macroscanfolders setting for Office Open XML documents and
 * uploads each one's path, SHA-256 hash and whether it contains a VBA project. Collect starts
 * ThreadCollection on a background thread, which splits the setting into folders, walks each
 * folder recursively, keeps files whose extension is in Extensions and calls HasMacros on each.
 * All documents go out in one macroinfo-push request, and the finally block reports the Macro
 * collection as finished to the Scheduler.
 */
using App.Hashing;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Uploads the Office Open XML documents of the scan folders and whether they hold macros
    /// </summary>
    public class MacroInfoCollector
    {
        /// <summary>
        /// Compared case-insensitively, so a file ending in .DOCM matches .docm; the entries
        /// include the leading dot because Path.GetExtension returns it.
        /// </summary>
        private static readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".docx", ".docm", ".dotm", ".xlsx", ".xlsm", ".xltm", ".xlam", ".pptx", ".pptm", ".potm", ".ppam"
        };

        private Thread thread;

        public MacroInfoCollector()
        {
        }

        public void Collect()
        {
            thread = new Thread(ThreadCollection);
            thread.Name = "MacroInfoCollector";
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Opens the document as a zip archive and looks for an entry whose file name, ignoring its
        /// folder, is vbaProject.bin. Any failure to open, such as a file that is not a zip or is
        /// locked, yields false, so unreadable documents are reported as having no macros.
        /// </summary>
        private static bool HasMacros(string path)
        {
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    return zip.Entries.Any(e => e.Name.Equals("vbaProject.bin", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch
            {
                return false;
            }
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.MacroInfoCollector, "Collection started", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.MacroInfoCollector, "Device guid is empty", false);
                    return;
                }

                // Splits on semicolons, trims and expands environment variables; the setting "A;
                // ;B" gives "A", "" and "B", and the empty folder then fails Directory.Exists and
                // is logged as not found.
                string[] folders = (SettingsProvider.GetInstance().GetSetting("macroscanfolders") ?? "")
                    .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(f => Environment.ExpandEnvironmentVariables(f.Trim())).ToArray();
                if (folders.Length == 0)
                {
                    AVLog.Log(LogSource.MacroInfoCollector, "No macro scan folders set", false);
                    return;
                }

                JArray documents = new JArray();
                // Unlike GenericArtifactsCollector, AttributesToSkip keeps its default here, so
                // hidden and system files are not scanned.
                EnumerationOptions options = new EnumerationOptions() { RecurseSubdirectories = true, IgnoreInaccessible = true };
                foreach (string folder in folders)
                {
                    if (!Directory.Exists(folder))
                    {
                        AVLog.Log(LogSource.MacroInfoCollector, "Folder not found: " + folder, false);
                        continue;
                    }
                    foreach (string file in Directory.EnumerateFiles(folder, "*", options))
                    {
                        if (!Extensions.Contains(Path.GetExtension(file)))
                        {
                            continue;
                        }
                        JObject document = new JObject();
                        document.Add("path", file);
                        // An exception while hashing any file leaves both loops for the outer
                        // catch, so nothing is uploaded in that run.
                        document.Add("sha256", FileHashes.ComputeSha256Hash(file));
                        document.Add("has_macros", HasMacros(file));
                        documents.Add(document);
                    }
                }

                // Sent even when no document was found, as long as at least one folder was
                // configured.
                JObject request = new JObject();
                request.Add("Action", "macroinfo-push");
                request.Add("guid", guid);
                request.Add("documents", documents);

                ApiResult result = new APIClient(SettingsProvider.GetInstance().GetSetting(SettingName.APIServerBaseUrl)).Call(request);
                if (result.Success)
                {
                    AVLog.Log(LogSource.MacroInfoCollector, "Sent " + documents.Count + " documents", false);
                }
                else
                {
                    AVLog.Log(LogSource.MacroInfoCollector, "Failed to send documents: " + (result.Result ?? result.Raw), false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.MacroInfoCollector, "Collection failed", false);
                AVLog.Log(LogSource.MacroInfoCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.MacroInfoCollector, ex.StackTrace ?? "", false);
            }
            finally
            {
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Macro);
                AVLog.Log(LogSource.MacroInfoCollector, "Collection finished", true);
            }
        }
    }
}
