/*
 * Drives one notification panel window through its show and hide cycle. Show records the
 * notification, builds or reuses the content controller for its kind, sizes the window to that
 * content and positions it; for every kind except Agent it also orders the window front and fades
 * it in. Hide tells the channel the notification closed, makes the window transparent and detaches
 * the content. Content controllers are cached per kind, and their events map to notification
 * actions, most followed by Hide. Three volatile flags track display, completed fade-in and an
 * in-progress dismiss.
 */
using MonoMac.Foundation;
using System;
using System.Collections.Generic;
using MonoMac.AppKit;
using TrayAgent;
using Util.Statistics;
using Util.IO;
using System.Drawing;
using Util.Cyan;
using Util.MonoMac.AppKit;
using Util.Threading;

namespace Notifications
{
    [MonoMac.Foundation.Register("NotifPanelController")]
    internal class NotificationPanelController : NSWindowController
    {

        /// <summary>
        /// Duration in seconds of the fade-in animation group.
        /// </summary>
        private const float kSlideSec = 0.15f;
        private const float kMenuBarHeight = 30.0f;
        public const float TransparentAlpha = 0.0f;

        /// <summary>
        /// fIsDisplaying is set by Show and cleared by Hide, and gates both. fIsShown becomes true
        /// only after FadeIn's animation block. fIsClosing is set by dismissWithMessage, cleared
        /// when new content is built, and makes FadeIn return early.
        /// </summary>
        private volatile bool fIsDisplaying = false;
        private volatile bool fIsShown = false;
        private volatile bool fIsClosing = false;

        private NotificationContentController currentContent;
        /// <summary>
        /// One controller per NotificationKind, created on first use and then reused; handlers are
        /// attached only at creation, so each controller is subscribed once.
        /// </summary>
        private readonly Dictionary<NotificationKind, NotificationContentController>
            contentControllers = new Dictionary<NotificationKind, NotificationContentController>();

        private Notification fNotification;

        #region Constructors

        public NotificationPanelController() : base(StringPool.ReadPooledString(34333))
        {
        }


        /// <summary>
        /// Any panel type other than the two handled throws ArgumentException.
        /// </summary>
        public static NotificationPanelController Create(

            NotificationPanelType panelType)
        {
            switch (panelType)
            {
            case NotificationPanelType.Default:
                return new NotificationPanelController();
            case NotificationPanelType.MultiButtonOld:
                return new LegacyNotificationPanelController();
            default:
                throw new ArgumentException(StringPool.ReadPooledString(24629));
            }
        }


        #endregion

        public NotificationPanel PanelWindow
        {
            get { return (NotificationPanel)base.Window; }
        }

        /// <summary>
        /// The WillClose subscription routes closing the window through Hide.
        /// </summary>
        public override void WindowDidLoad()
        {
            if (MainApplication.LogLevel > 2)
            {
                Log.Info(StringPool.ReadPooledString(33737));
            }

            base.WindowDidLoad ();

            NotificationPanel npanel = PanelWindow;
            npanel.Level = NSWindowLevel.PopUpMenu;
            npanel.IsOpaque = false;
            npanel.BackgroundColor = NSColor.Clear;
            npanel.ApplyRoundedLayer();

            npanel.WillClose += window_WillClose;

        }

        #region Panel Visibility access

        public bool IsVisible
        {
            get { return fIsDisplaying; }
        }

        public bool IsShown
        {
            get { return fIsShown; }
        }


        public Notification CurrentItem
        {
            get { return fNotification; }
        }

        #endregion

        #region Show/Hide
        public void Show(Notification notification, DisplayPosition position, DisplayEffect anim)
        {
            // A rejected Show leaves CurrentItem to the panel on screen.
            if (fIsDisplaying)
            {
                Log.Error(StringPool.ReadPooledString(33806));
                return;
            }

            fNotification = notification;

            if (MainApplication.LogLevel > 2)
            {
                Log.Info(StringPool.ReadPooledString(33867));
            }

            // The content view must be built first, because placement reads the panel frame that
            // updateContentView sets from the view.
            updateContentView();

            // Update Notification Panel's position
            PlaceWindow(position);

            // Agent notifications are shown later, through the ShowWithoutAnimation callback
            // handed to WebNotifViewController.
            if (fNotification.Kind != NotificationKind.Agent)
            {
                ShowWithoutAnimation();
            }

            // Set even for an Agent notification not yet on screen, so a second Show is rejected
            // and Hide works before the web content appears.
            fIsDisplaying = true;

            notification.Channel.OnDisplaying(
                notification, position, anim);

        }


