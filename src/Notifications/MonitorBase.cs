using System;
using System.Collections.Generic;

using Util;
using Util.IO;

namespace Notifications
{
    /// <summary>
    /// Base for monitors that report installed applications and directory size; subclasses raise
    /// the events through the protected helpers.
    /// </summary>
    public abstract class MonitorBase : IDisposable
    {
        public abstract long DirectorySize { get; }
        public abstract IReadOnlyList<string> InstalledApplicationNames { get; }
        
        protected
        MonitorBase()
        {
        }
        
        /// <summary>
        /// Shared monitor that reports zero size and no applications and never raises events, for
        /// use when nothing should be watched.
        /// </summary>
        public static readonly MonitorBase Empty = new EmptyMonitor();
        
        public event EventHandler<FilesChangedEventArgs> PathsChanged;
        public event EventHandler<ApplicationsChangedEventArgs> ApplicationsChanged;
        public event EventHandler<SizeChangedEventArgs> SizeChanged;
        
        protected void
        OnPathsChanged(IEnumerable<string> paths)
        {
            var arguments = new FilesChangedEventArgs(paths);
            EventArgsExtensionMethods.Raise(arguments, this, ref PathsChanged);
        }

        protected void
        OnSizeChanged(long size)
        {
            var arguments = new SizeChangedEventArgs(size);
            EventArgsExtensionMethods.Raise(arguments, this, ref SizeChanged);
        }
        
        protected void
        OnApplicationsChanged(IEnumerable<Util.ApplicationManagement.ApplicationInfo> information)
        {
            var arguments = new ApplicationsChangedEventArgs(information);
            EventArgsExtensionMethods.Raise(arguments, this, ref ApplicationsChanged);
        }
        
        /// <summary>
        /// Only explicit disposal reaches Dispose2, always with true; no finalizer is declared
        /// here.
        /// </summary>
        public void
        Dispose()
        {
            Dispose2(true);
        }
        
        protected virtual void
        Dispose2(bool calledExplicitly)
        {
        }
        
        /// <summary>
        /// Null-object monitor: every query returns an empty or zero result.
        /// </summary>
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
