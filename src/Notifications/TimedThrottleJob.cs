/*
 * The concrete job that the scheduler's Schedule method builds. It passes every delegate to
 * ThrottleJob and answers CanRun and Run by calling the stored canRun and run delegates directly.
 * It also keeps the initial last-run time and the substitution interval given at creation, and the
 * interval must pass IsPositive.
 */
using System;

using Util;

namespace Notifications
{
    internal sealed class TimedThrottleJob : ThrottleJob
    {
        private DateTime _timeLastRun;
        private readonly TimeSpan _degenerateCaseSubstitutionInterval;

        public TimedThrottleJob (
            DateTime timeLastRun,
            TimeSpan degenerateCaseSubstitutionInterval,
            Func<bool> run,
            Func<bool> cancelledCheck,
            Func<bool> canRunCheck,
            Func<DateTime> lastRunAccessor,
            Func<TimeSpan> rescheduleIntervalAccessor,
            string name,
            int priority)
            : base (run, cancelledCheck, canRunCheck, lastRunAccessor, rescheduleIntervalAccessor, name, priority)
        {
            // Check.Argument applies IsPositive here, so TimeSpan.Zero or any negative interval
            // fails the check.
            Check.Argument (degenerateCaseSubstitutionInterval, nameof (degenerateCaseSubstitutionInterval), IsPositive);

            _timeLastRun = timeLastRun;
            _degenerateCaseSubstitutionInterval = degenerateCaseSubstitutionInterval;
        }

        public override bool CanRun ()
        {
            // Being due is decided by the canRunCheck delegate.
            return CanRunCheck ();
        }

        public override bool Run ()
        {
            // Running the job means calling the run delegate; its result only selects the
            // log message.
            return RunAction ();
        }

        /// <summary>
        /// Compares TotalSeconds as a double, so a span as small as one tick (100 ns) still counts
        /// as positive.
        /// </summary>
        private static bool IsPositive (TimeSpan interval)
        {
            return interval.TotalSeconds > 0;
        }
    }
}
