using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Notifications
{
	/// <summary>
	/// Fires while a network adapter is connected: the adapter named Target when it is set,
	/// otherwise any; Target then names the adapter that fired.
	/// </summary>
	internal sealed class NonEmptyCheck : RegistryBackedItemCheck
	{
		private string _configuredTarget;
		private string _target;

		public NonEmptyCheck(string name, IEnumerable<Condition> conditions)
			: base(name, conditions)
		{
		}

		/// <summary>
		/// The adapter to watch, as configured; once the trigger fires, the adapter that fired.
		/// </summary>
		public string Target
		{
			get { return _target; }
			set { _configuredTarget = value; _target = value; }
		}

		public override string ClassName()
		{
			return "NonEmptyCheck";
		}

		protected override string FindActiveItem()
		{
			foreach (NetworkInterface adapter in NetworkAdapters.GetConnected())
			{
				if (!string.IsNullOrWhiteSpace(_configuredTarget) && !string.Equals(adapter.Name, _configuredTarget, StringComparison.Ordinal))
					continue;
				if (!MayFire(adapter.Name))
					continue;
				_target = adapter.Name;
				return adapter.Name;
			}
			return null;
		}
	}
}
