/*
 * Turns a plugin's report that a configured operation finished into an active trigger when the
 * result's size and item count fall within configured bounds. TriggerBase passes each received
 * AppEvent to ProcessEvent, and an accepted event sets the flag that IsActiveCore returns. The
 * same event stores the size and count that GetPlaceholderText later puts into notification text.
 * A non-matching event from the same plugin clears that state through ResetCore, while events from
 * other actors or other plugins leave it untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BellaRio.AppEvents;
using Notifications;
using Util;
using Util.IO;

namespace TrayAgent.Notifications.Triggers {
	/// <summary>
	/// Триггер, срабатывающий по завершении операции плагина, если размер и количество обработанных элементов
	/// попадают в заданные пределы.
	/// </summary>
	internal sealed class PluginOperationFinished : TriggerBase {
		private bool _isOnlyOperationFinishedReceived;   // дополнительная логика внутри триггера
		private int _issueCount;
		private long _issueSize;


		/// <summary>
		/// Attention - no default constructor!
		/// </summary>
		public PluginOperationFinished(string name, IEnumerable<Condition> conditions, AppEventReceiver appEventListener)
			: base(name, conditions, appEventListener) {
			// The upper bounds start at their type maximums and the lower bounds at zero, so any
			// non-negative size and count passes until limits are set.
			MaxSize = long.MaxValue;
			MaxCount = int.MaxValue;
		}

		public override string ClassName() {
			return "PluginOperationFinished";
		}

		// Данные, хранящиеся в классе.
		public string Plugin {
			get;
			set;
		}
		public string Operation {
			get;
			set;
		}
		public long MinSize {
			get;
			set;
		}
		public long MaxSize {
			get;
			set;
		}
		public int MinCount {
			get;
			set;
		}
		public int MaxCount {
			get;
			set;
		}

		public override void ToCSV(ref string s) {
			base.ToCSV(ref s);
			if (Plugin != null) s += ",Plugin:" + Plugin;
			if (Operation != null) s += ",Operation:" + Operation;
			s += ",MinSize:" + MinSize;
			s += ",MaxSize:" + MaxSize;
			s += ",MinCount:" + MinCount;
			s += ",MaxCount:" + MaxCount;
		}

		/// <summary>
		/// The values come from the last accepted event, so after ResetCore the placeholders show
		/// zero.
		/// </summary>
		public override string GetPlaceholderText(string placeholder) {
			if (placeholder == NotificationManager.Placeholders.JobSize)
				return MeasurementUnitConverter.ConvertSizeToString(_issueSize);
			if (placeholder == NotificationManager.Placeholders.JobCount)
				return _issueCount.ToString(); // can'r access LocalizedResources from this class  - cross dependencies
			return base.GetPlaceholderText(placeholder);
		}

		protected override bool IsActiveCore() {
			if (MainApplication.LogLevel > 5) Log.Info("IsActiveCore for trigger {0} - {1}", ToString(), _isOnlyOperationFinishedReceived);
			return _isOnlyOperationFinishedReceived;
		}

		protected override void ResetCore() {
			_isOnlyOperationFinishedReceived = false;
			_issueCount = 0;
			_issueSize = 0;
		}

		protected override bool ProcessEvent(AppEvent appEvent) {
			var actor = appEvent.Actor as PluginActorInfo;

			// Check root node first
			if (actor == null || actor.Type != ActorType.Plugin) // we can be only this actor
				return false;              // not our candidate

			var action = (PluginActionInfo)appEvent.Action;

			// Events from other plugins return without ResetCore, so an accepted result survives
			// them.
			if (actor.Plugin != Plugin) {
				return false;
			}

			// A "finished" state whose previous state was "canceled" does not count as completion
			// and falls through to the reset below.
			if ((action.Operation == Operation) && (action.State == "finished") && (action.PrevState != "canceled")) {
				var res = appEvent.Result as PluginResultInfo;
				int count = res.Count;
				long size = res.Size;

				// Both bounds are inclusive: with MinSize 0, MaxSize 1000 and MinCount 1, an event
				// of size 1000 and count 0 fails only on the count.
				if ((size >= MinSize) && (size <= MaxSize) && (count >= MinCount) && (count <= MaxCount)) {
					if (MainApplication.LogLevel > 0) Log.Info("IsEventAppropriate for trigger {0} event finished - OK {1} {2} {3} {4} {5} {6} {7} {8}",
						ToString(), Plugin, Operation, count, size, MinSize, MaxSize, MinCount, MaxCount);
					_isOnlyOperationFinishedReceived = true;
					_issueSize = size;
					_issueCount = count;
					return true; // операция отработала и разрешение на нее есть - сообщение будет выведено
				} else {
					if (MainApplication.LogLevel > 0) Log.Info("IsEventAppropriate for trigger {0} got bad event finished {1} {2} {3} {4} {5} {6} {7} {8}",
						ToString(), Plugin, Operation, count, size, MinSize, MaxSize, MinCount, MaxCount);
				}
			} else {
				Log.Info("IsEventAppropriate for trigger {0}     event - discarding because {1} {2} {3} {4}-{5}", ToString(), Plugin, Operation, action.Operation, action.State, action.PrevState);
			}

			// Операция нас не заинтересовала - сбросим условия.
			ResetCore();
			// Reaching this point clears an earlier accepted result, so a later non-matching
			// operation of the same plugin withdraws a pending notification.
			return false;
		}
	}
}
