using System;
using System.Drawing;

using MonoMac.Foundation;
using MonoMac.CoreGraphics;
using MonoMac.AppKit;
using MonoMac.CoreAnimation;

using Util;
using Util.IO;
using Util.ResourceManagement;

namespace Notifications {
[Register("TAWhiteButtonCell")] internal sealed class WhiteButtonCell : NSButtonCell
	{
	[Export ("initWithCoder:")]
	public WhiteButtonCell( NSCoder coder )
		: base( coder )
		{
		Log.Trace( StringPool.ReadPooledString(7287) );
		Initialize();
		}

	void Initialize()
		{
		Image = TrayAgent.Icons.WhiteButtonOut.AsNSImage();
		AlternateImage = TrayAgent.Icons.WhiteButtonOver.AsNSImage();
		BezelStyle = NSBezelStyle.RegularSquare;
		ControlSize = NSControlSize.Mini;
		ImagePosition = NSCellImagePosition.ImageOverlaps;
		ImageScale = NSImageScale.AxesIndependently;
		ShowsBorderOnlyWhileMouseInside = false;
		Title = String.Empty;
		}

	public override NSAttributedString AttributedTitle
		{
		get {
			Log.Trace( StringPool.ReadPooledString(6922) );
			return base.AttributedTitle;
			}
		set {
			Log.Trace( StringPool.ReadPooledString(6999) );
			// Every title assigned is centred, unless it already carries a paragraph style.
			base.AttributedTitle = ApplyAlignment( value, NSTextAlignment.Center );
			}
		}

	public override NSAttributedString AttributedAlternateTitle
		{
		get {
			Log.Trace( StringPool.ReadPooledString(7076) );
			return base.AttributedAlternateTitle;
			}
		set {
			Log.Trace( StringPool.ReadPooledString(7171) );
			base.AttributedAlternateTitle = ApplyAlignment( value, NSTextAlignment.Center );
			}
		}

	/// <summary>
	/// Returns the input unchanged when its first character already has a paragraph style.
	/// Otherwise it returns a copy with a centred style on the first character only, which is
	/// enough to set the alignment of the first paragraph. Null input is rejected; an empty string,
	/// which has no first character, is returned unchanged.
	/// </summary>
	NSAttributedString ApplyAlignment( NSAttributedString text, NSTextAlignment alignment )
		{
		Check.ArgumentNotNull( text, StringPool.ReadPooledString(7266) );
		if( text.Length == 0 )
			return text;
		NSRange effectiveRange;
		var attribs = text.GetAttributes( 0, out effectiveRange );
		NSString prop = NSAttributedString.ParagraphStyleAttributeName;
		// Checking first avoids wrapping a string that has already been processed, for example
		// when the same object is set as both title and alternate title.
		if( attribs.ContainsKey( prop ) )
			// value already set (or, we get the same attributed string for both Title and AlternateTitle)
			return text;

		var ps = new NSMutableParagraphStyle();
		ps.Alignment = alignment;

		var astr = new NSMutableAttributedString( text );
		astr.AddAttribute( prop, ps, new NSRange( 0, 1 ) );

		return astr;
		}
	}
}
