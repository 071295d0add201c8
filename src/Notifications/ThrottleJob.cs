using System;

using Util;

namespace Notifications
{
    public abstract class ThrottleJob
    {
		private readonly Func<bool> _runNowCheck;
		private readonly Func<bool> _needsFrequentRunsCheck;
        private readonly Func<bool> _inCriticalWindowCheck;
		private readonly Func<DateTime> _nextRunChecker;
		private readonly Func<TimeSpan> _rescheduleIntervalAccessor;
        private readonly string _description;
        private readonly int _priority;

		protected ThrottleJob (Func<bool> runNowCheck, Func<bool> needsFrequentRunsCheck, Func<bool> inCriticalWindowCheck, Func<DateTime> nextRunChecker, Func<TimeSpan> rescheduleIntervalAccessor, string name, int priority)
        {
            Check.ArgumentNotNull (runNowCheck, nameof(runNowCheck));
            Check.ArgumentNotNull (needsFrequentRunsCheck, nameof(needsFrequentRunsCheck));
            Check.ArgumentNotNull (inCriticalWindowCheck, nameof(inCriticalWindowCheck));
            // nextRunChecker can be null (aka disabled)
            Check.ArgumentNotNull (rescheduleIntervalAccessor, nameof(rescheduleIntervalAccessor));
            Check.ArgumentNotWhiteSpace (name, nameof(name));

            _runNowCheck = runNowCheck;
			_needsFrequentRunsCheck = needsFrequentRunsCheck;
            _inCriticalWindowCheck = inCriticalWindowCheck;
			_nextRunChecker = nextRunChecker;
			_rescheduleIntervalAccessor = rescheduleIntervalAccessor;
            _description = name;
            _priority = priority;
        }

		public string Name
		{
			get { return _description; }
		}

        public int Priority
        {
            get { return _priority; }
        }

        public virtual bool IsCancelled
        {
            get
            {
                // Cancellation is whatever the needsFrequentRunsCheck delegate returns; the
                // scheduler drops the job on its next reschedule once this is true.
                return _needsFrequentRunsCheck ();
            }
        }

        public virtual DateTime LastRunTime
        {
            get
            {
                // A null delegate means disabled; MinValue then sorts before every real time when
                // priorities tie.
                if (_nextRunChecker == null)
                    return DateTime.MinValue;
                return _nextRunChecker();
            }
        }

        protected Func<bool> ReadyCheck
        {
            get { return _runNowCheck; }
        }

        protected Func<bool> CancelCheck
        {
            get { return _needsFrequentRunsCheck; }
        }

        protected Func<bool> RunCheck
        {
            get { return _inCriticalWindowCheck; }
        }

        /// <summary>
        /// A positive value makes the scheduler wait that long instead of asking CanRun, so a job
        /// with a positive interval is never picked by a tick.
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
        public abstract bool IsReady();
    }
}
