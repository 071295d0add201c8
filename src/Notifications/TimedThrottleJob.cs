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
            Func<bool> runNowCheck,
            Func<bool> needFrequentRunsCheck,
            Func<bool> criticalWindowCheck,
            Func<DateTime> nextRunCheck,
            Func<TimeSpan> rescheduleIntervalAccessor,
            string name,
            int priority)
            : base (runNowCheck, needFrequentRunsCheck, criticalWindowCheck, nextRunCheck, rescheduleIntervalAccessor, name, priority)
        {
            // Zero or negative substitution intervals are rejected here; the value is stored but
            // nothing in this class reads it.
            Check.Argument (degenerateCaseSubstitutionInterval, nameof (degenerateCaseSubstitutionInterval), IsPositive);

            _timeLastRun = timeLastRun;
            _degenerateCaseSubstitutionInterval = degenerateCaseSubstitutionInterval;
        }

        public override bool CanRun ()
        {
            // Being due is decided by the criticalWindowCheck delegate, not by the run-now check.
            return RunCheck ();
        }

        public override bool IsReady ()
        {
            // Running the job means calling the runNowCheck delegate; its result only selects the
            // log message.
            return ReadyCheck ();
        }

        private static bool IsPositive (TimeSpan interval)
        {
            return interval.TotalSeconds > 0;
        }
    }
}
