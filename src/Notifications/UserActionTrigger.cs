using System;
using System.Collections.Generic;
using System.Diagnostics;
using Util;
using Util.IO;
using BellaRio.AppEvents;

namespace Notifications {
	/// <summary>
	/// Trigger that is active (true) if the actor of an BellaRio.AppEvents.AppEvent is an User
	/// and the associated <see cref="UserActionInfo"/> is of the type given by <see cref="Action"/>.
	/// <br />
	/// <see cref="WindowId"/> - optional Id of an element in the Window where user preformed an action.
	/// </summary>
	internal sealed class UserActionTrigger : TriggerBase
	{
		private bool _isUserActionReceived;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ActionType _action;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _windowId;

		public UserActionTrigger(string name, IEnumerable<Condition> conditions, AppEventReceiver appEventListener)
			: base(name, conditions, appEventListener) {
		}

		public override string ClassName() {
			return "UserActionTrigger";
		}

		public ActionType Action {
			get { return _action; }
			set { _action = value; }
		}
		
		public string WindowId
		{
			get { return _windowId; }
			set { _windowId=value; }
		}

		/// <summary>
		/// Writes this object to CSV line.
		/// </summary>
		/// <param name="s">Input/Output line.</param>
		public override void ToCSV(ref string s) {
			base.ToCSV(ref s);
			s += ",Action:" + Action;
			if (WindowId!=null) s+= ",WindowId:" + WindowId;

		}

		protected override bool IsActiveCore() {
			return _isUserActionReceived;
		}

		protected override void ResetCore() {
			_isUserActionReceived = false;
		}

		protected override bool ProcessEvent(AppEvent appEvent) {
			// Actor is dereferenced without a null check, so an event without an actor throws
			// here.
			var actor = appEvent.Actor;

			if (actor.Type != BellaRio.AppEvents.ActorType.User) // Actor может не только человеком быть - уходим в reset.
			{
				// Any non-user event cancels a pending match, so the user action must be the
				// latest event seen.
				ResetCore();
				return false;
			}

			var action = appEvent.Action as UserActionInfo;
			if (action != null) {
				// Check root node first
				if (action.Type == Action && (string.IsNullOrWhiteSpace(WindowId) || WindowId == action.WindowId)) {
					if (MainApplication.LogLevel > 0)
						Log.Info("IsEventAppropriate for trigger {0} {1} successed. Action is {2}, WindowId is {3}", ToString(), Name, Action.ToString(), WindowId??string.Empty);
					_isUserActionReceived = true;
					return true;
				}
			}

			// A user action of another type or window also clears an earlier match.
			ResetCore();
			return false;
		}
	}
}
