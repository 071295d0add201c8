using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

using Util.IO;

namespace Notifications
{
    /// <summary>
    /// Reads how much memory is free for new work: where /proc/meminfo exists, the available memory
    /// the system information gives; on macOS the free, inactive and speculative pages of vm_stat.
    /// </summary>
    internal static class QuotaProbe
    {
        private const string MemInfoPath = "/proc/meminfo";

        /// <summary>
        /// Free memory in bytes; 0 when it cannot be read.
        /// </summary>
        public static ulong GetFreeMemory()
        {
            try
            {
                if (File.Exists(MemInfoPath))
                    return Util.NativeHelpers.GetSystemInformation().AvailableMemory;
                return ReadVmStat();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return 0;
            }
        }

        private static ulong ReadVmStat()
        {
            var startInfo = new ProcessStartInfo("vm_stat")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            string output;
            using (Process process = Process.Start(startInfo))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(5000);
            }

            Match pageSize = Regex.Match(output, @"page size of (\d+) bytes");
            ulong size = pageSize.Success ? ulong.Parse(pageSize.Groups[1].Value) : 4096UL;
            return (ReadPages(output, "Pages free") + ReadPages(output, "Pages inactive") + ReadPages(output, "Pages speculative")) * size;
        }

        private static ulong ReadPages(string output, string key)
        {
            Match match = Regex.Match(output, "^" + key + @":\s*(\d+)", RegexOptions.Multiline);
            return match.Success ? ulong.Parse(match.Groups[1].Value) : 0UL;
        }
    }
}
