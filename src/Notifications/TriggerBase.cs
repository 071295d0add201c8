using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Util;
using Util.IO;
using BellaRio.AppEvents;

namespace Notifications {
	/// <summary>
	/// Base class for AppObservers. Contains basic logic to process event of type AppEvent.
	/// </summary>
	internal abstract class TriggerBase : IdleCondition {
		// Порог времени выполнения IsActive() в миллисекундах, после которого пишется отладочное сообщение.
		private const int SlowIsActiveThresholdMs = 100;

		/// <summary>
		/// Subscribed in the constructor and unsubscribed by Detach.
		/// </summary>
		private readonly AppEventReceiver _eventListener;

		// требует, чтобы последнее принятое событие пришло от приложения, запущенного первым
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _isFirstLaunch;

		/// <summary>
		/// Checked in IsAppStateAppropriate: when set, an accepted event whose app is not marked as
		/// first launch keeps the trigger inactive.
		/// </summary>
		public bool IsFirstLaunch {
			get { return _isFirstLaunch; }
			set { _isFirstLaunch = value; }
		}

		// указывает, что триггер нужно обрабатывать только если приложение, приславшее событие, запущено на данный момент
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _isTheSameApp;

		/// <summary>
		/// When set, the trigger stays inactive unless a process with the product name and the
		/// remembered app's Id is still running.
		/// </summary>
		public bool IsTheSameApp {
			get { return _isTheSameApp; }
			set { _isTheSameApp = value; }
		}

		/// <summary>
		/// Writes first part of this trigger to CSV line. Decendant should continue for end of line
		/// EventType, Conditions
		/// </summary>
		/// <param name="s"></param>
		public override void ToCSV(ref string s) {
			// Base fields go first, so descendants append their own fields after these two flags.
			base.ToCSV(ref s);
			s += ",IsFirstLaunch:" + (IsFirstLaunch ? "true" : "false");
			s += ",IsTheSameApp:" + (IsTheSameApp ? "true" : "false");
		}

		//--------------------
		// Constructor
		//---------

		/// <summary>
		/// Initialize a new instance of the <see cref="TriggerBase"/> class. 
		/// </summary>
		protected TriggerBase(string name, IEnumerable<Condition> conditions, AppEventReceiver appEventListener) : base(name, conditions) {
			Check.ArgumentNotNull(appEventListener, "appEventListener");
			_eventListener = appEventListener;
			// Events can arrive before any poll of IsActive, so the handler is attached
			// immediately and starts the idle timer on first use.
			_eventListener.AppEventReceived += OnAppEventReceived;
		}

		public override void Detach() {
			_eventListener.AppEventReceived -= OnAppEventReceived;
		}

		//--------------------
		// IsActive()
		//---------

		/// <summary>
		/// Measures execution time of IsActive() methods
		/// </summary>
		/// <returns></returns>
		public sealed override bool IsActive() {
			bool res = false;
			Stopwatch sw = Stopwatch.StartNew();
			try {
				// Short-circuit order matters: the cheap descendant flag is checked first, and the
				// process lookup in IsAppStateAppropriate runs only when everything else already
				// passed.
				res = IsActiveCore() && base.IsActive() && IsAppStateAppropriate();
				return res;
			} finally {
				// Runs in finally, so slow calls are logged even if a check throws; res is then
				// still false.
				long elapsedMs = sw.ElapsedMilliseconds;
				if (elapsedMs>SlowIsActiveThresholdMs) {
					Log.Debug("IsActive for {0} took {1} millseconds, returns {2}", Name, elapsedMs, res);
				}
			}
		}

		/// <summary>
		/// Сбрасывает состояние триггера и перезапускает таймер состояния.
		/// </summary>
		public sealed override void Reset() {
			// The timer is restarted rather than cleared, so after Reset the idle interval counts
			// from this moment.
			if (_stateTimer!=null) _stateTimer.Restart();
			// Clearing the remembered app makes a later IsTheSameApp check fail until a new event
			// is accepted.
			_prevApp = null;
			ResetCore();
		}

		/// <summary>
		/// Decendants must implement this method to express their main logic
		/// </summary>
		/// <returns>true if Active, false otherwise</returns>
		protected abstract bool IsActiveCore();

		/// <summary>
		/// Reset trigger state. 
		/// </summary>
		protected abstract void ResetCore();

		/// <summary>
		/// Start timer describing trigger state. 
		/// </summary>
		protected void RestartIdleTimer() {
			// Creates the timer lazily; it stays null until the first event or this call.
			if (_stateTimer==null) {
				_stateTimer=Stopwatch.StartNew();
			} else {
				_stateTimer.Restart();
			}
		}

		//--------------------
		// Event processing
		//---------

		/// <summary>
		/// Processing procedure for a received Event handled in this instance.
		/// It should return true or false, depending on whether a given event causes the state
		/// of the current instance to change and should result in IsActive returning true.
		/// </summary>
		/// <returns><c>Returns</c> true iff the event is accepted by this observer.</returns>
		protected abstract bool ProcessEvent(AppEvent appEvent);

