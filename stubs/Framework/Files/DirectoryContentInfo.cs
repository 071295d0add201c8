// Replacement for the maker's library (Util.IO): the content of a directory tree and its size on disk,
// as an extension on Mono.Unix.UnixDirectoryInfo (TryGetContentInfo / UnixDirectoryContentInfo are not
// Mono.Posix API). It walks the tree with lstat (symbolic links are not followed, a file with several
// hard links counts once) and adds up the blocks allocated (st_blocks, 512-byte units), as `du` does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace Util.IO
{
    public class UnixDirectoryContentInfo
    {
        // Bytes allocated on disk for the directory, everything below it and the directory itself.
        public long SizeOnDisk { get; internal set; }

        // Sum of the lengths of the regular files.
        public long Size { get; internal set; }

        public int FileCount { get; internal set; }

        public int DirectoryCount { get; internal set; }
    }

    public static class UnixDirectoryInfoExtensions
    {
        private const long BlockUnit = 512;

        // False when the directory itself can't be read or the walk was cancelled; entries below it that
        // can't be read are left out.
        public static bool TryGetContentInfo(this UnixDirectoryInfo directory, out UnixDirectoryContentInfo contentInfo, CancellationToken cancellationToken)
        {
            contentInfo = null;
            if (directory == null)
            {
                return false;
            }

            var root = directory.FullName;
            Stat rootStat;
            if (Syscall.lstat(root, out rootStat) != 0 || (rootStat.st_mode & FilePermissions.S_IFMT) != FilePermissions.S_IFDIR)
            {
                return false;
            }

            var info = new UnixDirectoryContentInfo();
            var seen = new HashSet<KeyValuePair<ulong, ulong>>();
            Add(info, rootStat, seen);

            var pending = new Stack<string>();
            pending.Push(root);
            var first = true;
            while (pending.Count > 0)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                var current = pending.Pop();
                Dirent[] entries;
                try
                {
                    entries = new UnixDirectoryInfo(current).GetEntries();
                }
                catch (Exception)
                {
                    if (first)
                    {
                        return false;
                    }
                    continue;
                }
                first = false;

                foreach (var entry in entries)
                {
                    if (entry.d_name == "." || entry.d_name == "..")
                    {
                        continue;
                    }
                    var path = Path.Combine(current, entry.d_name);
                    Stat stat;
                    if (Syscall.lstat(path, out stat) != 0)
                    {
                        continue;
                    }
                    var type = stat.st_mode & FilePermissions.S_IFMT;
                    if (type == FilePermissions.S_IFDIR)
                    {
                        info.DirectoryCount++;
                        Add(info, stat, seen);
                        pending.Push(path);
                    }
                    else
                    {
                        if (type == FilePermissions.S_IFREG)
                        {
                            info.FileCount++;
                            info.Size += stat.st_size;
                        }
                        Add(info, stat, seen);
                    }
                }
            }

            contentInfo = info;
            return true;
        }

        private static void Add(UnixDirectoryContentInfo info, Stat stat, HashSet<KeyValuePair<ulong, ulong>> seen)
        {
            if (stat.st_nlink > 1 && (stat.st_mode & FilePermissions.S_IFMT) != FilePermissions.S_IFDIR)
            {
                if (!seen.Add(new KeyValuePair<ulong, ulong>(stat.st_dev, stat.st_ino)))
                {
                    return;
                }
            }
            info.SizeOnDisk += stat.st_blocks * BlockUnit;
        }
    }
}
