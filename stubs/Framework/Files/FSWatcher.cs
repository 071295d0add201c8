// Replacement for the maker's library (Util.IO, FSWatcher): a watcher of folders that reports created,
// removed, renamed and changed paths (macOS FSEvents in the original); it hands on to
// System.IO.FileSystemWatcher. Events are raised on the watcher's thread, one per file system
// notification, with full paths (a rename carries the old and the new path). A lost notification
// (the watcher's buffer overflowed) is raised as Changed with AreEventsCoalesced set and the root as path.
// The root's own entries are watched without recursion; with IncludeSubdirectories a second, recursive
// watcher reports only the paths below them (Mono's recursive mode sometimes misses a new entry of
// the root, such as a bundle renamed from X.tmp to X.app, and then stops reporting altogether).
// With WatchRoot a missing root is waited for: its creation is reported as Created and watching starts;
// its removal is reported as Removed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Util.IO
{
    [Flags]
    public enum FSWatcherCreationOptions
    {
        None = 0,
        FileEvents = 1,
        WatchRoot = 2
    }

    public class FSWatcherEventArgs : EventArgs
    {
        public FSWatcherEventArgs(IEnumerable<string> paths, bool areEventsCoalesced)
        {
            Paths = paths == null ? new string[0] : paths.ToArray();
            AreEventsCoalesced = areEventsCoalesced;
        }

        public string[] Paths { get; private set; }

        public bool AreEventsCoalesced { get; private set; }
    }

    public class FSWatcherBuilder
    {
        private readonly string[] paths;

        public FSWatcherBuilder(string[] paths)
        {
            this.paths = paths ?? new string[0];
        }

        public bool IncludeSubdirectories { get; set; }

        public FSWatcherCreationOptions Flags { get; set; }

        public FSWatcher Build()
        {
            return new FSWatcher(paths, IncludeSubdirectories, Flags);
        }
    }

    public class FSWatcher : IDisposable
    {
        private readonly object gate = new object();
        private readonly List<RootWatch> roots = new List<RootWatch>();
        private bool disposed;

        internal FSWatcher(string[] paths, bool includeSubdirectories, FSWatcherCreationOptions flags)
        {
            Paths = paths.Select(Normalize).Where(x => x.Length > 0).Distinct().ToArray();
            IncludeSubdirectories = includeSubdirectories;
            Flags = flags;

            foreach (var path in Paths)
            {
                var root = new RootWatch(this, path);
                roots.Add(root);
                root.Start();
            }
        }

        public string[] Paths { get; private set; }

        public bool IncludeSubdirectories { get; private set; }

        public FSWatcherCreationOptions Flags { get; private set; }

        public event EventHandler<FSWatcherEventArgs> Created;
        public event EventHandler<FSWatcherEventArgs> Removed;
        public event EventHandler<FSWatcherEventArgs> Renamed;
        public event EventHandler<FSWatcherEventArgs> Changed;

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                foreach (var root in roots)
                {
                    root.Stop();
                }
                roots.Clear();
            }
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }
            var full = Path.GetFullPath(path);
            if (full.Length > 1)
            {
                full = full.TrimEnd(Path.DirectorySeparatorChar);
            }
            return full;
        }

        private bool IsDisposed
        {
            get { lock (gate) return disposed; }
        }

        private void Raise(EventHandler<FSWatcherEventArgs> handler, string[] paths, bool coalesced)
        {
            if (handler == null || IsDisposed)
            {
                return;
            }
            try
            {
                handler(this, new FSWatcherEventArgs(paths, coalesced));
            }
            catch (Exception)
            {
                // A failing listener must not stop the watcher's notifications.
            }
        }

        private void OnCreated(params string[] paths)
        {
            Raise(Created, paths, false);
        }

        private void OnRemoved(params string[] paths)
        {
            Raise(Removed, paths, false);
        }

        private void OnRenamed(params string[] paths)
        {
            Raise(Renamed, paths, false);
        }

        private void OnChanged(bool coalesced, params string[] paths)
        {
            Raise(Changed, paths, coalesced);
        }

        // One watched root: FileSystemWatchers on the root folder itself and, with WatchRoot, one on
        // its parent folder that notices the root appearing, going away or being renamed.
        private sealed class RootWatch
        {
            private readonly FSWatcher owner;
            private readonly string path;
            private readonly object sync = new object();
            private FileSystemWatcher contentWatcher;
            private FileSystemWatcher subtreeWatcher;
            private FileSystemWatcher parentWatcher;
            private bool stopped;

            public RootWatch(FSWatcher owner, string path)
            {
                this.owner = owner;
                this.path = path;
            }

            private bool WatchRoot
            {
                get { return (owner.Flags & FSWatcherCreationOptions.WatchRoot) != 0; }
            }

            public void Start()
            {
                if (WatchRoot)
                {
                    StartParentWatcher();
                }
                StartContentWatcher();
            }

            public void Stop()
            {
                lock (sync)
                {
                    stopped = true;
                    DisposeContentWatchers();
                    DisposeWatcher(ref parentWatcher);
                }
            }

            private void StartContentWatcher()
            {
                lock (sync)
                {
                    if (stopped || contentWatcher != null || !Directory.Exists(path))
                    {
                        return;
                    }
                    contentWatcher = CreateWatcher(false);
                    if (contentWatcher != null && owner.IncludeSubdirectories)
                    {
                        subtreeWatcher = CreateWatcher(true);
                    }
                }
            }

            // The recursive watcher reports only paths below the root's own entries: those come from
            // the plain watcher, as Mono's recursive mode sometimes loses them (and then everything).
            private FileSystemWatcher CreateWatcher(bool recursive)
            {
                Func<string, bool> skip = p => recursive && string.Equals(Path.GetDirectoryName(p), path, StringComparison.Ordinal);
                var watcher = new FileSystemWatcher(path)
                {
                    IncludeSubdirectories = recursive,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
                                   | NotifyFilters.Size | NotifyFilters.Attributes
                };
                watcher.Created += (s, e) => { if (!skip(e.FullPath)) owner.OnCreated(e.FullPath); };
                watcher.Deleted += (s, e) => { if (!skip(e.FullPath)) owner.OnRemoved(e.FullPath); };
                watcher.Renamed += (s, e) => { if (!skip(e.FullPath)) owner.OnRenamed(e.OldFullPath, e.FullPath); };
                watcher.Changed += (s, e) => { if (!skip(e.FullPath)) owner.OnChanged(false, e.FullPath); };
                watcher.Error += (s, e) => OnContentError();
                try
                {
                    watcher.EnableRaisingEvents = true;
                    return watcher;
                }
                catch (Exception)
                {
                    watcher.Dispose();
                    return null;
                }
            }

            private void StartParentWatcher()
            {
                var parent = Path.GetDirectoryName(path);
                var name = Path.GetFileName(path);
                if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(name) || !Directory.Exists(parent))
                {
                    return;
                }
                lock (sync)
                {
                    var watcher = new FileSystemWatcher(parent, name)
                    {
                        IncludeSubdirectories = false,
                        NotifyFilter = NotifyFilters.DirectoryName
                    };
                    watcher.Created += (s, e) => OnRootAppeared(path);
                    watcher.Deleted += (s, e) => OnRootGone(path);
                    watcher.Renamed += (s, e) => OnRootRenamed(e.OldFullPath, e.FullPath);
                    try
                    {
                        watcher.EnableRaisingEvents = true;
                        parentWatcher = watcher;
                    }
                    catch (Exception)
                    {
                        watcher.Dispose();
                    }
                }
            }

            private void OnRootAppeared(string rootPath)
            {
                StartContentWatcher();
                owner.OnCreated(rootPath);
            }

            private void OnRootGone(string rootPath)
            {
                lock (sync)
                {
                    DisposeContentWatchers();
                }
                owner.OnRemoved(rootPath);
            }

            private void OnRootRenamed(string oldPath, string newPath)
            {
                if (string.Equals(newPath, path, StringComparison.Ordinal))
                {
                    StartContentWatcher();
                }
                else
                {
                    lock (sync)
                    {
                        DisposeContentWatchers();
                    }
                }
                owner.OnRenamed(oldPath, newPath);
            }

            private void OnContentError()
            {
                // Notifications were lost: listeners must rescan the root.
                lock (sync)
                {
                    DisposeContentWatchers();
                }
                StartContentWatcher();
                owner.OnChanged(true, path);
            }

            private void DisposeContentWatchers()
            {
                DisposeWatcher(ref contentWatcher);
                DisposeWatcher(ref subtreeWatcher);
            }

            private static void DisposeWatcher(ref FileSystemWatcher watcher)
            {
                if (watcher == null)
                {
                    return;
                }
                try
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                catch (Exception)
                {
                }
                watcher = null;
            }
        }
    }
}
