/*
 * Base class for the directory monitors. Subclasses supply the size and the name list, and call
 * the protected On helpers, which wrap each value in event arguments and raise the matching event
 * through EventArgsExtensionMethods.Raise. Empty is one shared instance that reports size 0 and no
 * names, and raises no events.
 */
using System;
using System.Collections.Generic;

using Util;
using Util.IO;

namespace Notifications
{
    public abstract class MonitorBase : IDisposable
    {
        public abstract long DirectorySize { get; }
        public abstract IReadOnlyList<string> InstalledApplicationNames { get; }
        
        protected
        MonitorBase()
        {
        }
        
        public static readonly MonitorBase Empty = new EmptyMonitor();
        
        public event EventHandler<FilesChangedEventArgs> PathsChanged;
        public event EventHandler<ApplicationsChangedEventArgs> ApplicationsChanged;
        public event EventHandler<SizeChangedEventArgs> SizeChanged;
        
        protected void
        OnPathsChanged(IEnumerable<string> paths)
        {
            // The event field is passed by ref so that Raise reads the current subscribers itself;
            // the arguments are allocated even when nobody is subscribed.
            EventArgsExtensionMethods.Raise(new FilesChangedEventArgs(paths), this, ref PathsChanged);
        }

        protected void
        OnSizeChanged(long size)
        {
            EventArgsExtensionMethods.Raise(new SizeChangedEventArgs(size), this, ref SizeChanged);
        }
        
        protected void
        OnApplicationsChanged(IEnumerable<Util.ApplicationManagement.ApplicationInfo> information)
        {
            EventArgsExtensionMethods.Raise(new ApplicationsChangedEventArgs(information), this, ref ApplicationsChanged);
        }
        
        /// <summary>
        /// Only explicit disposal reaches Dispose(bool), always with true; no finalizer is declared
        /// here.
        /// </summary>
        public void
        Dispose()
        {
            Dispose(true);
        }
        
        /// <summary>
        /// Does nothing here; ApplicationSizeMonitor overrides it to release its watcher and
        /// timers.
        /// </summary>
        protected virtual void
        Dispose(bool calledExplicitly)
        {
        }
        
        private sealed class EmptyMonitor : MonitorBase
        {
            public override long DirectorySize
            {
                get { return 0L; }
            }
            
            public override IReadOnlyList<string> InstalledApplicationNames
            {
                get { return EmptyArray<string>.Value; }
            }
        }
    }
}
