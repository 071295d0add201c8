/*
 * Records what happened in an application as a serializable event made of four parts: the
 * application, the actor, the action and the result. AppEvent stamps that combination with a UTC
 * time. The base actor, action and result classes carry only a type, and subclasses add plugin or
 * user detail. Subclass constructors and setters validate their inputs, so invalid strings or
 * negative numbers fail when the object is built.
 */
using System;

using Util;
using Util.IO;

namespace BellaRio.AppEvents
{
	[Serializable]
	public sealed class AppInfo
	{
		public AppInfo ()
		{
		}

		public string Name { get; set; }
		public int Id { get; set; }
		public bool IsFirstLaunch { get; set; }
		public bool IsActivated { get; set; }
		public bool IsTrial { get; set; }

		/// <summary>
		/// Formats all five properties into one line; the setters do not validate, so a null Name
		/// prints as empty.
		/// </summary>
		public string DumpInfo ()
		{
			return string.Format ("Application '{0}', Id = {1}, IsFirstLaunch = {2}, IsActivated = {3}, IsTrial = {4}", Name, Id, IsFirstLaunch, IsActivated, IsTrial);
		}
	}

	[Serializable]
	public class ActorInfo
	{
		private ActorType _actor;
		public ActorInfo (ActorType actor)
		{
			_actor = actor;
		}

		public ActorType Type { get { return _actor; } }
	}

	[Serializable]
	public class ActionInfo
	{
		private ActionType _type;
		public ActionInfo (ActionType type)
		{
			_type = type;
		}

		public ActionType Type { get { return _type; } }
	}

	[Serializable]
	public class ResultInfo
	{
		protected ResultInfo ()
		{
		}

		/// <summary>
		/// Shared instance for events with no result detail; the protected constructor means new
		/// instances come only from here or from subclasses.
		/// </summary>
		public static readonly ResultInfo Empty = new ResultInfo ();
	}

	[Serializable]
	public class AppEvent
	{
		private DateTime _timeUtc;
		private AppInfo _app;
		private ActorInfo _actor;
		private ActionInfo _action;
		private ResultInfo _result;
		/// <summary>
		/// Stamps the event with the current UTC time; the internal overload lets code in this
		/// assembly supply the time instead.
		/// </summary>
		public AppEvent (AppInfo app, ActorInfo actor, ActionInfo action, ResultInfo result)
			: this (app, actor, action, result, DateTime.UtcNow)
		{}
		internal AppEvent (AppInfo app, ActorInfo actor, ActionInfo action, ResultInfo result, DateTime creationTimeUtc)
		{
			// All four parts are required, so a caller with nothing to report must pass
			// ResultInfo.Empty rather than null.
			Check.ArgumentNotNull (app, "app");
			Check.ArgumentNotNull (actor, "actor");
			Check.ArgumentNotNull (action, "action");
			Check.ArgumentNotNull (result, "result");

			_app = app;
			_actor = actor;
			_action = action;
			_result = result;
			_timeUtc = creationTimeUtc;
		}

		public DateTime EventTimeUtc { get { return _timeUtc; } }
		public AppInfo App { get { return _app; } }
		public ActorInfo Actor { get { return _actor; } }
		public ActionInfo Action { get { return _action; } }
		public ResultInfo Result { get { return _result; } }
	}

	[Serializable]
	public class PluginActorInfo : ActorInfo
	{
		private string _name;
		/// <summary>
		/// Unlike the action strings, the plugin name is stored without any check.
		/// </summary>
		public PluginActorInfo (string pluginName)
			: base (ActorType.Plugin)
		{
			_name = pluginName;
		}

		public string Plugin { get { return _name; } }
	}

	[Serializable]
	public class PluginActionInfo : ActionInfo
	{
		private string _operation;
		private string _prevState;
		private string _state;
		public PluginActionInfo (ActionType type, string operation, string prevState, string state)
			: base (type)
		{
			// All three strings go through the same whitespace check, so both the previous and the
			// new state must be given even for a one-step operation.
			Check.ArgumentNotWhiteSpace (operation, "operation");
			Check.ArgumentNotWhiteSpace (prevState, "prevState");
			Check.ArgumentNotWhiteSpace (state, "state");

			_operation = operation;
			_prevState = prevState;
			_state = state;
		}

		public string DumpInfo ()
		{
			return string.Format ("Operation = {0}, PreviousState = {1}, State = {2}", _operation, _prevState, _state);
		}

		public string PrevState { get { return _prevState; } }
		public string State { get { return _state; } }
		public string Operation { get { return _operation; } }
	}

	[Serializable]
	public sealed class PluginResultInfo : ResultInfo
	{
		private long _size;
		private int _count;

		/// <summary>
		/// Leaves both Size and Count at zero; Count can only be changed through its setter.
		/// </summary>
		public PluginResultInfo ()
		{
		}

		public PluginResultInfo (long size)
		{
			// The accepted range is 0 to long.MaxValue, so any negative size throws.
			Check.ArgumentInRange (size, "size", 0L, long.MaxValue);
			_size = size;
		}

		public string DumpInfo ()
		{
			return string.Format ("Size = {0}, Count = {1}", _size, _count);
		}

		public long Size {
			get { return _size; }
			set {
				Check.ArgumentInRange (value, "value", 0L, long.MaxValue);
				_size = value;
			}
		}

		public int Count {
			get { return _count; }
			set {
				// Same rule as Size: zero or more, up to int.MaxValue.
				Check.ArgumentInRange (value, "value", 0, int.MaxValue);
				_count = value;
			}
		}
	}

	[Serializable]
	public class UserActorInfo : ActorInfo
	{
		public UserActorInfo ()
			: base (ActorType.User)
		{}
	}

	[Serializable]
	public class UserActionInfo : ActionInfo
	{
		private string _window;
		public UserActionInfo (ActionType type, string window)
			: base (type)
		{
			// Whitespace-checked like the plugin action strings, since the window is the only
			// detail a user action carries.
			Check.ArgumentNotWhiteSpace (window, "window");
			_window = window;
		}

		public string WindowId { get { return _window; } }
	}

}
