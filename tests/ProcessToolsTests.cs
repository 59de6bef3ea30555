/*
 * Tests for listing processes by memory and for ending a child process the test starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace ShieldPilot
{
    public class ProcessToolsTests
    {
        [Fact]
        public void GetProcessesListsThisProcessLargestMemoryFirst()
        {
            List<ProcessInfo> processes = ProcessTools.GetProcesses().ToList();

            Assert.Contains(processes, item => item.Id == Process.GetCurrentProcess().Id && item.MemoryMb > 0);
            for (int i = 1; i < processes.Count; i++)
            {
                Assert.True(processes[i - 1].MemoryMb >= processes[i].MemoryMb);
            }
        }

        [Fact]
        public void EndProcessEndsAChildProcess()
        {
            using (Process child = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                ProcessTools.EndProcess(child.Id);
                Assert.True(child.WaitForExit(5000));
            }
        }

        [Fact]
        public void EndProcessOfUnknownIdThrows()
        {
            Assert.Throws<ArgumentException>(() => ProcessTools.EndProcess(int.MaxValue));
        }
    }
}
