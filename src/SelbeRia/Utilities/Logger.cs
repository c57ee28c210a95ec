/*
 * Keeps a single process-wide log at the top level of the agent backup directory. Callers append
 * formatted lines to a shared buffer under a lock. A background thread started by the static
 * constructor wakes about once a second, re-reads the debug flag from a file in the install
 * directory, and appends the buffer to a file named from the current date. When that name changes,
 * every file at the top level of the backup directory matching neither today's nor yesterday's
 * name is deleted; subdirectories are not touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;

namespace BackgroundLogging
{
    static class FileLogger
    {
        static object obj;
        static string currentLogFile = null;

        /// <summary>
        /// Written by the background thread under the lock but read by Append without it. It starts
        /// false, so debug-only messages sent before the first poll are dropped.
        /// </summary>
        static bool isDebug;

        static StringBuilder sb;
        static Thread t;

        /// <summary>
        /// Old files are purged before the thread exists, so the purge cannot delete a file the
        /// thread is writing.
        /// </summary>
        static FileLogger()
        {
            PurgeOldFiles(AgentStorage.AgentPaths.GetBackupDirectory());

            obj = new object();

            sb = new StringBuilder();

            t = new Thread(ThreadFunc);
            t.IsBackground = true;
            t.Start();
        }

        static void ThreadFunc()
        {
            while (true)
            {                
                try
                {
                    CheckIfDebug();
                    Flush();
                }
                catch
                {

                }

                // A failed cycle is skipped, not retried early.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// A null section leaves out the section and its separator; the rest of the prefix comes
        /// from the time and the table strings.
        /// </summary>
        public static void Append(string section, string message, bool onlyIfDebug)
        {
            if (onlyIfDebug && isDebug == false)
            {
                return;
            }

            string line = StringResources.StringTable.GetString(-1966439627 ^ -1966431765) + DateTime.Now.ToString(StringResources.StringTable.GetString(unchecked(1908188036 + 723909973) ^ -1662876691)) + StringResources.StringTable.GetString(-593073158 ^ -593082120);
            if (section != null)
            {
                line = line + section + StringResources.StringTable.GetString(304277257 ^ 304268291);
            }

            line = line + message;

            lock (obj)
            {
                sb.Append(line);
            }
        }        

        /// <summary>
        /// Debug-only: writes nothing unless the flag file enables debug mode.
        /// </summary>
        public static void LogPrefixed(string section, string message)
        {
            Append(section, message, true);
        }        

        public static void LogMessage(string message, bool onlyIfDebug)
        {
            Append(null, message, onlyIfDebug);
        }

        /// <summary>
        /// Skips the debug check.
        /// </summary>
        public static void LogAlways(string message)
        {
            Append(null, message, false);
        }

        static string GetLogFileName()
        {
            return DateTime.Now.ToString(StringResources.StringTable.GetString(111102625 ^ 111110247)) + StringResources.StringTable.GetString(~-646626724 ^ 646621743);
        }      

        static void Flush()
        {
            string line = null;

            lock (obj)
            {
                line = sb.ToString();
                sb.Clear();
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            string fileName = GetLogFileName();

            List<string> allFiles = new List<string>();
            allFiles.Add(fileName);

            // The loop runs once (day = -1), so only yesterday's name joins today's in the keep
            // list, against six earlier days in LogWriter.
            for (int i = 0; i < 1; i++)
            {
                var day = -1 * (i + 1);
                allFiles.Add(DateTime.Now.AddDays(day).ToString(StringResources.StringTable.GetString(-(-86360034) ^ 86351140)) + StringResources.StringTable.GetString(-(428230546) ^ -428232734));
            }

            if (!string.IsNullOrEmpty(currentLogFile) && currentLogFile != fileName)
            {
                var backupDirectory = new DirectoryInfo(AgentStorage.AgentPaths.GetBackupDirectory());
                // This is the shared backup directory, so once the name changes, any other file at
                // its top level with a non-matching name is deleted too.
                foreach (var file in backupDirectory.GetFiles())
                {
                    if (!allFiles.Contains(file.Name))
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {

                        }
                    }
                }

                currentLogFile = fileName;
            }
            else
            {
                currentLogFile = fileName;
            }

            string backupFile = Path.Combine(AgentStorage.AgentPaths.GetBackupDirectory(), currentLogFile);

            try
            {
                // A failed append loses this batch.
                File.AppendAllText(backupFile, line);
            }
            catch
            {

            }

            allFiles.Clear();
            allFiles = null;
        }

        /// <summary>
        /// Unlike LogWriter's check, an attached debugger does not turn debug mode on. Only the
        /// flag file's trimmed, lowercased contents matching the table string do that, and errors
        /// leave it false.
        /// </summary>
        static void CheckIfDebug()
        {
            bool debug = false;

            try
            {
                string path = Path.Combine(AgentStorage.AgentPaths.GetInstallDirectory(), StringResources.StringTable.GetString(unchecked(889471991 - -1791904260) ^ -1613582615));

                debug = File.Exists(path) && File.ReadAllText(path).Trim().ToLower() == StringResources.StringTable.GetString(unchecked(-(-1711035797)) ^ 1711044285);
            }
            catch
            {

            }

            lock (obj)
            {
                isDebug = debug;
            }
        }

        /// <summary>
        /// One try wraps the loop, so the first failed deletion ends the purge.
        /// </summary>
        static void PurgeOldFiles(string logPath)
        {
            try
            {
                var allFiles = Directory.GetFiles(logPath);
                var oldestDate = DateTime.Now.AddDays(-2);

                foreach (var file in allFiles)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.CreationTime < oldestDate)
                    {
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
