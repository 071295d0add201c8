/*
 * Abstract base for notification conditions: each has a non-blank id fixed at construction,
 * answers IsActive, and appends its id in ToCSV.
 */
using Util;

namespace Notifications {
	public abstract class Condition {
		readonly string _id;

		public abstract bool IsActive();

		protected Condition(string id) {
			Check.ArgumentNotWhiteSpace(id, StringPool.ReadPooledString(21532));
			_id = id;
		}

		public string Id {
			get {
				return _id;
			}
		}

		public virtual void ToCSV(ref string s) {
			s += StringPool.ReadPooledString(20314) + this.Id;
		}
	}
}
