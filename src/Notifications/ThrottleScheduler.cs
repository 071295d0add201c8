using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using Util;
using Util.IO;

namespace Notifications
{
    /// <summary>
    /// There is one timer which during a tick evaluates all subscribed checks to run now or reschedule.
    /// </summary>
    public sealed class ThrottleScheduler
    {
        /// <summary>
        /// Timeout for the next check when no check is due and none has an interval.
        /// </summary>
        private const int DefaultDelayInMilliSeconds = 10000;

        /// <summary>
        /// The known checks that will be considered when scheduling.
        /// </summary>
        private readonly List<ThrottleJob> _knownChecks = new List<ThrottleJob>();

        /// <summary>
        /// The timer that evaluates all checks.
        /// </summary>
        private readonly Timer _schedulingTimer;

        /// <summary>
        /// A barrier to protect against (unlikely) re-entrant calls into <see cref="Reschedule"/>.
        /// </summary>
        private int _schedulingTimerIsBusy = 0;

        /// <summary>
        /// Verbosity level.
        /// </summary>
        public static int LogLevel = 0;

        #region Singleton

        private static readonly Lazy<ThrottleScheduler> g_LazyInstance
            = new Lazy<ThrottleScheduler> (() => new ThrottleScheduler ());

        /// <summary>
        /// Default singleton instance.
        /// </summary>
        public static ThrottleScheduler Instance
        {
            get { return g_LazyInstance.Value; }
        }

        #endregion

        /// <summary>
        /// Creates an isolated instance.
        /// </summary>
        public static ThrottleScheduler Create()
        {
            return new ThrottleScheduler();
        }

        /// <summary>
        /// constructor that creates a timer that is turned off.
        /// </summary>
        private ThrottleScheduler()
        {
            _schedulingTimer = new Timer (OnTimerTick);
        }

        /// <summary>
        /// Optionally invoked after each timer tick.
        /// </summary>
        public Func<bool> CompletedCallback;

        /// <summary>
        /// Log the registered checks.
        /// </summary>
        /// <param name="forceCheck"><code>true</code> also logs the delay, interval and run state of each check</param>
        public void LogJobs (bool forceCheck = true)
        {
            lock (_knownChecks)
            {
                foreach (var check in _knownChecks)
                {
                    Log.Info ("SchedulingTimer::Subscribe() - {0}", check.Name);
                    
                    if (forceCheck)
                    {
                        var next = GetTimeToNextScheduledRun(check);
                        var interval = check.Interval();
                        bool runNow = check.CanRun();
                        Log.Info ("SchedulingTimer::Subscribe() - {0}, {1}, {2}",next, interval, runNow);
                    }
                }
            }

        }

        /// <summary>
        /// Drop cancelled checks and restart the timer for the nearest remaining check.
        /// </summary>
        /// <returns>the number of registered checks</returns>
        public int Reschedule ()
        {
            if (LogLevel > 2)
            {
                Log.Info ("SchedulingTimer::ForceRemoveAll() - stack trace");
            }

            // Only the first caller gets a count of 1; any overlapping caller undoes its increment
            // and returns 0 instead of the job count.
            if (Interlocked.Increment (ref _schedulingTimerIsBusy) != 1)
            {
                Interlocked.Decrement (ref _schedulingTimerIsBusy);
                Log.Error ("SchedulingTimer::ForceRemoveAll() - re-entrant call into schedule");
                return 0;
            }

            try
            {
                long minDelay = -1;
                string nearestJobName = string.Empty;

                // make sure the timer is no longer running (simplifies the logic)
                _schedulingTimer.Change (Timeout.Infinite, Timeout.Infinite);
                
                lock (_knownChecks)
                {
                    // Removal and the minimum search share one pass, so a cancelled job never sets
                    // the delay. Example: delays 5000, -1, 0 remove the second job and give 0.
                    _knownChecks.RemoveAll (check =>
                    {
                        long delay = GetTimeToNextScheduledRun (check);

                        if (delay == -1)
                        {
                            Log.Info ("SchedulingTimer::Reschedule() - removing cancelled check '{0}'", check.Name);
                            return true;
                        }

                        if (minDelay == -1 || minDelay > delay)
                        {
                            minDelay = delay;
                            nearestJobName = check.Name;
                        }

                        return false;
                    });
                }

                if (minDelay != -1)
                {
                    long? clampedFrom = null;

                    // Clamp to between one second and one minute, e.g. 0 becomes 1000 and 90000
                    // becomes 60000, so a due job cannot re-fire in a tight loop and a long wait
                    // is re-evaluated each minute.
                    if (minDelay > 60000)
                    {
                        clampedFrom = minDelay;
                        minDelay = 60000;
                    }
                    else if (minDelay < 1000)
                    {
                        clampedFrom = minDelay;
                        minDelay = 1000;
                    }

                    var timerChanged = _schedulingTimer.Change (Math.Max (minDelay, 0L), Timeout.Infinite);

                    if (!timerChanged)
                    {
                        Log.Error ("SchedulingTimer::StopTimer() - Failed to change the timer");
                    }

                    if (LogLevel > 2)
                    {
                        string clampNote = null;

                        if (clampedFrom.HasValue)
                        {
                            clampNote = string.Format (" (adjusted from {0} seconds)", clampedFrom / 1000);
                        }

                        Log.Info (string.Format ("SchedulingTimer::Reschedule() - next run in {0} seconds for '{1}'{2}", minDelay / 1000, nearestJobName, clampNote));
                    }
                }
                else
                {
                    Log.Info ("SchedulingTimer::Reschedule() - no checks to schedule");
                }
            }
            catch (Exception e)
            {
                // The counter is released before rethrowing, or every later call would be refused
                // as re-entrant.
                Interlocked.Decrement (ref _schedulingTimerIsBusy);
                Log.Error (e);
                throw;
            }

            Interlocked.Decrement (ref _schedulingTimerIsBusy);

            // Read outside the lock, so a concurrent Add or Unschedule can make the count off by
            // one.
            return _knownChecks.Count;
        }

