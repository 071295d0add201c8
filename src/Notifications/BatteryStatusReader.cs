using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Util;
using Util.Cyan;
using Util.IO;

namespace Notifications
{
	/*		Below is output form the 'pmset -g batt' command, with different 
	 * 		power and current state. Assume normal power is connected to AC,
	 * 		or it can be connected to Internal Battery. Sample output provided.
	 * 
	 * 		Currently drawing from 'AC Power'
	 * 			-InternalBattery-0 100%; charged; 0:00 remaining
	 * 		Currently drawing from 'Battery Power'
	 * 			-InternalBattery-0 100%; discharging; (no estimate)
	 * 		Currently drawing from 'Battery Power'
	 * 			-InternalBattery-0 5%; discharging; 1:11 remaining
	 * 
	 * 		after plugging the battery into AC power:
	 * 			Now drawing from 'AC Power'
	 * 			-InternalBattery-0 (id=3211363)        100%; charged; 0:00 remaining present: true
	 *			Now drawing from 'Battery Power'
	 *			-InternalBattery-0 (id=3211363)        100%; discharging; (no estimate) present: true
	 *			Now drawing from 'Battery Power'
	 * 			-InternalBattery-0 (id=3211363)        100%; discharging; 7:04 remaining present: true
	 * 			Now drawing from 'Battery Power'
	 * 			-InternalBattery-0 (id=3211363)        99%; discharging; 7:44 remaining present: true
	 * 			Now drawing from 'Battery Power'
	 * 			-InternalBattery-0 (id=3211363)        9%; discharging; 7 remaining present: true 
	 * 			Now drawing from 'Battery Power'
	 * 			-InternalBattery-0 (id=3211363)        9%; discharging; 12:07:44 remaining present: true
	 */

	public class BatteryStatusReader
	{
		const bool Debug = true;

		public const string SampleAcChargedOutput = "Currently drawing from 'AC Power'\r\n -InternalBattery-0 100%; charged; 0:00 remaining\r\n";
		public const string SampleBatteryNoEstimateOutput = "Currently drawing from 'Battery Power'\r\n -InternalBattery-0 100%; discharging; (no estimate)\r\n";

		public const string SampleBatteryLowOutput = "Currently drawing from 'Battery Power'\r\n -InternalBattery-0 5%; discharging; 1:11 remaining\r\n";

		public const string SampleNowAcOutput = "Now drawing from 'AC Power'\r\n -InternalBattery-0 (id=3211363)    100%; charged; 0:00 remaining present: true\r\n";

		public const string SampleNowBatteryNoEstimateOutput = "Now drawing from 'Battery Power'\r\n -InternalBattery-0 (id=3211363)    100%; discharging; (no estimate) present: true\r\n";
		public const string SampleNowBattery704Output = "Now drawing from 'Battery Power'\r\n -InternalBattery-0 (id=3211363)    100%; discharging; 7:04 remaining present: true\r\n";
		public const string SampleNowBattery99Output = "Now drawing from 'Battery Power'\r\n -InternalBattery-0 (id=3211363)    99%; discharging; 7:44 remaining present: true\r\n";
		public const string SampleNowBattery9Output = "Now drawing from 'Battery Power'\r\n -InternalBattery-0 (id=3211363)    9%; discharging; 7 remaining present: true\r\n";
		public const string SampleNowBatteryLongRemainingOutput = "Now drawing from 'Battery Power'\r\n -InternalBattery-0 (id=3211363)    9%; discharging; 12:07:44 remaining present: true\r\n";

		const string TimeoutResult = "timeout";

		static string overrideOutput = null;

		/// <summary>
		/// Sets a fixed text to parse instead of running pmset, and clears the timer and error
		/// count so the next call parses it at once. Passing null goes back to running pmset.
		/// </summary>
		public static void SetOverrideOutput(string text)
		{
			overrideOutput = text;
			lastQueried = DateTime.MinValue;
			pmset_errCount = 0;
		}

		static string Query_pmset_Output()
		{
			if (overrideOutput != null)
			{
				return overrideOutput;
			}

			try
			{
				string sOutput = null;

				var task = Task.Factory.StartNew(() => {
					Bash.ExecuteScriptAndReadOutput("pmset -g batt", out sOutput);
				}, TaskCreationOptions.LongRunning);

				// max 5 seconds
				var timeout = TimeSpan.FromSeconds(5);
				// A query slower than five seconds counts as a failure; the task is not cancelled
				// and may still be running.
				var success = task.Wait(timeout);

				if (success)
					return sOutput;
				else
					return TimeoutResult;
			}
			catch (Exception ex)
			{
				if (errCount++ < 3)
					Log.Error("Batt.Query_pmset_Output()", ex);
				return null;
			}
		}
		static int errCount = 0;