		/// <summary>
		/// Handler of incoming events dispatched via <see cref="AppEventReceiver"/>.
		/// If <see cref="ProcessEvent(AppEvent)"/> accepts the event, the app of the event is remembered
		/// and the state timer is restarted.
		/// </summary>
		/// <param name="sender">Instance of a class that dispatched an event to his listener.</param>
		/// <param name="appEventReceivedArgs">Instance of a <see cref="AppEventArgs"/> class that contains event data.</param>
		private void OnAppEventReceived(object sender, AppEventArgs appEventReceivedArgs) {
			// Diagnostic only; App, Actor and Action may each be null, so each is read behind its
			// own check.
			if (MainApplication.LogLevel > 0) {
				DateTime eventTime = appEventReceivedArgs.AppEvent.EventTimeUtc;
				string appInfo = null, actorType = null, actionType = null;
				if(appEventReceivedArgs.AppEvent.App!=null) appInfo = appEventReceivedArgs.AppEvent.App.DumpInfo();
				if(appEventReceivedArgs.AppEvent.Actor!=null) actorType = appEventReceivedArgs.AppEvent.Actor.Type.ToString();
				if(appEventReceivedArgs.AppEvent.Action!=null) actionType = appEventReceivedArgs.AppEvent.Action.Type.ToString();
				Log.Info(string.Format("AppEventObserverBase.OnAppEventReceived {0} was called by event at {1}-{2}-{3}, results={4})", this.ToString(), eventTime.ToString("sffff"), actorType, actionType, appInfo));
			}
			// Any received event, accepted or not, starts the timer once, so IsIdleEnough can
			// measure from it instead of returning false forever.
			if (_stateTimer == null)
				_stateTimer=Stopwatch.StartNew();
			var currentApp = appEventReceivedArgs.AppEvent.App;
			// Process result returned from concrete decendant
			if (ProcessEvent(appEventReceivedArgs.AppEvent)) {
				// Success
				_prevApp = currentApp;
				// Only accepted events restart the idle countdown; rejected events leave the
				// running timer alone.
				RestartIdleTimer();
			}
		}

		/// <summary>
		/// Прошло ли достаточно времени бездействия с момента последнего принятого события
		/// </summary>
		/// <returns>true - если продолжаем обработку, false - нет</returns>
		public override bool IsIdleEnough() {
			// Zero or negative idle time disables the wait entirely, including the base idle
			// check.
			if (this.UserIdleTimeSeconds <= 0) {
				if (MainApplication.LogLevel > 6)
					Log.Info("CurrentStateIsAppropriate for trigger {0} -user idle tries are ignored", Name, this.UserIdleTimeSeconds);
				return true;
			}

			// No event has arrived yet, so there is nothing to measure idleness from.
			if (_stateTimer==null) {
				if (MainApplication.LogLevel > 6)
					Log.Info("CurrentStateIsAppropriate for trigger {0} - false due to _stateTimer is null", Name);
				return false;
			}

			// Example: with UserIdleTimeSeconds 30 and 12.5 s elapsed since the last accepted
			// event, this returns false.
			if (_stateTimer.Elapsed.TotalSeconds<this.UserIdleTimeSeconds) {
				if (MainApplication.LogLevel > 6)
					Log.Info("CurrentStateIsAppropriate for trigger {0} - false due to elapsed seconds have not passed yet{1} < {2}", Name, _stateTimer.Elapsed.TotalSeconds, this.UserIdleTimeSeconds);
				return false;
			}

			// The base idle condition is consulted only after the trigger's own timer has passed.
			if (!base.IsIdleEnough()) {
				return false;
			}

			if (MainApplication.LogLevel > 6)
				Log.Info("CurrentStateIsAppropriate for trigger {0} - true", Name);
			return true;
		}

		/// <summary>
		/// Проверяет требования IsFirstLaunch и IsTheSameApp к приложению последнего принятого события.
		/// </summary>
		private bool IsAppStateAppropriate() {
			// A null previous app passes this check; only a known app that is not a first launch
			// blocks it.
			if (IsFirstLaunch && _prevApp != null && !_prevApp.IsFirstLaunch)
				return false;
			if (IsTheSameApp && !IsPrevAppRunning())
				return false;
			return true;
		}

		/// <summary>
		/// Запущено ли еще приложение, приславшее последнее принятое событие.
		/// </summary>
		private bool IsPrevAppRunning() {
			if (_prevApp == null)
				return false;
			// Processes are matched by this agent's configured product name, then filtered by the
			// remembered app's Id.
			string productName = MainApplication.Current.ProductName;
			if (string.IsNullOrWhiteSpace(productName))
				return false;
			int[] processIds = ProcessManager.GetCurrentUserProcessIdsByName(productName);
			return processIds.Contains(_prevApp.Id);
		}


		//Private fields
		private Stopwatch _stateTimer;

		private BellaRio.AppEvents.AppInfo _prevApp;

	}
}
