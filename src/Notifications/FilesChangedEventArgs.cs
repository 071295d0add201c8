using System;
using System.Collections.Generic;
using System.Linq;

using Util;

namespace Notifications
{
    /// <summary>
    /// Carries the paths a monitor saw appear; the input is copied into an array so later changes
    /// to the caller's sequence are not seen.
    /// </summary>
    public sealed class FilesChangedEventArgs : EventArgs
    {
        private readonly string[] paths;
        
        public
        FilesChangedEventArgs(IEnumerable<string> paths)
        {
            Check.ArgumentNotNull(paths, "paths");
            this.paths = paths.ToArray();
        }
        
        public IReadOnlyList<string> Paths
        {
            get { return paths; }
        }
    }
}
