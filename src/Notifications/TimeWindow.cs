/*
 * An immutable time span in which Start never comes after End, because an inverted range collapses
 * to an empty window.
 */
using System;

namespace Notifications
{
    public sealed class TimeWindow
    {
        private readonly DateTime _start;
        private readonly DateTime _finish;

        public TimeWindow (DateTime start, DateTime finish)
        {
            // For example, start 10:00 and finish 09:00 gives a window of zero length at 09:00.
            if (start >= finish)
            {
                _start = _finish = finish;
            }
            else
            {
                _start = start;
                _finish = finish;
            }
        }

        public TimeWindow (DateTime start, TimeSpan duration) : this (start, start.Add (duration))
        {
        }

        public DateTime Start
        {
            get { return _start; }
        }

        public DateTime End
        {
            get { return _finish; }
        }
    }
}
