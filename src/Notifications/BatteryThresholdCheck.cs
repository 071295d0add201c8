/*
 * Decides whether a battery alert condition holds. After the base idle condition passes, it reads
 * the battery status through BatteryStatusReader, which refreshes at most once a minute. The
 * charge and, when known, the remaining time must both be at or below their limits. The reading it
 * accepts is kept in the last* fields.
 */
using System;
using System.Collections.Generic;
using GSClient;
using Util;
using Util.Cyan;
using Util.IO;

namespace Notifications
{
	class BatteryThresholdCheck : IdleCondition
	{
		public BatteryThresholdCheck(string name, IEnumerable<Condition> conditions)
			: base(name, conditions)
		{
		}

		public int Threshold { get; set; }
		public int ThresholdMinutes { get; set; }

		public override string ClassName()
		{
			return "Battery_Agent";
		}

		public override void ToCSV(ref string s)
		{
			base.ToCSV(ref s);
			s += "," + Threshold;
			s += "," + ThresholdMinutes;
		}

		static int errCount = 0;

		public string lastPowerSource;
		public TimeSpan? lastRemaining;
		public int? lastPercent;

		public override bool IsActive()
		{
			if (!base.IsActive())
				return false;

			try
			{
				string status;
				TimeSpan? remaining;

				var percent = BatteryStatusReader.GetBatteryStatus(out status, out remaining);

				if (!percent.HasValue)
				{
					// this machine does not have a battery!
					return false;
				}

				// if Threshold is 10, that means we should only return
				// true if the battery is 10% or lower. 
				if (Threshold > 0)
				{
					if (percent.Value > Threshold)
						return false;
				}

				// in minutes of time remaining
				if (ThresholdMinutes > 0 && remaining.HasValue)
				{
					// Minutes are truncated, so 30.9 counts as 30; with no time estimate this test
					// is skipped.
					if ((int)remaining.Value.TotalMinutes > ThresholdMinutes)
						return false;
				}

				// These are set only when the check succeeds, so they hold the last matching
				// reading.
				lastPowerSource = status;
				lastRemaining = remaining;
				lastPercent = percent;

				return true;
			}
			catch (Exception ex)
			{
				if (errCount++ < 3)
					Log.Error(ex);
			}

			return false;
		}
	}
}
