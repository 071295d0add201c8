/*
 * Binds one fixed action to its own ActionThrottle, so callers can ask for a throttled run with a
 * parameterless Schedule call.
 */
using System;

namespace Notifications
{
	public class ThrottledAction
	{
		readonly ActionThrottle mThrottle;
		readonly Action mAction;

		/// <summary>
		/// The defaults give a fixed wait of throttleInterval between runs.
		/// </summary>
		public ThrottledAction(Action action, int throttleInterval)
			: this(action, throttleInterval, 1, 1)
		{
		}

		public ThrottledAction(Action action, int throttleInterval, int fixedPercent, int maxMultiple)
		{
			Util.Check.ArgumentNotNull(action, nameof(action));

			mThrottle = new ActionThrottle(throttleInterval, fixedPercent, maxMultiple);
			mAction = action;
		}

		public void Schedule()
		{
			mThrottle.Schedule(mAction);
		}
	}
}
