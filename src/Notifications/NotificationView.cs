/*
 * Lays out a notification panel from nib-loaded controls and reports clicks on it to the
 * statistics controller. Configure stores the notification, then ArrangeLabels sizes the panel and
 * both labels from the panel dimension and the labels' current attributed text. ArrangeImage then
 * scales the icon and centres it vertically in the panel height just set, and ResizePanel fits the
 * two buttons and divider lines into the width left over. Each step reads frames written by the
 * one before, so the three must run in that order. Every horizontal measure is a fraction of one
 * base width taken from the default panel size.
 */
using System;
using System.Drawing;
using System.Linq;
using MonoMac.AppKit;
using MonoMac.Foundation;
using TrayAgent;
using TrayAgent.Notifications;
using Util.Cyan;
using Util.Extensions;
using Util.IO;
using Util.ResourceManagement;
using Util.Statistics;

namespace Notifications
{
	/// <summary>
	/// Exposes the class to the Objective-C runtime under this name, which lets a nib create it and
	/// connect its outlets.
	/// </summary>
	[Register("CocoaNotifView")]
	internal sealed class NotificationView : NotificationPanelBase
	{
	    /// <summary>
	    /// The constants below are fractions of the base panel width; for example, a base width of
	    /// 650 gives a label width cap of round(359.97) = 360.
	    /// </summary>
	    private const float kTitleLabelMaskDivider = 0.5538f;
        private const float kTextLabelHorizontalPaddingDivider = 0.0538f;
        /// <summary>
        /// Extra width, in points, added to measured text so its last glyphs are not clipped at the
        /// label edge.
        /// </summary>
        private const float kTextWidthPadding = 5f;
		private const float kImageViewHorizontalPaddingDivider = 0.0308f;
		private const float kImageViewMaxHeightDivider = 0.1000f;
		/// <summary>
		/// Set by Configure and null until then; MouseDown skips its statistics event while it is
		/// null.
		/// </summary>
		private Notification _data;

		#region Constructors
		/// <summary>
		/// Used by the runtime when it wraps an existing native instance.
		/// </summary>
		public NotificationView(IntPtr handle)
			: base(handle)
		{
			Initialize();
		}

		/// <summary>
		/// Called when the view is unarchived from a nib.
		/// </summary>
		[Export("initWithCoder:")]
		public NotificationView(NSCoder coder)
			: base(coder)
		{
			Initialize();
		}

		private void Initialize() { }
		#endregion

		#region Properties
	    /// <summary>
	    /// These overrides hand the base class the nib outlets; DoNotShowAgainButton is backed by
	    /// the second submit button outlet. Each returns null once ReleaseDesignerOutlets has run.
	    /// </summary>
	    public override NSButton CloseButton
	    {
	        get { return this._closeButtonOutlet; }
	    }
	    
        public override NSButton PrimaryButton
        {
            get { return this._submitButtonOutlet; }
        }

        public override NSButton DoNotShowAgainButton
        {
            get { return this._secondSubmitButtonOutlet; }
        }

        public override NSTextField TitleLabel
        {
            get { return this._titleLabelOutlet; }
        }

        public override NSTextField MessageLabel
        {
            get { return this._messageLabelOutlet; }
        }

        public override NSImageView Icon
        {
            get { return this._imageViewOutlet; }
        }
        #endregion
        #region Event Handlers
        public override void MouseDown(NSEvent theEvent)
		{
			// Base handling runs first, whether or not a notification has been configured.
			base.MouseDown(theEvent);
            if (this._data != null)
            {
                Log.Info("Cocoa notification cancel option for {0}", this._data.Name);
                
                // Sends the notification name as the event value, with Message and Title as the
                // two extra parameters in the pairing written here.
                CyanApplication.SharedApplication.StatisticsController.Append(EventKey.NotificationCanceled, this._data.Name, EventParameter.Option1, this._data.Message, EventParameter.SessionId, this._data.Title);
            }
		}
		#endregion

		#region Methods
        /// <summary>
        /// Only sizes and positions change here; the label text is not taken from data, and its
        /// size is measured from what the outlets already hold.
        /// </summary>
        public void Configure(Notification data)
		{
			_data = data;

			ArrangeLabels(data);
			ArrangeImage(data);
			ResizePanel();
		}

