/*
 * Routes log messages from each agent component to its own buffered, file-backed writer. A static
 * constructor maps every LogSource value to a name from the string table. It then creates one
 * LogWriter per source, each with its own background thread and its own subdirectory under the
 * agent backup directory. Callers only append text to a buffer under a lock. Each writer's thread
 * polls the debug flag and flushes its buffer to a dated file about every two seconds, pruning
 * files outside its retention window when the file name changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SelbeRia
{
    public static class AVLog
    {
        /// <summary>
        /// Name per source; it is also the log subdirectory name, the file name prefix and the
        /// thread name suffix.
        /// </summary>
        static Dictionary<LogSource, string> names;
        /// <summary>
        /// One writer per source, all created eagerly in the static constructor; a lookup for a
        /// source missing from this map throws KeyNotFoundException.
        /// </summary>
        static Dictionary<LogSource, LogWriter> writers;

        /// <summary>
        /// Runs once, on first use of AVLog. There are 18 sources with a 50 ms sleep before each
        /// writer, so the first call blocks for at least 900 ms and leaves 18 background threads
        /// running.
        /// </summary>
        static AVLog()
        {
            names = new Dictionary<LogSource, string>();
            names.Add(LogSource.SettingsProvider, StringResources.StringTable.GetString(-305229027 ^ -305220845));
            names.Add(LogSource.AutorunsCollector, StringResources.StringTable.GetString(1960599964 ^ 1960591784));
            names.Add(LogSource.EventLogCollector, StringResources.StringTable.GetString(-31108246 << 6 ^ -1990919432));
            names.Add(LogSource.SysmonLogCollector, StringResources.StringTable.GetString(74051535 ^ 74043231));
            names.Add(LogSource.InventoryCollector, StringResources.StringTable.GetString(unchecked(-(-1711035797)) ^ 1711043903));
            names.Add(LogSource.CleanupJobs, StringResources.StringTable.GetString(1572994776 >> 6 ^ 24586033));
            names.Add(LogSource.InDepthAnalysis, StringResources.StringTable.GetString(-657482497 ^ -657474535));
            names.Add(LogSource.SecuritySoftware, StringResources.StringTable.GetString(~-1355305923 ^ 1355313870));
            names.Add(LogSource.SigCheck, StringResources.StringTable.GetString(-253590334 ^ 815272976 ^ -1065700896));
            names.Add(LogSource.UninstallJobs, StringResources.StringTable.GetString(934185695 ^ -1077541108 ^ -2006405995));
            names.Add(LogSource.MacroInfoCollector, StringResources.StringTable.GetString(~-926508492 ^ 926500013));
            names.Add(LogSource.ThorAnalysisCollector, StringResources.StringTable.GetString(303557438 ^ 303548992));
            names.Add(LogSource.FileAnalysisCollector, StringResources.StringTable.GetString(-239246887 >> 4 ^ -14944383));
            names.Add(LogSource.NetworkAdapterTrackingCollector, StringResources.StringTable.GetString(597333481 ^ 597341267));
            names.Add(LogSource.SecurityControlCollector, StringResources.StringTable.GetString(-657482497 ^ -657474287));
            names.Add(LogSource.RemediationJobs, StringResources.StringTable.GetString(-961601084 ^ -961608742));
            names.Add(LogSource.GenericArtifactsCollector, StringResources.StringTable.GetString(~388225783 ^ -388233398));
            names.Add(LogSource.DeviceInfoCollector, StringResources.StringTable.GetString(-471680791 ^ -471688555));

            // Each writer reads its name from names, so names must be fully populated before this
            // point.
            writers = new Dictionary<LogSource, LogWriter>();

            Thread.Sleep(50);
            writers.Add(LogSource.SettingsProvider, new LogWriter(names[LogSource.SettingsProvider]));

            Thread.Sleep(50);
            writers.Add(LogSource.AutorunsCollector, new LogWriter(names[LogSource.AutorunsCollector]));

            Thread.Sleep(50);
            writers.Add(LogSource.EventLogCollector, new LogWriter(names[LogSource.EventLogCollector]));

            Thread.Sleep(50);
            writers.Add(LogSource.SysmonLogCollector, new LogWriter(names[LogSource.SysmonLogCollector]));

            Thread.Sleep(50);
            writers.Add(LogSource.InventoryCollector, new LogWriter(names[LogSource.InventoryCollector]));

            Thread.Sleep(50);
            writers.Add(LogSource.CleanupJobs, new LogWriter(names[LogSource.CleanupJobs]));

            Thread.Sleep(50);
            writers.Add(LogSource.InDepthAnalysis, new LogWriter(names[LogSource.InDepthAnalysis]));

            Thread.Sleep(50);
            writers.Add(LogSource.SecuritySoftware, new LogWriter(names[LogSource.SecuritySoftware]));

            Thread.Sleep(50);
            writers.Add(LogSource.SigCheck, new LogWriter(names[LogSource.SigCheck]));

            Thread.Sleep(50);
            writers.Add(LogSource.UninstallJobs, new LogWriter(names[LogSource.UninstallJobs]));

            Thread.Sleep(50);
            writers.Add(LogSource.MacroInfoCollector, new LogWriter(names[LogSource.MacroInfoCollector]));

            Thread.Sleep(50);
            writers.Add(LogSource.ThorAnalysisCollector, new LogWriter(names[LogSource.ThorAnalysisCollector]));

            Thread.Sleep(50);
            writers.Add(LogSource.FileAnalysisCollector, new LogWriter(names[LogSource.FileAnalysisCollector]));

            Thread.Sleep(50);
            writers.Add(LogSource.NetworkAdapterTrackingCollector, new LogWriter(names[LogSource.NetworkAdapterTrackingCollector]));

            Thread.Sleep(50);
            writers.Add(LogSource.SecurityControlCollector, new LogWriter(names[LogSource.SecurityControlCollector]));

            Thread.Sleep(50);
            writers.Add(LogSource.RemediationJobs, new LogWriter(names[LogSource.RemediationJobs]));

            Thread.Sleep(50);
            writers.Add(LogSource.GenericArtifactsCollector, new LogWriter(names[LogSource.GenericArtifactsCollector]));

            Thread.Sleep(50);
            writers.Add(LogSource.DeviceInfoCollector, new LogWriter(names[LogSource.DeviceInfoCollector]));
        }

        /// <summary>
        /// When onlyIfDebug is true and the writer's last polled debug flag is false, the message
        /// is dropped. Otherwise it is queued and written on a later flush, not synchronously.
        /// </summary>
        public static void Log(LogSource source, string message, bool onlyIfDebug)
        {
            writers[source].Log(message, onlyIfDebug);
        }

        /// <summary>
        /// Defaults onlyIfDebug to true, so this overload writes nothing unless debug mode is on.
        /// </summary>
        public static void Log(LogSource source, string message)
        {
            writers[source].Log(message, true);
        }
    }

    /// <summary>
    /// Buffers text in memory and lets a dedicated background thread append it to a file in a
    /// per-source directory; the lock on obj is the only synchronization between callers and that
    /// thread.
    /// </summary>
    public class LogWriter
    {
        System.Text.StringBuilder sb;
        object obj;
        string sourceName;
        Thread t;
        /// <summary>
        /// Written only by the background thread and read by Log without locking; volatile keeps
        /// those reads current. It starts false, so debug-only messages sent before the first poll
        /// are dropped.
        /// </summary>
        volatile bool isDebug;
        /// <summary>
        /// Name, not path, of the file being appended to. It is null until the first non-empty
        /// flush, which is why that flush does no pruning.
        /// </summary>
        string currentLogFile = null;

        public LogWriter(string sourceName)
        {
            obj = new object();

            this.sourceName = sourceName;
            sb = new System.Text.StringBuilder();

            // A failed directory creation is ignored; later writes then fail and are swallowed in
            // TryFlush, so logging goes quiet instead of throwing from the constructor.
            String path = System.IO.Path.Combine(AgentStorage.AgentPaths.GetBackupDirectory(), this.sourceName);
            if (System.IO.Directory.Exists(path) == false)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                catch
                {
                }
            }

            // Runs before the thread starts, so this creation-time pruning never overlaps this
            // writer's own appends.
            PurgeOldFiles(path);

            // A background thread does not keep the process alive at exit; any text still buffered
            // then is lost.
            t = new Thread(ThreadFunc);
            t.IsBackground = true;
            t.Name = StringResources.StringTable.GetString(unchecked(-503285004 - 360319672) ^ -863612266) + sourceName;
            t.Start();
        }

        void ThreadFunc()
        {
            while (true)
            {
                try
                {
                    // The poll and the flush share one try, so an exception in either skips the
                    // rest of this cycle while the loop keeps running.
                    isDebug = GetDebugFlag();

                    TryFlush();
                }
                catch
                {
                }

                // Flushes happen at most every two seconds plus the time the flush itself takes.
                Thread.Sleep(2000);
            }
        }

        void TryFlush()
        {
            string line = null;

            // The buffer is taken and cleared under the lock and the file work happens outside it,
            // so Log callers never wait on disk I/O.
            lock (obj)
            {
                line = sb.ToString();
                sb.Clear();
            }

            // Whitespace-only content is discarded here, because the buffer was already cleared.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            string fileName = GetLogFileName();
            List<string> allFiles = new List<string>();
            allFiles.Add(fileName);

            // The keep list holds the current name plus a name for each of the six preceding days
            // (AddDays(-1) through AddDays(-6)). Files in the directory matching none of these
            // seven names get deleted.
            for (int i = 0; i < 6; i++)
            {
                var day = -1 * (i + 1);

                allFiles.Add(sourceName + StringResources.StringTable.GetString(-25944247 ^ -1078822196 ^ 1103513413) + DateTime.Now.AddDays(day).ToString(StringResources.StringTable.GetString(-1202203973 << 6 ^ 368348166)) + StringResources.StringTable.GetString(1690265149 >> 5 ^ 52817085));
            }

            // Pruning runs only when the computed name differs from the last one used, e.g. on the
            // first flush after the date part of the name changes. The first flush after start
            // only records the name.
            if (!string.IsNullOrEmpty(currentLogFile) && currentLogFile != fileName)
            {
                var directory = new DirectoryInfo(System.IO.Path.Combine(AgentStorage.AgentPaths.GetBackupDirectory(), this.sourceName));
                // GetFiles lists files only, and List.Contains compares names with case-sensitive
                // ordinal equality, so a name differing only in case is deleted.
                foreach (var file in directory.GetFiles())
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

            var LogPath = System.IO.Path.Combine(AgentStorage.AgentPaths.GetBackupDirectory(), this.sourceName);
            var LogFileName = System.IO.Path.Combine(LogPath, currentLogFile);

            try
            {
                // If the append fails, the text taken from the buffer is lost; it is not
                // re-queued.
                System.IO.File.AppendAllText(LogFileName, line);
            }
            catch
            {
            }

            allFiles.Clear();
            allFiles = null;
        }

        /// <summary>
        /// Deletes files in logPath whose creation time is more than two days before now. One try
        /// covers the whole loop, so the first failure, such as a missing directory or a locked
        /// file, stops the remaining deletions.
        /// </summary>
        void PurgeOldFiles(string logPath)
        {
            try
            {
                string[] allFiles = System.IO.Directory.GetFiles(logPath);
                DateTime currentDate = DateTime.Now.AddDays(-2);

                foreach (string file in allFiles)
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);
                    if (fileInfo.CreationTime < currentDate)
                    {
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Built from the source name, separator and extension strings from the table, and the
        /// current time in a table-supplied format. TryFlush compares this name with currentLogFile
        /// to decide when to prune.
        /// </summary>
        string GetLogFileName()
        {
            return this.sourceName + StringResources.StringTable.GetString(-1966439627 ^ -1966431755) + DateTime.Now.ToString(StringResources.StringTable.GetString(934185695 ^ -1077541108 ^ -2006405355)) + StringResources.StringTable.GetString(-640027521 << 1 ^ -1280049294);
        }

        public void Log(string message, bool onlyIfDebug)
        {
            // Checked before any formatting, so suppressed messages cost no string work.
            if (onlyIfDebug && isDebug == false)
            {
                return;
            }

            // The prefix is a table string, the current time in a table format and another table
            // string. The source name and a separator follow when the name is set.
            string line = StringResources.StringTable.GetString(~388225783 ^ -388233258) + DateTime.Now.ToString(StringResources.StringTable.GetString(-1792162801 ^ -1792153879)) + StringResources.StringTable.GetString(-53864686 ^ -53857264);
            if (sourceName != null)
            {
                line = line + sourceName + StringResources.StringTable.GetString(200367117 ^ 200376071);
            }

            line = line + message;

            // Only appends; the write happens on the background thread's next flush.
            lock (obj)
            {
                sb.Append(line);
            }

        }

        /// <summary>
        /// Debug mode is on when a debugger is attached, or when a file named by a table string
        /// next to the process executable holds the expected text after trimming and lowercasing.
        /// &amp;&amp; binds tighter than ||, so the file is not read while a debugger is attached.
        /// Any exception, e.g. an unreadable file, yields false.
        /// </summary>
        bool GetDebugFlag()
        {
            bool isDebug = false;

            try
            {
                string debugPath = System.IO.Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), StringResources.StringTable.GetString(-53864686 ^ -53857280));
                isDebug = System.Diagnostics.Debugger.IsAttached || File.Exists(debugPath) && File.ReadAllText(debugPath).Trim().ToLower() == StringResources.StringTable.GetString(21205278 ^ 21213750);
            }
            catch
            {

            }

            return isDebug;
        }
    }
}
