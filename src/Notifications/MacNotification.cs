/*
 * Holds the state of one result notification: button texts, panel size, and either a custom image
 * or an icon value, each stored after construction through its setter. The overridden properties
 * read that state when the notification is shown. LaunchProduct adds the notification to the
 * channel's start list and OnClose removes it again.
 */
using MonoMac.AppKit;
using MonoMac.Foundation;

using Util;
using Util.ResourceManagement;
using Util.Statistics;

using TrayAgent;
using TrayAgent.Notifications;

namespace Notifications
{
    internal sealed class MacNotification : Notification
    {
        private Icons _icon;
        private NSImage _customImage;
        private PanelDimension _size;
        private string _submitText = string.Empty;
        private string _rejectText = string.Empty;

        public MacNotification(ExtraInfo owner, string uniqueid, string title, string message)
          : base(owner, NotificationKind.NotificationResult, uniqueid, title, message)
        {
        }

        public override NSAttributedString LaunchOutText
        {
            get { return Notification.CreateAttributedText(base.LaunchOutText, _submitText); }
        }

        /// <summary>
        /// Starts false, because _rejectText is empty until SetRejectButtonText stores a non-blank
        /// value.
        /// </summary>
        public override bool IsEnabled
        {
            get { return !string.IsNullOrWhiteSpace(_rejectText); }
        }

        public override NSAttributedString CloseOutText
        {
            get { return Notification.CreateAttributedText(base.CloseOutText, _rejectText); }
        }

        public override NSImage Icon
        {
            // A custom image, once set, wins over the icon value; _icon is converted only while
            // _customImage is null.
            get { return _customImage ?? _icon.AsNSImage(); }
        }

        public override PanelDimension PanelSize { get { return this._size; } }

        public void SetPanelSize(PanelDimension value)
        {
            this._size = value;
        }

        public void SetCustomImage(NSImage value)
        {
            _customImage = value;
        }

        public void SetIcon(Icons value)
        {
            _icon = value;
        }

        public void SetSubmitButtonText(string value)
        {
            Check.ArgumentNotWhiteSpace(value, "value");
            _submitText = value;
        }

        public void SetRejectButtonText(string value)
        {
            Check.ArgumentNotWhiteSpace(value, "value");
            _rejectText = value;
        }

        /// <summary>
        /// Logs the start event before registering with the channel, so the log entry comes first;
        /// OnClose undoes only the registration.
        /// </summary>
        public override void LaunchProduct()
        {
            const string message = "Result-notification is created";
            this.Channel.LogNotification(this, EventKey.StartNotification, message);
            this.Channel.AddStartNotification(this);
        }

        public override void OnClose()
        {
            this.Channel.RemoveStartNotification(this);
        }

        public override void CaptureScreen()
        {
        }
    }
}