		/// <summary>
		/// Builds the panel height from the bottom up: padding, message, gap, title, padding. With
		/// a base width of 650, a 40-point message and a 20-point title, padding is 35 and the gap
		/// is 20. That gives titleY = 35 + 40 + 20 = 95 and a panel height of 95 + 20 + 35 = 150,
		/// and both labels start at x = 105.
		/// </summary>
		private void ArrangeLabels(Notification data)
		{
			PanelDimension dimension = data.PanelSize;
			float width = GetBaseWidthForDimension(dimension);

			// Calc Titles positions
			var originalTitleSize = GetConstrainedSize(_titleLabelOutlet.AttributedStringValue, ConstrainWidth(dimension, width, GetTitleSize));
			var originalMessageSize = GetConstrainedSize(_messageLabelOutlet.AttributedStringValue, ConstrainWidth(dimension, width, GetMessageSize));

			float labelsX = (float)Math.Round(width * 0.1616f);
			float labelsAdjacentPadding = (float)Math.Round(width * kTextLabelHorizontalPaddingDivider);
			float labelsBetweenPadding = (float)Math.Round(width * kImageViewHorizontalPaddingDivider);
			float titleY = labelsAdjacentPadding + originalMessageSize.Height + labelsBetweenPadding;
			float panelHeight = titleY + originalTitleSize.Height + labelsAdjacentPadding;

			// Set new Bounds
			this.SetFrameSize(new SizeF(width, panelHeight));

			// Adjust titles being careful to not setting bigger labels until all items have correct positions
			_titleLabelOutlet.SetFrameOrigin(new PointF(labelsX, titleY));
			_titleLabelOutlet.SetFrameSize(originalTitleSize);

			_messageLabelOutlet.SetFrameOrigin(new PointF(labelsX, labelsAdjacentPadding));
			_messageLabelOutlet.SetFrameSize(originalMessageSize);
		}

		private void ArrangeImage(Notification data)
		{
			// The icon is scaled to a width of a tenth of the base width while keeping its aspect
			// ratio, so a 130 by 100 icon at base width 650 becomes 65 by 50.
			NSImage image = data.Icon;
			SizeF imageSize = image.Size;

			PanelDimension dimension = data.PanelSize;
			float width = GetBaseWidthForDimension(dimension);

			// Image size
			float imageNewWidth = (float)Math.Round(width * kImageViewMaxHeightDivider);
			var imageScaleFactor = imageNewWidth / imageSize.Width;
			var imageNewHeight = (float)Math.Round(imageSize.Height * imageScaleFactor);

			// Calc horizontal space between image and labels
			float horizontalPadding = (float)Math.Round(width * kImageViewHorizontalPaddingDivider);
			// Relies on the panel height set by ArrangeLabels; with a 150-point panel and a
			// 50-point image, the image sits at y = 50. Its x of 20 plus width 65 ends before the
			// labels' x of 105.
			float imageY = (float)Math.Round((this.Frame.Height - imageNewHeight) / 2f);

			_imageViewOutlet.Image = image;
			_imageViewOutlet.SetFrameOrigin(new PointF(horizontalPadding, imageY));
			_imageViewOutlet.SetFrameSize(new SizeF(imageNewWidth, imageNewHeight));
		}

		/// <summary>
		/// Buttons fill the column to the right of the image and the wider label. Continuing the
		/// example, 65 + 360 + 650 × 0.0308 × 3 rounds to 485, so the buttons are 650 − 485 = 165
		/// wide. Each is half of 150 = 75 high, with submit at y 0 and close at y 75.
		/// </summary>
		private void ResizePanel()
		{
			var bounds = Frame;
			float width = bounds.Width;
			float baseHeight = bounds.Height;
			// Labels
			var contentWidthSpace = Math.Max(_titleLabelOutlet.Frame.Width, _messageLabelOutlet.Frame.Width);
			// Image
			var horizontalBorderPadding = (float)Math.Round(_imageViewOutlet.Frame.Width + contentWidthSpace + (width * kImageViewHorizontalPaddingDivider * 3f));
			var buttonsWidth = width - horizontalBorderPadding;
			var half = (float)Math.Round(baseHeight / 2f);

			// Position buttons
			_submitButtonOutlet.SetFrameOrigin(new PointF(horizontalBorderPadding, 0));
			_submitButtonOutlet.SetFrameSize(new SizeF(buttonsWidth, half));

			_closeButtonOutlet.SetFrameOrigin(new PointF(horizontalBorderPadding, half));
			_closeButtonOutlet.SetFrameSize(new SizeF(buttonsWidth, half));

			// Lines
			_verticalLineOutlet.SetFrameOrigin(new PointF(horizontalBorderPadding, 0));  // X == buttons.Width
			// The one-point vertical line marks the left edge of the button column. The horizontal
			// line starts one point to its right so the two do not overlap, and it divides the two
			// buttons.
			_verticalLineOutlet.SetFrameSize(new SizeF(1f, baseHeight));

			_horizontalLineOutlet.SetFrameOrigin(new PointF(horizontalBorderPadding + 1f, half));
			_horizontalLineOutlet.SetFrameSize(new SizeF(buttonsWidth - 1, 1));
		}

        /// <summary>
        /// Every supported dimension shares the default panel width; any other value throws.
        /// </summary>
        private static float GetBaseWidthForDimension(PanelDimension dimension)
        {
            if (dimension == PanelDimension.Small || dimension == PanelDimension.Middle || dimension == PanelDimension.Large)
            {
                return Sizes.DefaultPanelSize.AsSizeF().Width;
            }

            throw new NotImplementedException("The method or operation isn't implemented for dimension: {0}".FormatWith(dimension));
        }

