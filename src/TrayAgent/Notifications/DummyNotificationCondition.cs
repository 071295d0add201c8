/*
 * Condition with a fixed pooled id whose IsActive always returns true, so it never blocks a
 * notification.
 */
using Notifications;
using Util;

namespace TrayAgent.Notifications
{
    internal sealed class DummyNotificationCondition : Condition
    {
        public DummyNotificationCondition() : base(StringPool.ReadPooledString(22384))
        {
        }

        public override bool IsActive()
        {
            return true;
        }
    }
}
