using System;
using System.Collections.Generic;

using Util.IO;

namespace Notifications
{
	/// <summary>
	/// Fires when free memory is low: at most MaxAvailableSize bytes and/or at most
	/// MaxAvailableSpacePercent of the physical memory. A limit of zero or less is not checked;
	/// with both unset the trigger never fires.
	/// </summary>
	internal sealed class QuotaCheck : RegistryBackedItemCheck
	{
		public QuotaCheck(string name, IEnumerable<Condition> conditions)
			: base(name, conditions)
		{
		}

		public long MaxAvailableSize { get; set; }
		public double MaxAvailableSpacePercent { get; set; }

		public override string ClassName()
		{
			return "QuotaCheck";
		}

		protected override string FindActiveItem()
		{
			if (MaxAvailableSize <= 0 && MaxAvailableSpacePercent <= 0)
			{
				Log.Warn(string.Format("{0}: no memory limit set", Name));
				return null;
			}

			string item = ClassName();
			if (!MayFire(item))
				return null;

			ulong free = QuotaProbe.GetFreeMemory();
			if (MaxAvailableSize > 0 && free > (ulong)MaxAvailableSize)
				return null;

			if (MaxAvailableSpacePercent > 0)
			{
				ulong total = Util.NativeHelpers.GetSystemInformation().PhysicalMemory;
				if (total == 0 || (double)free / total * 100.0 > MaxAvailableSpacePercent)
					return null;
			}
			return item;
		}
	}
}
