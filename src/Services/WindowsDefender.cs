/*
 * Locates the Windows Defender command-line scanner and uses it to scan one file, turning its exit
 * code and output into Clean, Infected or Error. ScanFile calls FindMpCmdRun on each scan, then
 * runs the scanner with no window, both output streams redirected, and a timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace InstaVibe.Services
{
    public static class WindowsDefender
    {
        /// <summary>Returns MpCmdRun.exe path or null if not found.</summary>
        public static string FindMpCmdRun()
        {
            string[] candidates = new[]
            {
            @"C:\Program Files\Windows Defender\MpCmdRun.exe",
            @"C:\Program Files\Microsoft Security Client\MpCmdRun.exe"
        };
            // The two fixed install paths are tried first, in order; the platform folder is
            // searched only when neither exists.
            foreach (var p in candidates) if (File.Exists(p)) return p;

            var platformRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                            @"Microsoft\Windows Defender\Platform");
            if (Directory.Exists(platformRoot))
            {
                // Subfolder paths are sorted descending as strings and only the first is checked.
                // If it lacks MpCmdRun.exe the result is null, even when another subfolder has
                // one.
                var bestDir = Directory.GetDirectories(platformRoot).OrderByDescending(d => d).FirstOrDefault();
                if (bestDir != null)
                {
                    var exe = Path.Combine(bestDir, "MpCmdRun.exe");
                    if (File.Exists(exe)) return exe;
                }
            }
            return null;
        }

        /// <summary>Scan a file with Defender. Returns (result, details).</summary>
        public static (AvScanResult Result, string Details) ScanFile(string filePath, int timeoutMs = 120_000)
        {
            // Looked up anew on every scan; when nothing is found no process starts and the result
            // is Error.
            var exe = FindMpCmdRun();
            if (exe == null)
                return (AvScanResult.Error, "Windows Defender CLI (MpCmdRun.exe) not found.");

            using (var p = new Process())
            {
                p.StartInfo.FileName = exe;
                // -ScanType 3 = Custom scan of a single file/folder
                p.StartInfo.Arguments = $"-Scan -ScanType 3 -File \"{filePath}\"";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;

                p.Start();
                // Both pipes are drained in the background, so a full pipe cannot block the
                // scanner and the timeout below still applies.
                var stdoutRead = p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                // On timeout the process is killed, any failure to kill it is ignored, and the
                // result is Error.
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    return (AvScanResult.Error, "Scan timed out.");
                }
                // The output is read only after the process has exited, so the background read has
                // completed.
                string stdout = stdoutRead.Result;

                // MpCmdRun returns 0 for clean, 2 for threats (varies by version)
                if (p.ExitCode == 0 || stdout.IndexOf("No threats detected", StringComparison.OrdinalIgnoreCase) >= 0)
                    return (AvScanResult.Clean, stdout);

                // Reached only when the exit code is not 0 and the output lacks No threats
                // detected, so that phrase never lands here even though it contains threat. Exit
                // code 2, or threat or infected anywhere in the output regardless of case, means
                // Infected.
                if (p.ExitCode == 2 || stdout.IndexOf("threat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    stdout.IndexOf("infected", StringComparison.OrdinalIgnoreCase) >= 0)
                    return (AvScanResult.Infected, stdout);

                // Anything else, such as exit code 1 with output that matches none of the phrases,
                // is Error with the exit code appended.
                return (AvScanResult.Error, stdout + $" (ExitCode={p.ExitCode})");
            }
        }
    }
}
