using System.Linq;
using MonoMac.AppKit;
using Notifications;
using Xunit;

namespace TrayAgent.Tests
{
    public class DebugWindowTests
    {
        // Job 24, past the window itself (its constructor stops on a hidden condition id): the card the
        // debug window makes for a notification shows it now when its button is clicked, although
        // its trigger does not hold.
        [Fact]
        public void CardButtonShowsItsNotificationNow()
        {
            var trigger = new DefaultIdleCondition("never", new Condition[] { new Switch(false) });
            var channel = Pipeline.Factory.BuildNotification(Pipeline.Info("Shown from its card", "never"), trigger);
            try
            {
                int mark = AgentHost.Mark;
                AgentHost.OnMain(() =>
                {
                    var card = new NotificationItemViewController(channel);
                    card.ItemView.Subviews.OfType<NSButton>().Single().PerformClick(null);
                });

                Assert.NotNull(Pipeline.WaitShown(mark, "Shown from its card"));
            }
            finally
            {
                Pipeline.ClosePanel();
            }
        }
    }
}