        public void Hide()
        {
            // A second Hide from another event path only logs a warning and returns.
            if (! fIsDisplaying)
            {
                Log.Warn(StringPool.ReadPooledString(33886));
                return;
            }

            if (MainApplication.LogLevel > 2)
            {
                Log.Info(StringPool.ReadPooledString(33947));
            }

            // Close out notification
            var notification = CurrentItem;
            if(notification != null)
            {
                notification.Channel.OnClosed(notification);
            }
            else
            {
                Log.Error(StringPool.ReadPooledString(33966));
            }

            // The window is neither closed nor ordered out, only made fully transparent; the next
            // Show reuses it.
            PanelWindow.AlphaValue = TransparentAlpha;

            fIsDisplaying = false;
            fIsShown = false;

            // The controller stays cached for reuse, and fNotification is left set, so CurrentItem
            // still returns the closed notification.
            releaseContentView();
        }


        /// <summary>
        /// Starts the window transparent at the fitted frame and leaves the fade-in to FadeIn.
        /// </summary>
        protected virtual void PlaceWindow(DisplayPosition position)
        {
            RectangleF frame = getFittedPanelFrame(position);

            NotificationPanel window = PanelWindow;
            window.AlphaValue = TransparentAlpha;
            window.SetFrame(frame, true);
        }


        protected virtual void FadeIn()
        {
            if (fIsClosing)
            {
                if (MainApplication.LogLevel > 0)
                {
                    Log.Info(StringPool.ReadPooledString(34019));
                }
                return;
            }

            if (MainApplication.LogLevel > 0)
            {
                Log.Info(StringPool.ReadPooledString(34070));
            }

            NotificationPanel panel = PanelWindow;
            // The target frame equals the current frame, so the animation mainly raises alpha from
            // 0 to 1 over kSlideSec seconds.
            RectangleF newFrame = panel.Frame;

            //If we animate the dialog's arrival, then we'll get a nice slide animation, plus,
            //only pay the sizing penalty once
            using (new CNAnimationContextGrouper(kSlideSec))
            {
                // fIsClosing is checked again inside the animation group; returning here leaves
                // fIsShown false.
                if (fIsClosing)
                {
                    if (MainApplication.LogLevel > 0)
                    {
                        Log.Info(StringPool.ReadPooledString(34085));
                    }
                    return;
                }

                NSWindow animator = (NSWindow)panel.Animator;
                animator.SetFrame(newFrame, true);
                animator.AlphaValue = 1f;
            } //End using

            fIsShown = true;
        }


        void ShowWithoutAnimation()
        {
            this.PanelWindow.MakeKeyAndOrderFront(this);
            FadeIn();
        }


        #endregion

        #region Build the window

        /// <summary>
        /// Removes every subview of the content view, not only the content controller's view, and
        /// does nothing when no content is attached.
        /// </summary>
        private void releaseContentView()
        {
            if(currentContent != null)
            {
                foreach (NSView view in PanelWindow.ContentView.Subviews)
                {
                    view.RemoveFromSuperview();
                }
                currentContent.ResetState();
                currentContent = null;
            }
        }



        /// <summary>
        /// Runs only while the panel is visible. fIsClosing is set first so a pending FadeIn stops.
        /// The message then goes to the notification, Hide runs, and the system tray's close action
        /// follows; that action's failure is logged on its own, apart from the outer dismiss
        /// failure message.
        /// </summary>
        private void dismissWithMessage(string message)
        {
            if (MainApplication.LogLevel > 0)
            {
                Log.Info(String.Format(StringPool.ReadPooledString(34138), message));
            }

            try
            {
                if (!IsVisible)
                {
                    return;
                }

                fIsClosing = true;
                fNotification.Dispatch(message);
                Hide();

                try
                {
                    AppDelegate app = (AppDelegate) NSApplication.SharedApplication.Delegate;
                    app.systemTray.notificationViewCloseAction(message) ;
                }
                catch (System.Exception ex)
                {
                    Log.Error(ex);
                }
            }
            catch(System.Exception ex)
            {
                Log.Error(String.Format(StringPool.ReadPooledString(34203), message), ex);
            }
        }



        /// <summary>
        /// A web pop-up whose page failed to load shows the failure text instead; if that fails
        /// too, the pop-up is closed.
        /// </summary>
        public void ShowFailurePage(string message)
        {
            if (!IsVisible)
            {
                return;
            }

            // Non-web content, or a web controller whose ShowFailurePage returns false, closes the
            // panel.
            var webContent = currentContent as WebNotifViewController;
            if (webContent == null || !webContent.ShowFailurePage(message))
            {
                Hide();
            }
        }


