/*
 * Event data for a new folder size; the constructor rejects negative sizes.
 */
using System;

using Util;

namespace Notifications
{
    public sealed class SizeChangedEventArgs : EventArgs
    {
        private readonly long size;
        
        public
        SizeChangedEventArgs(long size)
        {
            Check.Argument(size, "size", x => x >= 0L);
            this.size = size;
        }
        
        public long Size
        {
            get { return size; }
        }
    }
}
