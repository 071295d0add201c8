/*
 * Builds the parts of the notification system from text names: conditions, triggers, notification
 * settings and the notification objects themselves. Kind strings are compared exactly, case
 * included, and each name maps to one class, while an unknown name ends in NotSupportedException.
 * The factory holds a monitor, an event receiver, a message store, a policy and an action handler,
 * and hands each only to the classes that need it. As a result, every notification built by one
 * factory shares the same policy and handler.
 */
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
        /// <summary>
        /// Passed only to the two monitor-based triggers.
        /// </summary>
        private readonly MonitorBase _monitor;
        private readonly NotificationPolicy _policy;
        private readonly NotificationActionHandler _handler;
        private readonly AppEventReceiver _appEventReceiver;
        /// <summary>
        /// Used only by PluginEventTrigger; the short constructor creates it from a pooled string.
        /// </summary>
        private readonly MessageStorage<BellaRio.AppEvents.AppEvent> _messageStorage;

        /// <summary>
        /// Supplies a default policy, handler and message storage, then runs the full constructor.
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
            // Each argument is checked before any field is assigned.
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

        public Condition CreateCondition(string kind, string id)
        {
            Check.ArgumentNotWhiteSpace(kind, "kind");

            // A null id falls back to the kind name itself, e.g. kind "IsLowDiskSpace"
            // with null gets "IsLowDiskSpace".
            string conditionId = id ?? kind;

            // Names are matched with ordinal, case-sensitive equality, so "isuseractive" falls
            // through to the final throw.
            if (kind == "IsUserActive")
                return new IsUserActive(conditionId);
            if (kind == "AppIsNotActivated")
                return new AppIsNotActivated(conditionId);
            if (kind == "AppIsActivated")
                return new AppIsActivated(conditionId);
            if (kind == "NOT_Inet_and_NOT_AppIsActivated")
                return new NOT_Inet_and_NOT_AppIsActivated(conditionId);
            if (kind == "NoInet_PreCheck")
                return new NoInet_PreCheck(conditionId);
            if (kind == "IsLowDiskSpace")
                return new IsLowDiskSpace(conditionId);
            // The three main-app checks receive the raw id, not the fallback, so null
            // reaches their constructors unchanged.
            if (kind == "IsMainAppRunning")
                return new IsMainAppRunning(id, false);
            if (kind == "IsMainAppSilentlyRunning")
                return new IsMainAppRunning(id, true);
            // Without the flag argument, this form picks the constructor overload that takes only
            // the id.
            if (kind == "IsMainAppNameRunning")
                return new IsMainAppRunning(id);
            if (kind == "IsAvActivated")
                return new IsAvActivated(conditionId);
            if (kind == "IsMainAppNotActive")
                return new IsMainAppNotActive(conditionId);
            // This name yields a DateRangeCondition, not a class of the same name.
            if (kind == "IsTestUserActive")
                return new DateRangeCondition(conditionId);
            // Reached for every kind not listed above, including the trigger names that
            // CreateTrigger accepts.
            throw new NotSupportedException(string.Format("Unknown type: {0}", kind));
        }

        public NotificationInfo CreateNotificationInfo(string kind, string uniqueid)
        {
            Check.ArgumentNotWhiteSpace(kind, "kind");
            // Only null is replaced: an empty uniqueid stays empty, while kind "Popup" with a null
            // uniqueid gets an info named "Popup".
            return new NotificationInfo(uniqueid ?? kind);
        }

        /// <summary>
        /// Maps a trigger name to its class; the name and the conditions are passed through
        /// unchanged and unknown names throw NotSupportedException.
        /// </summary>
        internal IdleCondition CreateTrigger(
            string textKind, 
            string name, 
            IEnumerable<Condition> conditions)
        {
            Check.ArgumentNotWhiteSpace(textKind, "kind");
            // The pooled strings are compared the same exact way as the literals in
            // CreateCondition.
            if (textKind == StringPool.ReadPooledString(25107))
            {
                // With a null monitor, this branch returns nothing and the kind falls through the
                // remaining checks, so it ends in the throw unless another pooled string equals
                // it.
                if (this._monitor != null)
                    return new ActiveAppCondition(this._monitor, name, conditions);
            }
            if (textKind == StringPool.ReadPooledString(25138) && this._monitor != null)
                return new AppCountCondition(this._monitor, name, conditions);
            if (textKind == StringPool.ReadPooledString(23313))
                return new DefaultIdleCondition(name, conditions);
            // The three event-driven triggers share the same app event receiver.
            if (textKind == StringPool.ReadPooledString(25183))
                return new Triggers.PluginOperationFinished(name, conditions, this._appEventReceiver);
            if (textKind == StringPool.ReadPooledString(25230))
                return new PluginEventTrigger(name, conditions, this._appEventReceiver, this._messageStorage);
            if (textKind == StringPool.ReadPooledString(25271))
                return new UserActionTrigger(name, conditions, this._appEventReceiver);
            // Two spellings, the literal and a pooled one, both produce a WebNotificationTrigger
            // bound to MainApplication.Current.
            if (textKind == "WebNotificationTrigger" || textKind == StringPool.ReadPooledString(25351))
                return new Triggers.WebNotificationTrigger(MainApplication.Current, name, conditions);
            if (textKind == StringPool.ReadPooledString(25396))
                return new FreeSpaceCheck(name, conditions);
            if (textKind == StringPool.ReadPooledString(25429))
                return new QuotaCheck(name, conditions);
            if (textKind == StringPool.ReadPooledString(25464))
                return new MountWatchCheck(name, conditions);
            if (textKind == StringPool.ReadPooledString(25491))
                return new NonEmptyCheck(name, conditions);
            if (textKind == StringPool.ReadPooledString(25524))
                return new NetworkDetails(name, conditions);
            if (textKind == StringPool.ReadPooledString(25547))
                return new BatteryThresholdCheck(name, conditions);
            throw new NotSupportedException(string.Format("Unknown type: {0}", textKind));
        }

        /// <summary>
        /// Chooses the provider by info.Kind: the two web kinds get their own classes and any other
        /// kind gets ActionNotificationProvider. The condition is passed on without a null check
        /// here.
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