        /// <summary>
        /// Caps only the width, at 55.38% of the base width; the height from getSize passes through
        /// unchanged as the layout height limit.
        /// </summary>
        private static SizeF ConstrainWidth(PanelDimension dimension, float width, Func<PanelDimension, SizeF> getSize)
        {
            SizeF size = getSize(dimension);
            float maxWidth = (float)Math.Round(width * kTitleLabelMaskDivider);
            if (size.Width > maxWidth)
            {
                size.Width = maxWidth;
            }
            return size;
        }

        /// <summary>
        /// Small and Middle share the default title size and only Large differs; unlisted values
        /// throw.
        /// </summary>
        private static SizeF GetTitleSize(PanelDimension dimension)
        {
            switch (dimension)
            {
                case PanelDimension.Small:
                case PanelDimension.Middle:
                    return Sizes.DefaultTitleSize.AsSizeF();
                case PanelDimension.Large:
                    return Sizes.LargeTitleSize.AsSizeF();
            }

            throw new NotImplementedException(string.Format(StringPool.ReadPooledString(16298), dimension));
        }

        /// <summary>
        /// Each dimension has its own message box; unlisted values throw.
        /// </summary>
        private static SizeF GetMessageSize(PanelDimension dimension)
        {
            switch (dimension)
            {
                case PanelDimension.Small:
                    return Sizes.SmallMessageSize.AsSizeF();
                case PanelDimension.Middle:
                    return Sizes.MiddleMessageSize.AsSizeF();
                case PanelDimension.Large:
                    return Sizes.LargeMessageSize.AsSizeF();
            }

            throw new NotImplementedException(string.Format(StringPool.ReadPooledString(16369), dimension));
        }

        /// <summary>
        /// Measures the text by laying it out in a temporary text system bounded by constraint.
        /// Only the attributes in effect at index 0 are copied, over their effective range; text
        /// outside that range keeps the storage's default attributes.
        /// </summary>
        private static SizeF GetConstrainedSize(NSAttributedString text, SizeF constraint)
        {
            NSRange range;
            NSDictionary attributes = text.GetAttributes(0, out range);
            using (var textStorage = new NSTextStorage(text.Value))
            {
                textStorage.AddAttributes(attributes, range);
                using (var textContainer = new NSTextContainer(constraint))
                {
                    using (var layoutManager = new NSLayoutManager())
                    {
                        // Zero padding makes the used rect reflect the glyph width alone.
                        textContainer.LineFragmentPadding = 0f;
                        layoutManager.AddTextContainer(textContainer);
                        textStorage.AddLayoutManager(layoutManager);

                        // Forces the layout of the glyphs before reading the used area
                        layoutManager.GlyphRangeForBoundingRect(new RectangleF(PointF.Empty, constraint), textContainer);
                        SizeF usedSize = layoutManager.GetUsedRectForTextContainer(textContainer).Size;

                        float maxWidth = constraint.Width;
                        // A line well short of the limit is widened to the full limit; one within
                        // 5 points of it gains 5 points. With a 360 limit, a used width of 300
                        // becomes 360 and 357 becomes 362.
                        if (maxWidth - usedSize.Width >= kTextWidthPadding)
                        {
                            usedSize.Width = maxWidth;
                        }
                        else
                        {
                            usedSize.Width += kTextWidthPadding;
                        }
                        return usedSize;
                    }
                }
            }
        }
        #endregion

        #region Outlets
        [Outlet]
        private NSButton _closeButtonOutlet { get; set; }

        [Outlet]
        private NSBox _horizontalLineOutlet { get; set; }

        [Outlet]
        private NSImageView _imageViewOutlet { get; set; }

        [Outlet]
        private NSTextField _messageLabelOutlet { get; set; }

        [Outlet]
        private NSButton _secondSubmitButtonOutlet { get; set; }

        [Outlet]
        private NSButton _submitButtonOutlet { get; set; }

        [Outlet]
        private NSTextField _titleLabelOutlet { get; set; }

        [Outlet]
        private NSBox _verticalLineOutlet { get; set; }

        /// <summary>
        /// Disposes each outlet wrapper and clears it, so later property reads return null; any
        /// outlet that is already null is skipped.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (_closeButtonOutlet != null)
            {
                _closeButtonOutlet.Dispose();
                _closeButtonOutlet = null;
            }

            if (_imageViewOutlet != null)
            {
                _imageViewOutlet.Dispose();
                _imageViewOutlet = null;
            }

            if (_messageLabelOutlet != null)
            {
                _messageLabelOutlet.Dispose();
                _messageLabelOutlet = null;
            }

            if (_secondSubmitButtonOutlet != null)
            {
                _secondSubmitButtonOutlet.Dispose();
                _secondSubmitButtonOutlet = null;
            }

            if (_submitButtonOutlet != null)
            {
                _submitButtonOutlet.Dispose();
                _submitButtonOutlet = null;
            }

            if (_titleLabelOutlet != null)
            {
                _titleLabelOutlet.Dispose();
                _titleLabelOutlet = null;
            }

            if (_verticalLineOutlet != null)
            {
                _verticalLineOutlet.Dispose();
                _verticalLineOutlet = null;
            }

            if (_horizontalLineOutlet != null)
            {
                _horizontalLineOutlet.Dispose();
                _horizontalLineOutlet = null;
            }
        }
        #endregion
    }
}
