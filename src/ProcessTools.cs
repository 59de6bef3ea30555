/*
 * Takes a snapshot of running processes as ProcessInfo rows sorted by memory use, largest first,
 * and ends a process by its id.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ShieldPilot
{
    internal sealed class ProcessInfo
    {
        public string Name { get; set; }
        public int Id { get; set; }
        public double MemoryMb { get; set; }
        public string Path { get; set; }
    }

    internal static class ProcessTools
    {
        public static IEnumerable<ProcessInfo> GetProcesses()
        {
            List<ProcessInfo> processes = new List<ProcessInfo>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string path = string.Empty;
                    // MainModule throws when a process cannot be inspected. In that case the path
                    // falls back to a marker text, and the row is still listed.
                    try
                    {
                        path = process.MainModule.FileName;
                    }
                    catch
                    {
                        path = "Access restricted";
                    }

                    processes.Add(new ProcessInfo
                    {
                        Name = process.ProcessName,
                        Id = process.Id,
                        MemoryMb = process.WorkingSet64 / 1024d / 1024d,
                        Path = path
                    });
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }

            return processes.OrderByDescending(item => item.MemoryMb).ThenBy(item => item.Name);
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, and Kill throws
        /// when it cannot end the process. Both exceptions reach the caller.
        /// </summary>
        public static void EndProcess(int id)
        {
            using (Process process = Process.GetProcessById(id))
            {
                process.Kill();
            }
        }
    }
}
