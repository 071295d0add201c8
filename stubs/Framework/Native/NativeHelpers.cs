// Replacement for the maker's library (Util, NativeHelpers): facts about this machine. The memory sizes
// come from /proc/meminfo (MemTotal, MemAvailable or else MemFree; kB there, bytes here); the processor
// count from the runtime.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Util
{
    public class SystemInformation
    {
        public ulong PhysicalMemory { get; internal set; }

        public ulong AvailableMemory { get; internal set; }

        public int ProcessorCount { get; internal set; }
    }

    public static class NativeHelpers
    {
        private const string MemInfoPath = "/proc/meminfo";

        public static SystemInformation GetSystemInformation()
        {
            var values = ReadMemInfo();
            ulong total, available;
            if (!values.TryGetValue("MemTotal", out total))
            {
                throw new InvalidOperationException("No MemTotal in " + MemInfoPath);
            }
            if (!values.TryGetValue("MemAvailable", out available))
            {
                values.TryGetValue("MemFree", out available);
            }
            return new SystemInformation
            {
                PhysicalMemory = total,
                AvailableMemory = available,
                ProcessorCount = Environment.ProcessorCount
            };
        }

        // The /proc/meminfo lines `Name:   1234 kB` as bytes.
        private static Dictionary<string, ulong> ReadMemInfo()
        {
            var values = new Dictionary<string, ulong>(StringComparer.Ordinal);
            foreach (var line in File.ReadAllLines(MemInfoPath))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                var parts = line.Substring(colon + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                ulong number;
                if (parts.Length == 0 || !ulong.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out number))
                {
                    continue;
                }
                if (parts.Length > 1 && string.Equals(parts[1], "kB", StringComparison.OrdinalIgnoreCase))
                {
                    number *= 1024;
                }
                values[line.Substring(0, colon).Trim()] = number;
            }
            return values;
        }
    }
}
