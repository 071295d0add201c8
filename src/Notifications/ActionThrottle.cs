/*
 * Runs actions on tasks chained one after another, so that runs are spaced apart. Each Schedule
 * call appends one run, after a delay that lasts until the gap since the last run's end reaches an
 * interval scaled by that run's duration. Calls that arrive while a run is still queued are
 * dropped.
 */
using Util.IO;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Notifications
{
	public class ActionThrottle
	{
		/// <summary>
		/// With percent and multiple both 1, the wait is always exactly throttleInterval, since it
		/// is capped at 1 × interval.
		/// </summary>
		public ActionThrottle(int throttleInterval)
			: this(throttleInterval, 1, 1)
		{
		}

		public ActionThrottle(int throttleInterval, int fixedPercent, int maxMultiple)
		{
			Util.Check.ArgumentInRange(throttleInterval, nameof(throttleInterval), 100, int.MaxValue);
			Util.Check.ArgumentInRange(fixedPercent, nameof(fixedPercent), 1, int.MaxValue);
			Util.Check.ArgumentInRange(maxMultiple, nameof(maxMultiple), 1, int.MaxValue);
			mFixedInterval = throttleInterval;
			mFixedPercent = fixedPercent;
			mMaxMultiple = maxMultiple;
		}

		public void Schedule(Action action)
		{
			Util.Check.ArgumentNotNull(action, nameof(action));
			int dynamicWaitingTime = 0;

			lock (mLockObject) {
				if (mCurrentTask == null) {
					mCurrentTask = Task.Factory.StartNew(() => InvokeImpl(action));
				}
				else {
					// A queued task that has not started already covers this request, so the call
					// is dropped; continuations stay WaitingForActivation until their antecedent
					// ends.
					switch (mCurrentTask.Status) {
						case TaskStatus.Created:
						case TaskStatus.WaitingForActivation:
						case TaskStatus.WaitingToRun:
							return;
						default:
							break;
					}

					// Example: interval 1000, percent 3, last run 500 ms and multiple 2 give
					// max(1000, 1500) = 1500, which is under the 2000 cap, so 1500 ms.
					int waitingTime = Math.Max(mFixedInterval, mFixedPercent * mLastInvokeDuration);
					waitingTime = Math.Min(mMaxMultiple * mFixedInterval, waitingTime);

					// This is the remaining wait counted from the end of the last completed run;
					// zero, negative or small results skip the delay.
					dynamicWaitingTime = (int)(mLastInvokeTime + TimeSpan.FromMilliseconds(waitingTime) - DateTime.Now).TotalMilliseconds;
					if (dynamicWaitingTime > THRESHOLD_INTERVAL) {
						mCurrentTask = mCurrentTask.ContinueWith((_) => { using (var t = Task.Delay(dynamicWaitingTime)) { t.Wait(); } });
					}
					// Continuations run whether the previous task succeeded or faulted, so the
					// chain goes on after a failing action.
					mCurrentTask = mCurrentTask.ContinueWith((_) => InvokeImpl(action));
				}}

			if (dynamicWaitingTime > THRESHOLD_INTERVAL) {
				Log.Trace("ActionThrottle DynamicInterval = {0}", dynamicWaitingTime);
			}
		}

		readonly object mLockObject = new object();

		/// <summary>
		/// If the action throws, no duration or time is recorded and the task faults.
		/// </summary>
		void InvokeImpl(Action action)
		{
			Stopwatch stopWatch = Stopwatch.StartNew();
			action();

			// Time between the INVOCATION of this method and the NEXT INVOCATION
			// (NOT include WaitingTime/DynamicInterval because the delay time of Task.Delay() can not be predictted)

			lock (mLockObject) {
				mLastInvokeDuration = (int)stopWatch.ElapsedMilliseconds;
				mLastInvokeTime = DateTime.Now;
			}

			stopWatch.Stop();
		}

		const int THRESHOLD_INTERVAL = 50; // msec
		DateTime mLastInvokeTime;
		int mLastInvokeDuration;
		Task mCurrentTask;
		int mFixedPercent;
		readonly int mFixedInterval;
		int mMaxMultiple;
	}
}
