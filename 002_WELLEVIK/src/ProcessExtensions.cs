/*
 * Finds a process's parent through the Windows "Process" performance counters. Parent first maps
 * the process ID to its counter instance name, then reads that instance's "Creating Process ID"
 * and opens the process with that ID.
 */
using System.Diagnostics;

namespace WELLEVIK
{
    public static class ProcessExtensions
    {
        private static string FindIndexedProcessName(int pid)
        {
            var processName = Process.GetProcessById(pid).ProcessName;
            var processesByName = Process.GetProcessesByName(processName);

            string processIndexdName = null;

            // Instances of the same name are "app", "app#1", "app#2" and so on; each is tried
            // until its "ID Process" equals pid.
            for (var index = 0; index < processesByName.Length; index++)
            {
                processIndexdName = index == 0 ? processName : processName + "#" + index;

                using (var processId = new PerformanceCounter("Process", "ID Process", processIndexdName))
                {
                    if ((int)processId.NextValue() == pid)
                    {
                        return processIndexdName;
                    }
                }
            }

            // If no instance matches, the last name tried is returned; if no process has that
            // name, the result is null.
            return processIndexdName;
        }

        private static Process FindPidFromIndexedProcessName(string indexedProcessName)
        {
            using (var parentId = new PerformanceCounter("Process", "Creating Process ID", indexedProcessName))
                return Process.GetProcessById((int)parentId.NextValue());
        }

        public static Process Parent(this Process process)
        {
            return FindPidFromIndexedProcessName(FindIndexedProcessName(process.Id));
        }
    }
}
