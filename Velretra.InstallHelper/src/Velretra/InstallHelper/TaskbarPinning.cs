/*
 * Pins the helper executables to the taskbar by launching each candidate found beside the entry
 * assembly with a pin argument. The runs are sequential: each process is waited on for up to 30
 * seconds, with a 2-second pause between runs and none after the last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Velretra.InstallHelper
{
    static class TaskbarPinning
    {
        private static readonly List<string> PinningExeNames = new List<string>(4) {
            "Gyazowin.exe",
            "VelretraVideo.exe",
            "VelretraTeams.exe",
            "VelretraTeamsVideo.exe",
        };

        private static readonly TimeSpan ProcessWaitTimeout = TimeSpan.FromSeconds(30);

        private static readonly TimeSpan PinningInterval = TimeSpan.FromSeconds(2);

        internal static async Task PinToTaskbar()
        {
            var assemblyPath = Assembly.GetEntryAssembly().Location;
            var installationDir = Path.GetDirectoryName(assemblyPath);

            // Only names whose file exists in the entry assembly's directory are kept, so an empty
            // result makes the loop do nothing.
            var existExePaths = PinningExeNames.Select(name => { return Path.Combine(installationDir, name); })
                .Where(File.Exists)
                .ToList();

            foreach (var existExePath in existExePaths)
            {
                using (var process = new Process())
                {
                    process.StartInfo.Arguments = "/pin_to_taskbar";
                    process.StartInfo.FileName = existExePath;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = false;
                    process.Start();
                    // 30 seconds becomes 30000 ms; a process still running then is not stopped,
                    // and the loop continues.
                    process.WaitForExit((int)ProcessWaitTimeout.TotalMilliseconds);

                    if (existExePath != existExePaths.Last())
                    {
                        await Task.Delay(PinningInterval);
                    }
                }
            }
        }
    }
}
