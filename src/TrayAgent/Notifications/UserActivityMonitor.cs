using System;

using Notifications;
using Util.Statistics;

namespace TrayAgent.Notifications
{
    /// <summary>
    /// Tells whether the user was active within the last maxUserIdleSeconds, by the activity the
    /// agent learns of: the main product's mouse events and activity file, and the last click.
    /// The answer is worked out again at most once per check period.
    /// </summary>
    internal sealed class UserActivityMonitor
    {
        private readonly int _maxUserIdleSeconds;
        private readonly TimeSpan _checkPeriod;
        private readonly object _sync = new object();

        private DateTime _lastCheckUtc = DateTime.MinValue;
        private bool _isActive;

        public UserActivityMonitor(int maxUserIdleSeconds, int timerCheckPeriodMs)
        {
            _maxUserIdleSeconds = maxUserIdleSeconds;
            _checkPeriod = TimeSpan.FromMilliseconds(Math.Max(0, timerCheckPeriodMs));
        }

        public bool IsActive
        {
            get
            {
                lock (_sync)
                {
                    DateTime now = DateTime.UtcNow;
                    if (now - _lastCheckUtc >= _checkPeriod)
                    {
                        _isActive = GetIdleSeconds(now) < _maxUserIdleSeconds;
                        _lastCheckUtc = now;
                    }
                    return _isActive;
                }
            }
        }

        private static long GetIdleSeconds(DateTime now)
        {
            long idle = IdleCondition.GetSecondsSinceFileWrite();
            if (AppStatistics._cnt_TrackUserActivity > 0)
            {
                long sinceClick = (long)(now - AppStatistics._time_LastClickUtc).TotalSeconds;
                if (sinceClick < idle)
                    idle = sinceClick;
            }
            return idle;
        }
    }
}