		static int? GetCachedPower(out string powerStatus, out TimeSpan? remaining)
		{
			powerStatus = powerStatusValue;
			remaining = timeRemainingValue;
			return batteryValue;
		}

		static DateTime lastQueried = DateTime.MinValue;
		static int pmset_errCount = 0;
		static string powerStatusValue = null;
		static TimeSpan? timeRemainingValue = default(TimeSpan?);
		static int? batteryValue = default(int?);

		public static int? GetBatteryStatus(out string powerStatus, out TimeSpan? remaining)
		{
			// After ten failures in a row pmset is never queried again and only cached values are
			// returned. The count goes past ten on each later call, so the message is logged once.
			if (pmset_errCount >= 10)
			{
				if (pmset_errCount++ == 10)
					Log.Error("Error querying PMSET every minute, disabling it.");

				return GetCachedPower(out powerStatus, out remaining);
			}

			var elapsed = DateTime.UtcNow - lastQueried;
			// Limits pmset to once a minute; calls in between get the last parsed values.
			if (elapsed.TotalMinutes < 1)
				return GetCachedPower(out powerStatus, out remaining);

			string pmsetOutput = Query_pmset_Output();

			if (string.IsNullOrEmpty(pmsetOutput) || pmsetOutput == TimeoutResult)
			{
				// lastQueried is not updated on failure, so the next call retries immediately
				// until the limit is reached.
				++pmset_errCount;
				return GetCachedPower(out powerStatus, out remaining);
			}

			pmset_errCount = 0;

			// A successful read resets the error run and starts the one-minute window. A machine
			// with no battery still counts as a success and caches null.
			lastQueried = DateTime.UtcNow;

			var power = GetPowerInternal(pmsetOutput, out powerStatus, out remaining);
			batteryValue = power;
			powerStatusValue = powerStatus;
			timeRemainingValue = remaining;

			return power;
		}

		static int? GetPowerInternal(string text, out string powerStatus, out TimeSpan? remaining)
		{
			powerStatus = null;
			remaining = default(TimeSpan?);

			try
			{
				if (text.IndexOf("-InternalBattery-0") == -1)
				{
					// this machine does not have a battery!
					return null;
				}

				// The id group is optional so both the "Currently drawing" and "Now drawing" forms
				// match. For "99%; discharging; 7:44" group 1 is 99 and group 2 is "discharging".
				var regex = new Regex(@"\-InternalBattery\-0(?:\s*\(id=\d+\))?[^\d]+(\d+)%\;\s([^;]+)");
				var matches = regex.Matches(text);

				// Group[1] is the battery %
				var numText = matches[0].Groups[1].Value;
				// Group[2] is the status
				var statusText = matches[0].Groups[2].Value;

				var battPowerValue = Int32.Parse(numText);

				powerStatus = statusText.Trim();

				var timeEnd = text.IndexOf("remaining");

				if (timeEnd != -1)
				{
					// Steps back from "remaining" over spaces and tabs to the last character of
					// the time token.
					timeEnd--;
					while (timeEnd > 0)
					{
						if (text[timeEnd] != ' ' && text[timeEnd] != '\t')
							break;

						timeEnd--;
					}
					var chars = new char[] { ' ', '\t' };
					// The token starts after the space or tab before it, which Trim removes from
					// the substring.
					var timeStart = text.LastIndexOfAny(chars, timeEnd);
					if (timeStart != -1)
					{
						var timeString = text.Substring(timeStart, timeEnd - timeStart + 1).Trim();

						// now timestring is '7:04'
						var split = timeString.Split(new char[] { ':' });

						var vals = new int[split.Length];

						for (int i = 0; i < split.Length; i++)
						{
							vals[i] = Int32.Parse(split[i]);
						}

						int? remainingMinutes = null;

						if (split.Length == 3)
						{
							// Three parts are read as days, hours and minutes: "12:07:44" gives
							// 12*1440 + 7*60 + 44 = 17744 minutes.
							remainingMinutes = vals[0] * 60 * 24 + vals[1] * 60 + vals[2];
						}
						else if (split.Length == 2)
						{
							// "7:04" gives 7*60 + 4 = 424 minutes; a single part such as "7" is
							// plain minutes.
							remainingMinutes = (vals[0] * 60 + vals[1]);
						}
						else if (split.Length == 1)
						{
							remainingMinutes = vals[0];
						}

						if (remainingMinutes.HasValue)
						{
							remaining = TimeSpan.FromMinutes(remainingMinutes.Value);
						}
					}
				}

				return battPowerValue;
			}
			catch (Exception)
			{
				// A failed parse returns null, which callers treat as having no battery, and
				// remaining stays null.
				return null;
			}
		}
	}
}
