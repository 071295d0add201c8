// Replacement for the maker's library (Util, ProcessManager): looks up running processes by name. It
// reads /proc: a process matches when its name (comm), the file name of its program (argv[0]) or, for a
// program run by an interpreter such as mono, the file name of its first argument without extension
// equals the name (ordinal, as process names on macOS).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mono.Unix.Native;

namespace Util
{
    public static class ProcessManager
    {
        // The ids of this user's processes with that name, in ascending order.
        public static int[] GetCurrentUserProcessIdsByName(string name)
        {
            return FindProcessIds(name, true);
        }

        internal static int[] FindProcessIds(string name, bool currentUserOnly)
        {
            var result = new List<int>();
            if (string.IsNullOrWhiteSpace(name) || !Directory.Exists("/proc"))
            {
                return result.ToArray();
            }

            var uid = Syscall.getuid();
            string[] entries;
            try
            {
                entries = Directory.GetDirectories("/proc");
            }
            catch (Exception)
            {
                return result.ToArray();
            }

            foreach (var entry in entries)
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(entry), out pid))
                {
                    continue;
                }
                try
                {
                    if (currentUserOnly)
                    {
                        Stat stat;
                        if (Syscall.stat(entry, out stat) != 0 || stat.st_uid != uid)
                        {
                            continue;
                        }
                    }
                    if (Matches(entry, name))
                    {
                        result.Add(pid);
                    }
                }
                catch (Exception)
                {
                    // The process ended while it was looked at.
                }
            }
            result.Sort();
            return result.ToArray();
        }

        private static bool Matches(string procDir, string name)
        {
            var comm = ReadText(Path.Combine(procDir, "comm"));
            if (comm != null)
            {
                comm = comm.TrimEnd('\n');
                if (comm == name)
                {
                    return true;
                }
            }

            var cmdline = ReadText(Path.Combine(procDir, "cmdline"));
            if (string.IsNullOrEmpty(cmdline))
            {
                return false;
            }
            var args = cmdline.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length > 0 && FileName(args[0]) == name)
            {
                return true;
            }
            for (var i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("-", StringComparison.Ordinal))
                {
                    continue;
                }
                var file = FileName(args[i]);
                return file == name || Path.GetFileNameWithoutExtension(file) == name;
            }
            return false;
        }

        private static string FileName(string path)
        {
            try
            {
                return Path.GetFileName(path);
            }
            catch (ArgumentException)
            {
                return path;
            }
        }

        private static string ReadText(string path)
        {
            try
            {
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
