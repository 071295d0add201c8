/*
 * Wraps a throttled job as a set of callbacks: the constructor checks and stores delegates for
 * running, cancellation, readiness, last-run time and reschedule interval, plus a name and
 * priority. Subclasses supply CanRun and Run, reaching the stored delegates through the protected
 * accessors. The scheduler reads IsCancelled, Interval, Priority and LastRunTime to drop, delay
 * and order jobs, and since these invoke delegates on each use, their answers can change from one
 * tick to the next.
 */
using System;

using Util;

namespace Notifications
{
    public abstract class ThrottleJob
    {
		private readonly Func<bool> _run;
		private readonly Func<bool> _cancelledCheck;
        private readonly Func<bool> _canRunCheck;
		/// <summary>
		/// May be null; LastRunTime then reports DateTime.MinValue, which the scheduler's ordering
		/// treats as earlier than any real last-run time.
		/// </summary>
		private readonly Func<DateTime> _lastRunAccessor;
		private readonly Func<TimeSpan> _rescheduleIntervalAccessor;
        private readonly string _name;
        /// <summary>
        /// The scheduler sorts due jobs in ascending order, so a lower value here comes first, and
        /// it picks at random only among jobs tied with the first one.
        /// </summary>
        private readonly int _priority;

		protected ThrottleJob (Func<bool> run, Func<bool> cancelledCheck, Func<bool> canRunCheck, Func<DateTime> lastRunAccessor, Func<TimeSpan> rescheduleIntervalAccessor, string name, int priority)
        {
            Check.ArgumentNotNull (run, nameof(run));
            Check.ArgumentNotNull (cancelledCheck, nameof(cancelledCheck));
            Check.ArgumentNotNull (canRunCheck, nameof(canRunCheck));
            // lastRunAccessor can be null (aka disabled)
            Check.ArgumentNotNull (rescheduleIntervalAccessor, nameof(rescheduleIntervalAccessor));
            Check.ArgumentNotWhiteSpace (name, nameof(name));

            _run = run;
			_cancelledCheck = cancelledCheck;
            _canRunCheck = canRunCheck;
			_lastRunAccessor = lastRunAccessor;
			_rescheduleIntervalAccessor = rescheduleIntervalAccessor;
            _name = name;
            _priority = priority;
        }

		public string Name
		{
			get { return _name; }
		}

        public int Priority
        {
            get { return _priority; }
        }

        public virtual bool IsCancelled
        {
            get
            {
                // Cancellation is whatever the cancelledCheck delegate returns; the
                // scheduler drops the job on its next reschedule once this is true.
                return _cancelledCheck ();
            }
        }

        public virtual DateTime LastRunTime
        {
            get
            {
                // Without an accessor the job counts as never run, so among jobs of equal priority
                // it sorts ahead of any job that has run.
                if (_lastRunAccessor == null)
                    return DateTime.MinValue;
                return _lastRunAccessor();
            }
        }

        protected Func<bool> RunAction
        {
            get { return _run; }
        }

        protected Func<bool> CancelCheck
        {
            get { return _cancelledCheck; }
        }

        protected Func<bool> CanRunCheck
        {
            get { return _canRunCheck; }
        }

        /// <summary>
        /// Returned uninvoked; the scheduler uses a positive result as the delay in milliseconds,
        /// and only a zero or negative one lets CanRun decide whether the job is due now.
        /// </summary>
        public Func<TimeSpan> Interval
        {
            get { return _rescheduleIntervalAccessor; }
        }

        /// <summary>
        /// Indicates whether this job is due to run now.
        /// </summary>
        public abstract bool CanRun();

        /// <summary>
        /// Performs the job when the scheduler picks it.
        /// </summary>
        public abstract bool Run();
    }
}
