/*
 * Variant panel controller, created for the MultiButtonOld panel type. It configures the panel
 * window as the base controller does, and also makes it accept mouse-moved events. It replaces the
 * base placement with a fixed spot near the top-right corner of the first screen.
 */
using MonoMac.AppKit;
using System;
using System.Drawing;

using MonoMac.Foundation;

namespace Notifications
{
	internal sealed class LegacyNotificationPanelController: NotificationPanelController 
	{
		public LegacyNotificationPanelController () : base(){}


        public override void WindowDidLoad ()
        {
            base.WindowDidLoad();

            NotificationPanel npanel= this.PanelWindow;
            npanel.AcceptsMouseMovedEvents = true;
            npanel.Level = MonoMac.AppKit.NSWindowLevel.PopUpMenu;
            npanel.IsOpaque = false;
            npanel.BackgroundColor = MonoMac.AppKit.NSColor.Clear;
            npanel.ApplyRoundedLayer();
            npanel.WillClose += new EventHandler(window_WillClose);
        }


        /// <summary>
        /// The requested position is ignored. The panel always goes 15 points (half of barWidth) in
        /// from the right edge and 30 points below the top of the first screen. For example, a
        /// 1440x900 screen and a 300x100 panel give X=1125 and Y=770.
        /// </summary>
        protected override void PlaceWindow(TrayAgent.DisplayPosition position)
        {
            RectangleF screenRect = NSScreen.Screens[0].Frame;
            NotificationPanel panel = PanelWindow;
            RectangleF panelFrame = panel.Frame;
            float barWidth = 30f;
            RectangleF resetFrame = new RectangleF(screenRect.Width - barWidth,
                screenRect.Height - barWidth,
                barWidth, barWidth);

            panelFrame.X = (float) Math.Round(screenRect.Width - panelFrame.Width - barWidth/2f);
            panelFrame.Y = (float) Math.Round(screenRect.Height - panelFrame.Height -
                                              barWidth);

            //Hide & reset panel from last usage
            panel.AlphaValue = TransparentAlpha;

            // The 30 by 30 corner frame resets the panel before it gets the computed frame.
            panel.SetFrame(resetFrame, true);
            panel.SetFrame(panelFrame, true);
            // Unlike the base placement, this orders the panel front even for Agent notifications,
            // which Show does not order front itself; the panel stays at zero alpha until FadeIn
            // animates it to 1.
            panel.MakeKeyAndOrderFront (this);
        }


        private void window_WillClose(object sender, EventArgs e)
        {
            Hide();
        }
	}
}
