using GSClient;

using Util;
using Util.Scripting.JavaScript;
using Util.Statistics;

using TrayAgent.Notifications;

namespace Notifications
{
    sealed class EventHandler2
    {
        public EventHandler2(NotificationPolicy policy)
        {
            // Only checks that the policy is not null; the policy is not stored, and the name
            // reported on failure is "appConfig".
            Check.ArgumentNotNull(policy, "appConfig");
        }

        public void Handle(int value)
        {
        }
    }
}
