using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Util.IO;

namespace Notifications
{
	/// <summary>
	/// The connected network adapters, for the network triggers: up (or of unknown state with an
	/// address), not loopback.
	/// </summary>
	internal static class NetworkAdapters
	{
		public static NetworkInterface[] GetConnected()
		{
			try
			{
				return NetworkInterface.GetAllNetworkInterfaces().Where(IsConnected).ToArray();
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				return new NetworkInterface[0];
			}
		}

		/// <summary>
		/// Speed in megabits per second; 0 when not known.
		/// </summary>
		public static int GetSpeedMbps(NetworkInterface adapter)
		{
			try
			{
				long speed = adapter.Speed;
				return speed > 0 ? (int)Math.Min(int.MaxValue, speed / 1000000) : 0;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		private static bool IsConnected(NetworkInterface adapter)
		{
			try
			{
				if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					return false;
				if (adapter.OperationalStatus != OperationalStatus.Up && adapter.OperationalStatus != OperationalStatus.Unknown)
					return false;
				return adapter.GetIPProperties().UnicastAddresses.Any(a =>
					(a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6)
					&& !System.Net.IPAddress.IsLoopback(a.Address) && !a.Address.IsIPv6LinkLocal);
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