        /// <summary>
        /// Queues dismissWithMessage on the main thread context and returns without waiting, so
        /// callers on other threads do not touch the window directly.
        /// </summary>
        public void DismissOnMainThread(string message)
        {
            CyanApplication.SharedApplication.MainThreadContext.Post(() =>
            {
                dismissWithMessage(message);
            });
        }




        /// <summary>
        /// Needs fNotification set. A reused controller is reconfigured with the new notification;
        /// a new one receives it through its constructor, so Configure is called only on reuse.
        /// </summary>
        private void updateContentView()
        {
            if (MainApplication.LogLevel > 2)
            {
                Log.Info(StringPool.ReadPooledString(34252));
            }

            fIsClosing = false;

            releaseContentView();

            NotificationKind notifKind = fNotification.Kind;
            if (! contentControllers.TryGetValue(notifKind, out currentContent))
            {
                currentContent = createContentController();

                contentControllers.Add(notifKind, currentContent);

                currentContent.TimerFired += timerFired;
                currentContent.PrimaryActivated += primaryActivated;
                currentContent.Dismissed += dismissed;
                currentContent.Shown += shown;
                currentContent.MouseClicked += mouseClicked;
            }
            else
            {
                currentContent.Configure(fNotification);
            }

            NotificationPanel panel = PanelWindow;

            var contentView = currentContent.View;
            // The window takes the content view's frame, and PlaceWindow later reads this size to
            // compute the position.
            panel.SetFrame(contentView.Frame, true);
            panel.ContentView.AddSubview(contentView);
            PanelWindow.StyleMask = currentContent.WindowStyle;
            // The content view gets a layer only when the content shows a close button.
            panel.ContentView.WantsLayer = currentContent.ShowsCloseButton;
        }



        /// <summary>
        /// Center centres the panel on the first screen, and Right aligns it to the right edge of
        /// the visible frame. Any other position goes 15 points from the right and kMenuBarHeight
        /// below the top. On a 1440x900 screen, a 300x100 panel gets (1125,770) by default and
        /// (570,400) centred.
        /// </summary>
        private RectangleF getFittedPanelFrame(DisplayPosition position)
        {
            RectangleF screenRect = NSScreen.Screens[0].Frame;
            RectangleF visibleRect = NSScreen.Screens[0].VisibleFrame;
            RectangleF panelFrame = PanelWindow.Frame;

            switch (position)
            {
            default:
                panelFrame.X = (float) Math.Round(screenRect.Width - panelFrame.Width - 15);
                panelFrame.Y = (float) Math.Round(screenRect.Height - panelFrame.Height -
                    kMenuBarHeight);
                break;
            case DisplayPosition.Center:
                panelFrame.X = (float) Math.Round((screenRect.Width - panelFrame.Width) / 2.0);
                panelFrame.Y = (float) Math.Round((screenRect.Height - panelFrame.Height) / 2.0);
                break;
            case DisplayPosition.Right:
                panelFrame.X = (float) Math.Round(visibleRect.Right - panelFrame.Width);
                // RectangleF.Top returns Y, which in AppKit's bottom-left coordinates is the lower
                // edge of the visible frame.
                panelFrame.Y = visibleRect.Top;
                break;
            }
            return panelFrame;
        }


        #endregion

        #region event handling


        /// <summary>
        /// Close gets plain content, and Agent gets web content with the ShowWithoutAnimation
        /// callback and this controller. Every other kind gets multi-button content.
        /// </summary>
        NotificationContentController createContentController()
        {
            var notifKind = fNotification.Kind;

            switch (notifKind)
            {
            case NotificationKind.Close:
                return new PlainContentController(fNotification);
            case NotificationKind.Agent:
                return new WebNotifViewController(fNotification, 
                    ShowWithoutAnimation, this);
            default:
                return new MultiButtonNotifNoImageController(fNotification);
            }
        }


        private void window_WillClose(object sender, EventArgs e)
        {
            Hide();
        }


        private void timerFired(object sender, EventArgs e)
        {
            // The timer counts as acceptance only while the panel is displayed.
            if (!IsVisible)
            {
                return;
            }

            fNotification.Accept();

            Hide();
        }


        private void primaryActivated(object sender, EventArgs e)
        {
            // The primary action dismisses the notification before hiding.
            fNotification.Dismiss();
            Hide();
        }


        private void dismissed(object sender, EventArgs e)
        {
            Hide();
        }


        private void shown(object sender, EventArgs e)
        {
            // Launches the product, then hides the panel.
            fNotification.LaunchProduct();
            Hide();
        }


        private void mouseClicked(object sender, EventArgs e)
        {
            // A click only captures the screen and leaves the panel open.
            fNotification.CaptureScreen();
        }


        #endregion
    }
}
