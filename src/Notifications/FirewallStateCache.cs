/*
 * Reports whether the firewall state is Allowed. It asks the Firewall helper at most once an hour
 * and answers from a static cached state in between, starting with a query on the first call. The
 * helper runs its commands through a bash wrapper that quotes the path and waits five seconds at
 * most.
 */
using System;
using System.Threading.Tasks;
using Util;
using Util.IO;
using Util.Security;

namespace Notifications
{
	public class FirewallStateCache
	{
		private static ExecutorResult Firewall_Executor(string path, string arg, System.Threading.CancellationToken ct)
		{
			return new ExecutorResult(Firewall_Executor_String(path, arg), null, 0);
		}

		static int errCount = 0;
		private static string Firewall_Executor_String(string path, string arg)
		{
			try
			{
				string sOutput = null;

				var task = Task.Factory.StartNew(() => {
					// The path sits in double quotes, so the characters bash still expands there
					// are escaped first.
					Bash.ExecuteScriptAndReadOutput($"\"{EscapeForDoubleQuotes(path)}\" {arg}", out sOutput);
				}, TaskCreationOptions.LongRunning);

				// max 5 seconds
				var timeout = TimeSpan.FromSeconds(5);
				var success = task.Wait(timeout);

				// On timeout or exception the output is null, and that null becomes the result's
				// first argument.
				if (success)
					return sOutput;
				else
					return null;
			}
			catch (Exception ex)
			{
				if (errCount++ < 3)
					Log.Error("Firewall_Executor", ex);
				return null;
			}
		}

		private static string EscapeForDoubleQuotes(string value)
		{
			if (value == null)
				return null;

			// Backslashes are doubled first, so the backslashes added by later replacements are
			// not doubled again; a"b becomes a\"b.
			return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
		}

		private static DateTime lastRetrieved = DateTime.MinValue;
		private static FirewallState firewallState;

		/// <summary>
		/// Makes the next CheckFirewallEnabled call query the firewall again instead of using the
		/// cached state.
		/// </summary>
		public static void ResetCache()
		{
			lastRetrieved = DateTime.MinValue;
		}

		public static bool CheckFirewallEnabled()
		{
			var elapsed = DateTime.UtcNow - lastRetrieved;
			if (elapsed.TotalMinutes < 60)
				return IsFirewallOn();

			Firewall firewall = Firewall.Create(Firewall_Executor);
			firewallState = firewall.GetFirewallState(default(System.Threading.CancellationToken));
			lastRetrieved = DateTime.UtcNow;
			return IsFirewallOn();
		}

		private static bool IsFirewallOn()
		{
			return firewallState == FirewallState.Allowed;
		}
	}
}