        /// <summary>
        /// Fire the scheduling timer immediately.
        /// </summary>
        public void RunNow ()
        {
            if (_schedulingTimer == null)
                return;

            // A due time of 0 queues a tick at once on a thread-pool thread; the tick itself ends
            // with Reschedule.
            var timerChanged = _schedulingTimer.Change (0, Timeout.Infinite);
            
            if (!timerChanged)
            {
                Log.Error ("SchedulingTimer::StopTimer() - Failed to change the timer");
            }
        }

        /// <summary>
        /// Create a <see cref="ThrottleJob"/> instance and add it to the order of check evaluation
        /// </summary>
        /// <param name="timeLastRun">time that the subscribed check last run</param>
        /// <param name="degenerateCaseSubstitutionInterval">delay before running again, must be positive</param>
        /// <param name="deferReschedule"><c>false</c> to reschedule right away</param>
        /// <returns></returns>
        public ThrottleJob Schedule (
            DateTime timeLastRun,
            TimeSpan degenerateCaseSubstitutionInterval,
            Func<bool> run,
            Func<bool> cancelledCheck,
            Func<bool> canRunCheck,
            Func<DateTime> lastRunAccessor,
            Func<TimeSpan> rescheduleIntervalAccessor,
            string name,
            bool deferReschedule,
            int priority)
        {
            var check = new TimedThrottleJob(
                timeLastRun,
                degenerateCaseSubstitutionInterval,
                run,
                cancelledCheck,
                canRunCheck,
                lastRunAccessor,
                rescheduleIntervalAccessor,
                name,
                priority);

            Add (check, deferReschedule);
            
            return check;
        }

        /// <summary>
        /// Add a new check to the existing array of checks.
        /// </summary>
        /// <param name="check">the new check</param>
        /// <param name="deferReschedule"><c>false</c> to reschedule right away</param>
        internal void Add (ThrottleJob check, bool deferReschedule)
        {
            Check.ArgumentNotNull (check, nameof (check));

            lock (_knownChecks)
            {
                
                // Duplicates are checked by reference equality, so two distinct jobs with the same
                // name are both kept.
                if (_knownChecks.Contains (check))
                {
                    var eMessage = string.Format ("SchedulingTimer::SubScribe() - The check '{0}' has already been registered", check);

                    Log.Error (eMessage);

                    return;
                }

                _knownChecks.Add (check);
            }

            // Deferring lets many jobs be added with one Reschedule at the end; until then a new
            // job waits for the current timer.
            if (!deferReschedule)
            {
                Reschedule ();
            }
        }

        /// <summary>
        /// Remove all checks with the given name.
        /// </summary>
        /// <param name="name">the value of <see cref="ThrottleJob.Name"/></param>
        /// <returns>the number of checks removed</returns>
        public int Unschedule(string name)
        {
            return Unschedule(name, true);
        }

        /// <summary>
        /// Remove all checks with the given name.
        /// </summary>
        /// <param name="name">the value of <see cref="ThrottleJob.Name"/></param>
        /// <param name="restartTimer">true to reschedule when a check was removed</param>
        /// <returns>the number of checks removed</returns>
        public int Unschedule(string name, bool restartTimer)
        {
            Check.ArgumentNotWhiteSpace (name, nameof (name));

            var count = 0;

            lock (_knownChecks)
            {
                // Every job with this name is removed, not only the first.
                count = _knownChecks.RemoveAll (check => check.Name == name);
            }

            if (restartTimer)
            {
                // When nothing was removed the timer is left as it was.
                if (count > 0)
                {
                    Reschedule();
                }
            }

            return count;
        }

