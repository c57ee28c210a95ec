/*
 * Ends processes found through WMI by matching text in their command lines. KillMatchingProcesses
 * queries Win32_Process for every process id and command line. It keeps the processes whose
 * command line contains both strings, ignoring case, skips the current process, and kills the rest
 * one by one. Each kill or error is written to FileLogger; no exception leaves the method.
 */
using System;
using System.Diagnostics;
using System.Management;
using BackgroundLogging;

namespace ProcessHelpers
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Ends the still-running processes whose command line holds both the program path and the argument
        /// (a previous run of a helper program on the same input).
        /// </summary>
        public static void KillMatchingProcesses(string exePath, string argument)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string commandLine = mo["CommandLine"]?.ToString();
                        // A null argument is treated as "", and IndexOf("") returns 0, so an empty
                        // argument matches any command line that holds exePath. An empty exePath
                        // therefore matches every process that has a command line. For example,
                        // exePath "tool.exe" with argument "" matches "C:\X\TOOL.EXE -a".
                        if (string.IsNullOrEmpty(commandLine) || commandLine.IndexOf(exePath, StringComparison.OrdinalIgnoreCase) < 0 || commandLine.IndexOf(argument ?? "", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        // This try is per process, so a process that has already exited or denies
                        // access is logged and the loop continues with the next one.
                        try
                        {
                            int pid = Convert.ToInt32(mo["ProcessId"]);
                            // The agent never kills itself, even when its own command line
                            // matches.
                            if (pid == Process.GetCurrentProcess().Id)
                            {
                                continue;
                            }
                            using (Process p = Process.GetProcessById(pid))
                            {
                                p.Kill();
                                FileLogger.LogMessage("Killed process " + pid + ": " + commandLine, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            FileLogger.LogMessage(ex.Message, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogMessage("KillMatchingProcesses: " + ex.Message, false);
            }
        }
    }
}
