using System;
using System.Collections.Generic;

using TrayAgent.Notifications;

namespace Notifications
{
	/// <summary>
	/// Fires when free disk space is low, by the limits of IsLowDiskSpace: MaxAvailableSize bytes
	/// and/or MaxAvailableSpacePercent of the disk.
	/// </summary>
	internal sealed class FreeSpaceCheck : RegistryBackedItemCheck
	{
		private readonly IsLowDiskSpace _lowDiskSpace;

		public FreeSpaceCheck(string name, IEnumerable<Condition> conditions)
			: base(name, conditions)
		{
			_lowDiskSpace = new IsLowDiskSpace(name);
		}

		public long MaxAvailableSize
		{
			get { return _lowDiskSpace.MaxAvailableSize; }
			set { _lowDiskSpace.MaxAvailableSize = value; }
		}

		public double MaxAvailableSpacePercent
		{
			get { return _lowDiskSpace.MaxAvailableSpacePercent; }
			set { _lowDiskSpace.MaxAvailableSpacePercent = value; }
		}

		public override string ClassName()
		{
			return "FreeSpaceCheck";
		}

		protected override string FindActiveItem()
		{
			string item = ClassName();
			if (!MayFire(item))
				return null;
			return _lowDiskSpace.IsActive() ? item : null;
		}
	}
}
