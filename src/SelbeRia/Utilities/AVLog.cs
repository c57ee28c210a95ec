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
        static Dictionary<LogSource, string> dic;
        static Dictionary<LogSource, LogWriter> dic2;

        static AVLog()
        {
            dic = new Dictionary<LogSource, string>();
            dic.Add(LogSource.SettingsProvider, StringResources.StringTable.bCa1QthcIA(-305229027 ^ -305220845));
            dic.Add(LogSource.AutorunsCollector, StringResources.StringTable.bCa1QthcIA(1960599964 ^ 1960591784));
            dic.Add(LogSource.EventLogCollector, StringResources.StringTable.bCa1QthcIA(-31108246 << 6 ^ -1990919432));
            dic.Add(LogSource.SysmonLogCollector, StringResources.StringTable.bCa1QthcIA(74051535 ^ 74043231));
            dic.Add(LogSource.InventoryCollector, StringResources.StringTable.bCa1QthcIA(unchecked(-(-1711035797)) ^ 1711043903));
            dic.Add(LogSource.CleanupJobs, StringResources.StringTable.bCa1QthcIA(1572994776 >> 6 ^ 24586033));
            dic.Add(LogSource.InDepthAnalysis, StringResources.StringTable.bCa1QthcIA(-657482497 ^ -657474535));
            dic.Add(LogSource.SecuritySoftware, StringResources.StringTable.bCa1QthcIA(~-1355305923 ^ 1355313870));
            dic.Add(LogSource.SigCheck, StringResources.StringTable.bCa1QthcIA(-253590334 ^ 815272976 ^ -1065700896));
            dic.Add(LogSource.UninstallJobs, StringResources.StringTable.bCa1QthcIA(934185695 ^ -1077541108 ^ -2006405995));
            dic.Add(LogSource.MacroInfoCollector, StringResources.StringTable.bCa1QthcIA(~-926508492 ^ 926500013));
            dic.Add(LogSource.ThorAnalysisCollector, StringResources.StringTable.bCa1QthcIA(303557438 ^ 303548992));
            dic.Add(LogSource.FileAnalysisCollector, StringResources.StringTable.bCa1QthcIA(-239246887 >> 4 ^ -14944383));
            dic.Add(LogSource.NetworkAdapterTrackingCollector, StringResources.StringTable.bCa1QthcIA(597333481 ^ 597341267));
            dic.Add(LogSource.SecurityControlCollector, StringResources.StringTable.bCa1QthcIA(-657482497 ^ -657474287));
            dic.Add(LogSource.RemediationJobs, StringResources.StringTable.bCa1QthcIA(-961601084 ^ -961608742));
            dic.Add(LogSource.GenericArtifactsCollector, StringResources.StringTable.bCa1QthcIA(~388225783 ^ -388233398));
            dic.Add(LogSource.DeviceInfoCollector, StringResources.StringTable.bCa1QthcIA(-471680791 ^ -471688555));

            dic2 = new Dictionary<LogSource, LogWriter>();

            Thread.Sleep(50);
            dic2.Add(LogSource.SettingsProvider, new LogWriter(dic[LogSource.SettingsProvider]));

            Thread.Sleep(50);
            dic2.Add(LogSource.AutorunsCollector, new LogWriter(dic[LogSource.AutorunsCollector]));

            Thread.Sleep(50);
            dic2.Add(LogSource.EventLogCollector, new LogWriter(dic[LogSource.EventLogCollector]));

            Thread.Sleep(50);
            dic2.Add(LogSource.SysmonLogCollector, new LogWriter(dic[LogSource.SysmonLogCollector]));

            Thread.Sleep(50);
            dic2.Add(LogSource.InventoryCollector, new LogWriter(dic[LogSource.InventoryCollector]));

            Thread.Sleep(50);
            dic2.Add(LogSource.CleanupJobs, new LogWriter(dic[LogSource.CleanupJobs]));

            Thread.Sleep(50);
            dic2.Add(LogSource.InDepthAnalysis, new LogWriter(dic[LogSource.InDepthAnalysis]));

            Thread.Sleep(50);
            dic2.Add(LogSource.SecuritySoftware, new LogWriter(dic[LogSource.SecuritySoftware]));

            Thread.Sleep(50);
            dic2.Add(LogSource.SigCheck, new LogWriter(dic[LogSource.SigCheck]));

            Thread.Sleep(50);
            dic2.Add(LogSource.UninstallJobs, new LogWriter(dic[LogSource.UninstallJobs]));

            Thread.Sleep(50);
            dic2.Add(LogSource.MacroInfoCollector, new LogWriter(dic[LogSource.MacroInfoCollector]));

            Thread.Sleep(50);
            dic2.Add(LogSource.ThorAnalysisCollector, new LogWriter(dic[LogSource.ThorAnalysisCollector]));

            Thread.Sleep(50);
            dic2.Add(LogSource.FileAnalysisCollector, new LogWriter(dic[LogSource.FileAnalysisCollector]));

            Thread.Sleep(50);
            dic2.Add(LogSource.NetworkAdapterTrackingCollector, new LogWriter(dic[LogSource.NetworkAdapterTrackingCollector]));

            Thread.Sleep(50);
            dic2.Add(LogSource.SecurityControlCollector, new LogWriter(dic[LogSource.SecurityControlCollector]));

            Thread.Sleep(50);
            dic2.Add(LogSource.RemediationJobs, new LogWriter(dic[LogSource.RemediationJobs]));

            Thread.Sleep(50);
            dic2.Add(LogSource.GenericArtifactsCollector, new LogWriter(dic[LogSource.GenericArtifactsCollector]));

            Thread.Sleep(50);
            dic2.Add(LogSource.DeviceInfoCollector, new LogWriter(dic[LogSource.DeviceInfoCollector]));
        }

        public static void Log(LogSource source, string message, bool onlyIfDebug)
        {
            dic2[source].Log(message, onlyIfDebug);
        }

        public static void Log(LogSource source, string message)
        {
            dic2[source].Log(message, true);
        }
    }

    public class LogWriter
    {
        System.Text.StringBuilder sb;
        object obj;
        string sourceName;
        Thread t;
        volatile bool isDebug;
        string currentLogFile = null;

        public LogWriter(string sourceName)
        {
            obj = new object();

            this.sourceName = sourceName;
            sb = new System.Text.StringBuilder();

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

            PurgeOldFiles(path);

            t = new Thread(ThreadFunc);
            t.IsBackground = true;
            t.Name = StringResources.StringTable.bCa1QthcIA(unchecked(-503285004 - 360319672) ^ -863612266) + sourceName;
            t.Start();
        }

        void ThreadFunc()
        {
            while (true)
            {
                try
                {
                    isDebug = GetDebugFlag();

                    TryFlush();
                }
                catch
                {
                }

                Thread.Sleep(2000);
            }
        }

        void TryFlush()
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

            for (int i = 0; i < 6; i++)
            {
                var day = -1 * (i + 1);

                allFiles.Add(sourceName + StringResources.StringTable.bCa1QthcIA(-25944247 ^ -1078822196 ^ 1103513413) + DateTime.Now.AddDays(day).ToString(StringResources.StringTable.bCa1QthcIA(-1202203973 << 6 ^ 368348166)) + StringResources.StringTable.bCa1QthcIA(1690265149 >> 5 ^ 52817085));
            }

            if (!string.IsNullOrEmpty(currentLogFile) && currentLogFile != fileName)
            {
                var directory = new DirectoryInfo(System.IO.Path.Combine(AgentStorage.AgentPaths.GetBackupDirectory(), this.sourceName));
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
                System.IO.File.AppendAllText(LogFileName, line);
            }
            catch
            {
            }

            allFiles.Clear();
            allFiles = null;
        }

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

        string GetLogFileName()
        {
            return this.sourceName + StringResources.StringTable.bCa1QthcIA(-1966439627 ^ -1966431755) + DateTime.Now.ToString(StringResources.StringTable.bCa1QthcIA(934185695 ^ -1077541108 ^ -2006405355)) + StringResources.StringTable.bCa1QthcIA(-640027521 << 1 ^ -1280049294);
        }

        public void Log(string message, bool onlyIfDebug)
        {
            if (onlyIfDebug && isDebug == false)
            {
                return;
            }

            string line = StringResources.StringTable.bCa1QthcIA(~388225783 ^ -388233258) + DateTime.Now.ToString(StringResources.StringTable.bCa1QthcIA(-1792162801 ^ -1792153879)) + StringResources.StringTable.bCa1QthcIA(-53864686 ^ -53857264);
            if (sourceName != null)
            {
                line = line + sourceName + StringResources.StringTable.bCa1QthcIA(200367117 ^ 200376071);
            }

            line = line + message;

            lock (obj)
            {
                sb.Append(line);
            }

        }

        bool GetDebugFlag()
        {
            bool isDebug = false;

            try
            {
                string debugPath = System.IO.Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), StringResources.StringTable.bCa1QthcIA(-53864686 ^ -53857280));
                isDebug = System.Diagnostics.Debugger.IsAttached || File.Exists(debugPath) && File.ReadAllText(debugPath).Trim().ToLower() == StringResources.StringTable.bCa1QthcIA(21205278 ^ 21213750);
            }
            catch
            {

            }

            return isDebug;
        }
    }
}
