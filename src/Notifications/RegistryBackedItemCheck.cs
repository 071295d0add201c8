using System;
using System.Collections.Generic;

using Util.IO;

namespace Notifications
{
	/// <summary>
	/// A registry-backed trigger that fires for one item at a time (a volume, an adapter, a disk):
	/// an item may fire at most MaxCountPerName times (when set) and not again before the parsed
	/// interval has passed since its last firing (when set). The firing is recorded by Reset, which
	/// the manager calls after the notification was shown.
	/// </summary>
	internal abstract class RegistryBackedItemCheck : RegistryBackedCheck
	{
		private const string CountKeyPrefix = "trayagent/$trigger_Count/";
		private const string DateKeyPrefix = "trayagent/$trigger_Date/";

		private string _activeItem;

		protected RegistryBackedItemCheck(string name, IEnumerable<Condition> conditions)
			: base(name, conditions)
		{
		}

		/// <summary>
		/// Looks for an item that fires now; null when there is none. Items that may not fire
		/// (see MayFire) are to be skipped.
		/// </summary>
		protected abstract string FindActiveItem();

		/// <summary>
		/// Called when the given item's firing is recorded.
		/// </summary>
		protected virtual void OnItemRecorded(string item)
		{
		}

		public override bool IsActive()
		{
			if (!base.IsActive())
				return false;

			try
			{
				_activeItem = FindActiveItem();
			}
			catch (Exception ex)
			{
				Log.Error(string.Format("{0} ({1}) check failed", ClassName(), Name), ex);
				_activeItem = null;
			}
			return _activeItem != null;
		}

		public override void Reset()
		{
			base.Reset();
			string item = _activeItem;
			_activeItem = null;
			if (item == null)
				return;

			int count = ReadRegistryInt(item, CountKeyPrefix, true);
			WriteRegistryInt(item, CountKeyPrefix, count + 1, true);
			WriteRegistryDateTime(item, DateKeyPrefix, true);
			OnItemRecorded(item);
		}

		/// <summary>
		/// Whether the item is still within its count and past its interval.
		/// </summary>
		protected bool MayFire(string item)
		{
			if (string.IsNullOrWhiteSpace(item))
				return false;

			if (MaxCountPerName > 0 && ReadRegistryInt(item, CountKeyPrefix, true) >= MaxCountPerName)
				return false;

			if (intervalSeconds > 0)
			{
				DateTime last = ReadRegistryDateTime(DateKeyPrefix, item, true);
				if (last != DateTime.MinValue && (DateTime.UtcNow - last).TotalSeconds < intervalSeconds)
					return false;
			}
			return true;
		}
	}
}
