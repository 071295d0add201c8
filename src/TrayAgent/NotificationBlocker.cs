/*
 * Keeps the set of blocked notification kinds in user-scoped application settings. The
 * NotificationBlocker singleton copies the stored array into a list on first use and answers
 * IsBlocked from that list. After each Block or Unblock, it writes the whole list back, which
 * saves the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Util;
using Util.IO;
using Util.Statistics;

using Notifications;


namespace TrayAgent
{
internal class TrayAgentSettingsCore : System.Configuration.ApplicationSettingsBase
{
	[System.Configuration.UserScopedSetting()]
	public NotificationKind[] BlockedNotifications {
		get {
			try {
				NotificationKind[] stored = (NotificationKind[])this[ StringPool.ReadPooledString(7858) ];
				if( stored != null )
					Log.Info( StringPool.ReadPooledString(7899) + stored.Count().ToString() );
				// A missing setting or any read error yields an empty array, so the getter does
				// not return null.
				return stored ?? EmptyArray<NotificationKind>.Value;
			} catch( Exception ex ) {
				Log.Error( ex );
				return EmptyArray<NotificationKind>.Value;
			}
		}
		set {
			// Null is rejected before the try, so it throws rather than being logged; errors while
			// storing or saving are only logged.
			Check.ArgumentNotNull( value, StringPool.ReadPooledString(7360) );
			try {
				this[ StringPool.ReadPooledString(7858) ] = value;
				Save();
				Log.Info( StringPool.ReadPooledString(7954) + value.Count().ToString() );
			} catch( Exception ex ) {
				Log.Error( ex );
			}
		}
	}
}
}

namespace Notifications
{
class NotificationBlocker
{
	private NotificationBlocker()
	{
		Log.Trace( StringPool.ReadPooledString(7801) );
		settings = new TrayAgent.TrayAgentSettingsCore();
		blockedNotifications = settings.BlockedNotifications.ToList();
	}

	/// <summary>
	/// Lazy defers the settings read until Instance is first used and by default builds a single
	/// instance even across threads.
	/// </summary>
	static readonly Lazy<NotificationBlocker> s_lazy_singleton = new Lazy<NotificationBlocker>( () => new NotificationBlocker() );
	public static NotificationBlocker Instance { get { return s_lazy_singleton.Value; } }

	public bool IsBlocked( NotificationKind kind )
	{
		Log.Trace( StringPool.ReadPooledString(7456) );
		return blockedNotifications.Contains( kind );
	}

	public void Block( NotificationKind kind )
	{
		Log.Trace( StringPool.ReadPooledString(7543) );
		// Blocking a kind that is already blocked throws ArgumentException before anything
		// changes.
		if( blockedNotifications.Contains( kind ) )
			throw new ArgumentException( String.Format( StringPool.ReadPooledString(7622), kind ) );
		blockedNotifications.Add( kind );
		settings.BlockedNotifications = blockedNotifications.ToArray();
	}

	public void Unblock( NotificationKind kind )
	{
		Log.Trace( StringPool.ReadPooledString(7671) );
		// Unblocking a kind that is not in the list throws ArgumentException, and the settings are
		// not rewritten.
		if( !blockedNotifications.Remove( kind ) )
			throw new ArgumentException( String.Format( StringPool.ReadPooledString(7754), kind ) );
		settings.BlockedNotifications = blockedNotifications.ToArray();
	}

	readonly TrayAgent.TrayAgentSettingsCore settings;
	readonly List<NotificationKind> blockedNotifications;
}
}
