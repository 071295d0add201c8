using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Notifications
{
	/// <summary>
	/// Fires while a network adapter is connected; AdapterName and ConnectionSpeed (megabits per
	/// second) describe it for the web data.
	/// </summary>
	internal sealed class NetworkDetails : RegistryBackedItemCheck
	{
		public NetworkDetails(string name, IEnumerable<Condition> conditions)
			: base(name, conditions)
		{
		}

		public string AdapterName { get; private set; }

		public int ConnectionSpeed { get; private set; }

		public override string ClassName()
		{
			return "NetworkDetails";
		}

		protected override string FindActiveItem()
		{
			foreach (NetworkInterface adapter in NetworkAdapters.GetConnected())
			{
				if (!MayFire(adapter.Name))
					continue;
				AdapterName = adapter.Name;
				ConnectionSpeed = NetworkAdapters.GetSpeedMbps(adapter);
				return adapter.Name;
			}
			return null;
		}
	}
}
