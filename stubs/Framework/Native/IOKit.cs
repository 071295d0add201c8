// Replacement for the maker's library (Util, IOKit): the machine's serial number. The hardware registry
// of macOS (IOPlatformSerialNumber) is a device facility that isn't here: a plain stand-in that answers
// this machine's id, the first line of /etc/machine-id (else /var/lib/dbus/machine-id), or "" when
// neither can be read.
using System;
using System.IO;
using Util.IO;

namespace Util
{
    public static class IOKit
    {
        private static readonly string[] IdFiles = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
        private static readonly object gate = new object();
        private static string serialNumber;

        public static string SerialNumber
        {
            get
            {
                lock (gate)
                {
                    if (serialNumber == null)
                    {
                        serialNumber = ReadMachineId();
                    }
                    return serialNumber;
                }
            }
        }

        private static string ReadMachineId()
        {
            foreach (var file in IdFiles)
            {
                try
                {
                    if (!File.Exists(file))
                    {
                        continue;
                    }
                    using (var reader = new StreamReader(file))
                    {
                        var line = reader.ReadLine();
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            return line.Trim();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("IOKit: can't read " + file, ex);
                }
            }
            return string.Empty;
        }
    }
}
