using System;
using System.Collections.Generic;

using GSClient;

using Util;
using Util.Statistics;

using TrayAgent.Notifications;
using Triggers = TrayAgent.Notifications.Triggers;

namespace Notifications
{
    internal sealed class NotificationFactory
    {
        private readonly MonitorBase _monitor;
        private readonly NotificationPolicy _policy;
        private readonly NotificationActionHandler _handler;
        private readonly AppEventReceiver _appEventReceiver;
        private readonly MessageStorage<BellaRio.AppEvents.AppEvent> _messageStorage;

        /// <summary>
        /// Default wiring: popup policy, a fresh action handler and a message storage named from
        /// the string pool.
        /// </summary>
        public NotificationFactory(MonitorBase monitor, AppEventReceiver appEventReceiver) :
            this(
                monitor,
                appEventReceiver,
                new PopupPolicy(),
                new NotificationActionHandler(),
                new MessageStorage<BellaRio.AppEvents.AppEvent>(StringPool.ReadPooledString(25637)))
        {
        }

        public NotificationFactory(
            MonitorBase monitor,
            AppEventReceiver appEventReceiver,
            NotificationPolicy policy,
            NotificationActionHandler handler,
            MessageStorage<BellaRio.AppEvents.AppEvent> messageStorage)
        {
            // Every dependency must be non-null; the monitor checks in CreateTrigger are therefore
            // always true after this.
            Check.ArgumentNotNull(monitor, StringPool.ReadPooledString(25656));
            Check.ArgumentNotNull(appEventReceiver, StringPool.ReadPooledString(25681));
            Check.ArgumentNotNull(policy, StringPool.ReadPooledString(24451));
            Check.ArgumentNotNull(handler, StringPool.ReadPooledString(24420));
            Check.ArgumentNotNull(messageStorage, StringPool.ReadPooledString(25714));

            this._monitor = monitor;
            this._appEventReceiver = appEventReceiver;
            this._policy = policy;
            this._handler = handler;
            this._messageStorage = messageStorage;
        }

        /// <summary>
        /// Maps a condition name to its class by exact, case-sensitive comparison; unknown names
        /// throw NotSupportedException.
        /// </summary>
        public Condition CreateCondition(string kind, string condition)
        {
            Check.ArgumentNotWhiteSpace(kind, "kind");

            // A null condition text falls back to the kind name itself, e.g. kind "IsLowDiskSpace"
            // with null gets "IsLowDiskSpace".
            string textCondition = condition ?? kind;

            if (kind == "IsUserActive")
                return new IsUserActive(textCondition);
            if (kind == "AppIsNotActivated")
                return new AppIsNotActivated(textCondition);
            if (kind == "AppIsActivated")
                return new AppIsActivated(textCondition);
            if (kind == "NOT_Inet_and_NOT_AppIsActivated")
                return new NOT_Inet_and_NOT_AppIsActivated(textCondition);
            if (kind == "NoInet_PreCheck")
                return new NoInet_PreCheck(textCondition);
            if (kind == "IsLowDiskSpace")
                return new IsLowDiskSpace(textCondition);
            // The three main-app checks receive the raw condition, not the fallback, so null
            // reaches their constructors unchanged.
            if (kind == "IsMainAppRunning")
                return new IsMainAppRunning(condition, false);
            if (kind == "IsMainAppSilentlyRunning")
                return new IsMainAppRunning(condition, true);
            // Unlike the two kinds above, this one passes no silent flag.
            if (kind == "IsMainAppNameRunning")
                return new IsMainAppRunning(condition);
            if (kind == "IsAvActivated")
                return new IsAvActivated(textCondition);
            if (kind == "IsMainAppNotActive")
                return new IsMainAppNotActive(textCondition);
            // This kind name maps to a date-range condition.
            if (kind == "IsTestUserActive")
                return new DateRangeCondition(textCondition);
            throw new NotSupportedException(string.Format("Unknown type: {0}", kind));
        }

        /// <summary>
        /// The kind is only validated; the returned options are keyed by uniqueid, or by kind when
        /// uniqueid is null.
        /// </summary>
        public NotificationInfo CreateNotificationInfo(string kind, string uniqueid)
        {
            string uniqueid1 = Check.ArgumentNotWhiteSpace(kind, "kind");
            string uniqueid2 = uniqueid ?? kind;
            return new NotificationInfo(uniqueid2);
        }

        /// <summary>
        /// Maps a trigger name to its class; conditions and inner triggers are passed through
        /// unchanged and unknown names throw NotSupportedException.
        /// </summary>
        internal IdleCondition CreateTrigger(
            string textKind, 
            string condition, 
            IEnumerable<Condition> innerTriggers)
        {
            string triggername = Check.ArgumentNotWhiteSpace(textKind, "kind");
            if (textKind == StringPool.ReadPooledString(25107))
            {
                if (this._monitor != null)
                    return new ActiveAppCondition(this._monitor, condition, innerTriggers);
            }
            if (textKind == StringPool.ReadPooledString(25138) && this._monitor != null)
                return new AppCountCondition(this._monitor, condition, innerTriggers);
            if (textKind == StringPool.ReadPooledString(23313))
                return new DefaultIdleCondition(condition, innerTriggers);
            if (textKind == StringPool.ReadPooledString(25183))
                return new Triggers.PluginOperationFinished(condition, innerTriggers, this._appEventReceiver);
            if (textKind == StringPool.ReadPooledString(25230))
                return new PluginEventTrigger(condition, innerTriggers, this._appEventReceiver, this._messageStorage);
            if (textKind == StringPool.ReadPooledString(25271))
                return new UserActionTrigger(condition, innerTriggers, this._appEventReceiver);
            // The web trigger matches either its literal name or a pooled alias, and binds to the
            // current main application.
            if (textKind == "WebNotificationTrigger" || textKind == StringPool.ReadPooledString(25351))
                return new Triggers.WebNotificationTrigger(MainApplication.Current, condition, innerTriggers);
            if (textKind == StringPool.ReadPooledString(25396))
                return new FreeSpaceCheck(condition, innerTriggers);
            if (textKind == StringPool.ReadPooledString(25429))
                return new QuotaCheck(condition, innerTriggers);
            if (textKind == StringPool.ReadPooledString(25464))
                return new MountWatchCheck(condition, innerTriggers);
            if (textKind == StringPool.ReadPooledString(25491))
                return new NonEmptyCheck(condition, innerTriggers);
            if (textKind == StringPool.ReadPooledString(25524))
                return new NetworkDetails(condition, innerTriggers);
            if (textKind == StringPool.ReadPooledString(25547))
                return new BatteryThresholdCheck(condition, innerTriggers);
            throw new NotSupportedException(string.Format("Unknown type: {0}", textKind));
        }

        /// <summary>
        /// Web kinds get their own agents; every other kind falls back to the action panel
        /// provider.
        /// </summary>
        public ExtraInfo BuildNotification(NotificationInfo info, IdleCondition condition)
        {
            Check.ArgumentNotNull(info, "info");

            if (info.Kind == NotificationKind.WebNotificationQueue)
                return new WebNotificationQueue(this._handler, this._policy, info, condition);

            if (info.Kind == NotificationKind.WebNotification)
                return new WebNotificationAgent(this._handler, this._policy, info, condition);

            return new ActionNotificationProvider(this._handler, this._policy, info, condition);
        }
    }
}
