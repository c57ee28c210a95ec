/*
 * Runs sigcheck.exe from the install directory on a file and keeps selected fields of its CSV
 * output. Results are held in a JSON cache keyed by the file's SHA-256 and saved to
 * SigCheckCache.json under the temp Config folder. GetSigcheckResultFromCache is the entry point:
 * it gets the file's hash and returns a cached entry when one exists. On a miss it calls
 * GetSigcheckInfo, which runs ExecSigCheckViaCmd and pairs the header line with the first value
 * line. The new result is then added to the cache and the whole cache file is rewritten. The cache
 * is loaded from disk when the class's static fields are first initialised.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using AgentStorage;
using App.Hashing;

namespace SelbeRia.Helpers
{
    public static class SigCheckHelper
    {
        /// <summary>
        /// Only columns whose header name is in this list are copied into a result, and matching is
        /// exact and case-sensitive.
        /// </summary>
        private static string[] StandardSignatureProperties = new string[] {
            "Catalog",
            "Publisher",
            "Company",
            "Description",
            "Product",
            "Prod version",
            "File version",
            "MachineType",
            "Signing date",
            "Verified",
            "CDHash",
            "Signers",
            "Algorithm",
            "Thumbprint",
            "Valid from",
            "Valid to",
            "Serial Number",
            "Issuer",
            "Subject Name",
            "Country",
            "State",
            "Locality",
            "Version",
            "Subject Alt Name"
        };

        static string sigCheckPath = Path.Combine(AgentPaths.GetInstallDirectory(), "sigcheck.exe");

        static string sigCheckResultsPath = Path.Combine(AgentPaths.GetTempDirectory(), "Config", "SigCheckCache.json");

        /// <summary>
        /// Maps a file path to its SHA-256 for the life of the process. A stored hash is reused
        /// without re-reading the file, so a file that changes after its first lookup keeps its
        /// first hash.
        /// </summary>
        static Dictionary<string, string> fileSHA256Cache = new Dictionary<string, string>();

        /// <summary>
        /// Must stay below sigCheckResultsPath, because static initialisers run in textual order.
        /// If the file is missing or unreadable, this is an empty object; if the file holds JSON
        /// that is not an object, it is null.
        /// </summary>
        public static JObject jSigcheckResultCache = SigCheckHelper.LoadSigCheckResultsCache(sigCheckResultsPath);

        private static JObject LoadSigCheckResultsCache(string filePath)
        {
            JObject result = new JObject();

            try
            {
                AVLog.Log(LogSource.SigCheck, $"Load Sigcheck results cache start.", true);

                if (File.Exists(filePath))
                {
                    result = JsonConvert.DeserializeObject(File.ReadAllText(filePath)) as JObject;
                }

                AVLog.Log(LogSource.SigCheck, $"Load Sigcheck results cache success.", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, $"Load Sigcheck results cache fail.", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }

            return result;
        }

        private static void SaveSigCheckResultsCache()
        {
            try
            {
                AVLog.Log(LogSource.SigCheck, $"Save Sigcheck results start.", true);

                // Creates the Config folder on the first save.
                if (!Directory.Exists(Path.GetDirectoryName(sigCheckResultsPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(sigCheckResultsPath));
                }

                // The entire cache is rewritten on every save.
                File.WriteAllText(sigCheckResultsPath, jSigcheckResultCache.ToString());

                AVLog.Log(LogSource.SigCheck, $"Save Sigcheck results success. {sigCheckResultsPath}", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, $"Save Sigcheck results fail.", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }
        }

        private static List<string> ExecSigCheckViaCmd(string filePath)
        {
            List<string> result = new List<string>();

            try
            {
                AVLog.Log(LogSource.SigCheck, $"ExecSigCheckViaCmd, FilePath: {filePath}, start.", true);

                var psi = new ProcessStartInfo(sigCheckPath);

                // Quotes are removed from the path so that it can be wrapped in one pair of quotes
                // as a single argument.
                string argPath = (filePath ?? "").Replace("\"", "");

                // -c asks for CSV output, which GetSigcheckInfo parses as a header line followed
                // by a value line.
                string pargs = "-accepteula -nobanner -q -r -c -h -e \"" + argPath + "\"";

                psi.Arguments = pargs ?? "";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;

                var proc = Process.Start(psi);

                // Stdout is read to its end before waiting, so the child process cannot stall on a
                // full output pipe.
                while (!proc.StandardOutput.EndOfStream)
                {
                    var line = proc.StandardOutput.ReadLine();
                    result.Add(line);

                    Console.WriteLine(line);
                }

                // If the process is still running 5000 ms after its output ends, it is killed, and
                // the lines already read are still returned.
                if (!proc.WaitForExit(5000))
                {
                    proc.Kill();
                }

                proc.Dispose();
                proc = null;

                AVLog.Log(LogSource.SigCheck, $"ExecSigCheckViaCmd, FilePath: {filePath}, sucess.", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, $"ExecSigCheckViaCmd, FilePath: {filePath}, fail.", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }

            // On failure, the lines read so far are returned, which may be none.
            return result;
        }

        private static JObject GetSigcheckInfo(string filePath)
        {
            JObject result = null;

            try
            {
                AVLog.Log(LogSource.SigCheck, $"GetSigcheckInfo, FilePath: {filePath}, start.", true);

                var lines = ExecSigCheckViaCmd(filePath);

                // CachedTime holds the local time at which the entry was built.
                result = new JObject() { { "CachedTime", DateTime.Now } };

                // a comma outside quotes: a quoted value such as a company name may hold commas
                string separator = ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)";
                // With fewer than two output lines, or fewer values than names, the indexing
                // throws and the catch returns null.
                var names = Regex.Split(lines[0], separator);
                var values = Regex.Split(lines[1], separator);

                // For example, the header Path,Verified,Publisher with values
                // "c:\a.exe","Signed","x, y" gives Verified=Signed and Publisher=x, y. Path is
                // dropped because it is not in the list.
                for (int i = 0; i < names.Length; i++)
                {
                    if(StandardSignatureProperties.Contains(names[i]))
                    {
                        // Quotes are stripped from values only; names must match exactly as they
                        // appear in the header.
                        result.Add(names[i], values[i].Replace("\"", ""));
                    }
                }

                lines.Clear();
                lines = null;

                AVLog.Log(LogSource.SigCheck, $"GetSigcheckInfo, FilePath: {filePath}, success.", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, $"GetSigcheckInfo, FilePath: {filePath}, fail.", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);

                result = null;
            }

            return result;
        }

        public static JObject GetSigcheckResultFromCache(string filePath)
        {
            JObject result = null;

            try
            {
                AVLog.Log(LogSource.SigCheck, $"GetSigcheckResultFromCache, FilePath: {filePath}, success.", true);

                string sHash = null;

                if (jSigcheckResultCache != null)
                {
                    fileSHA256Cache.TryGetValue(filePath, out sHash);

                    if(String.IsNullOrEmpty(sHash))
                    {
                        // A failed hash returns null. The null is stored, and the empty check
                        // makes it be recomputed on the next call.
                        sHash = FileHashes.ComputeSha256Hash(filePath);
                        fileSHA256Cache[filePath] = sHash;
                    }

                    // Indexing a JObject with a null key throws, so a file that cannot be hashed
                    // ends in the catch with a null result.
                    var jtToken = jSigcheckResultCache[sHash];

                    if (jtToken != null && jtToken is JObject)
                    {
                        result = jtToken as JObject;
                    }

                    jtToken = null;
                }

                // On a miss, sigcheck runs. A non-null result is stored under the hash and saved
                // to disk, while a failed run is not cached and is retried on the next call.
                if(result == null)
                {
                    result = GetSigcheckInfo(filePath);
                    if (result != null)
                    {
                        jSigcheckResultCache.Add(sHash, result);
                        SaveSigCheckResultsCache();
                    }
                }

                AVLog.Log(LogSource.SigCheck, $"GetSigcheckResultFromCache, FilePath: {filePath}, success.", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, $"GetSigcheckResultFromCache, FilePath: {filePath}, fail.", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }

            // Null means no cached entry was found and sigcheck produced no result, or an
            // exception occurred.
            return result;
        }
    }
}
