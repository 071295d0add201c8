/*
 * Condition that is active while today's date falls within a start and end date, both set from
 * strings parsed with one fixed invariant-culture format.
 */
using System;
using System.Globalization;
using Util.IO;

namespace Notifications {
	public class DateRangeCondition : Condition {
		private DateTime _startDate;
		private DateTime _endDate;

		public DateRangeCondition(string id) : base(id) {
		}

		public string StartDate {
			set {
				// ParseExact throws on text not matching the format; a date never set stays
				// DateTime.MinValue, so without EndDate the condition is never active.
				_startDate = DateTime.ParseExact(value, StringPool.ReadPooledString(22210), CultureInfo.InvariantCulture);
			}
		}

		public string EndDate {
			set {
				_endDate = DateTime.ParseExact(value, StringPool.ReadPooledString(22210), CultureInfo.InvariantCulture);
			}
		}

		public override void ToCSV(ref string s) {
			base.ToCSV(ref s);
			// The dates are appended with DateTime's default current-culture formatting, not the
			// format used to parse them.
			s += StringPool.ReadPooledString(22231) + this._startDate;
			s += StringPool.ReadPooledString(22252) + this._endDate;
		}

		public sealed override bool IsActive() {
			// Only the date part is compared, so both boundary days are active: with start and end
			// both today, neither branch matches and true is returned.
			DateTime today = DateTime.Now.Date;
			if (today < _startDate) {
				;
			} else if (today > _endDate) {
				;
			} else {
				if (MainApplication.LogLevel > 7)
				{
					Log.Info(StringPool.ReadPooledString(22269), this.Id,
						today, _startDate, today, _endDate);
				}
				return true;
			}
			return false;
		}
	}
}