        /// <summary>
        /// Get the delay until the given check should run.
        /// </summary>
        /// <param name="check">the check to evaluate</param>
        /// <returns>-1 when the check is cancelled, 0 when it can run now, otherwise the delay in milliseconds</returns>
        private long GetTimeToNextScheduledRun(ThrottleJob check)
        {
            if (check.IsCancelled)
            {
                if (LogLevel > 1)
                {
                    Log.Info("SchedulingTimer::GetTimeToNextScheduledRun() - '{0}' is not schedulable", check);
                }

                // -1 marks cancellation to Reschedule, which then drops the job.
                return -1;
            }

            var nextRun = check.Interval();
            // The interval wins over CanRun: a positive interval is the delay even if the job
            // could run now, so only jobs with zero or negative intervals can return 0.
            if (nextRun.TotalMilliseconds > 0)
                return (long) nextRun.TotalMilliseconds;

            if (check.CanRun())
                return 0;

            // A job that is not due and has no interval is checked again after 10 seconds.
            return DefaultDelayInMilliSeconds;
        }

        /// <remarks>Own thread context</remarks>
        private void OnTimerTick(object state)
        {
            if (LogLevel > 2)
            {
                Log.Info ("SchedulingTimer::OnTimerTick() - stack trace");
            }

            ThrottleJob[] dueChecks;

            lock (_knownChecks)
            {
                // The due set is copied under the lock so the chosen job runs without holding it,
                // which lets it call Add or Unschedule.
                dueChecks = _knownChecks
                    .Where (check => GetTimeToNextScheduledRun(check) == 0)
                    .ToArray ();
            }

            if (LogLevel > 3)
            {
                Log.Info (string.Format ("SchedulingTimer::OnTimerTick() - {0} needs foreground pulses", dueChecks.Length));
            }

            if (dueChecks.Length > 0)
            {
                // Ascending sort puts the lowest Priority value first, so a lower number is a
                // higher priority.
                Array.Sort (dueChecks, ComparePriority);
                var countTopPriority = 0;
                ThrottleJob priorityCheck = null;

                foreach (ThrottleJob check in dueChecks)
                {
                    // Count the leading run that compares equal to the first; since ties also
                    // compare LastRunTime, this is the set with the same priority and same last
                    // run.
                    if ((priorityCheck != null) && (ComparePriority (check, priorityCheck) != 0))
                        break;

                    priorityCheck = check;

                    countTopPriority += 1;
                }

                var random = new Random ();
                // Next(count) returns 0 to count - 1, always inside the leading run, as count is
                // at least 1 here.
                var pickIndex = random.Next (countTopPriority);
                var pickedCheck = dueChecks[pickIndex];

                if (LogLevel > 0)
                {
                    Log.Info ("SchedulingTimer::OnTimerTick() - Calling {0} - index {1}", pickedCheck, pickIndex);
                }

                // An exception thrown here escapes the timer callback and skips the Reschedule
                // below, leaving the timer stopped.
                var done = pickedCheck.Run ();

                if (done)
                {
                    if (LogLevel > 1)
                    {
                        Log.Info ("SchedulingTimer::OnTimerTick() - Performed check : {0}", pickedCheck);
                    }
                }
                else
                {
                    if (LogLevel > 1)
                    {
                        Log.Info ("SchedulingTimer::OnTimerTick() - No performed check : {0}", pickedCheck);
                    }
                }
            }

            // The timer is one-shot, so it fires again only because of this call.
            Reschedule ();

            if (CompletedCallback != null)
            {
                // The callback's result is ignored.
                CompletedCallback ();
            }
        }

        /// <summary>
        /// Order <see cref="OnTimerTick"/> evaluations by <see cref="ThrottleJob.Priority"/>, then by <see cref="ThrottleJob.LastRunTime"/>.
        /// </summary>
        /// <param name="lhsCheck">left hand check operand to compare</param>
        /// <param name="rhsCheck">right hand check operand to compare</param>
        /// 
        /// <return>negative relationship, zero equals or positive rlationship as expected in normal comparers</return>
        private int ComparePriority (ThrottleJob lhsCheck, ThrottleJob rhsCheck)
        {
            if (lhsCheck.Priority > rhsCheck.Priority)
            {
                return 1;
            }
            else if (lhsCheck.Priority < rhsCheck.Priority)
            {
                return -1;
            }

            var lhsLastRun = lhsCheck.LastRunTime;
            var rhsLastRun = rhsCheck.LastRunTime;

            if (lhsLastRun == rhsLastRun)
            {
                // Equal real times are logged as suspicious; equal MinValue values are the normal
                // case for disabled accessors.
                if ((lhsCheck.LastRunTime != DateTime.MinValue) && (LogLevel > 0))
                    Log.Error (string.Format ("SchedulingTimer::OnComparePriority() - NextRunTime accessors should be disabled if they return a constant DateTime.MinValue ({0})", lhsLastRun));

                return 0;
            }
            else if (lhsLastRun > rhsLastRun)
            {
                // An earlier last-run time sorts first, so among equal priorities the job that ran
                // least recently leads.
                return 1;
            }

            return -1;
        }
    }
}
