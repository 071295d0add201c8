/*
 * A nib-decoded button cell with a plain square bezel whose titles are centred. Each attributed
 * title or alternate title passed in is null-checked and then run through ApplyAlignment before it
 * is stored.
 */
using System;

using MonoMac.Foundation;
using MonoMac.CoreGraphics;
using MonoMac.AppKit;
using MonoMac.CoreAnimation;

using Util;
using Util.IO;

namespace Notifications {
[Register("TACocoaStyledButtonCell")] internal sealed class CocoaStyledButtonCell : NSButtonCell
	{
	[Export ("initWithCoder:")]
	public CocoaStyledButtonCell( NSCoder coder )
		: base( coder )
		{
		Log.Trace( StringPool.ReadPooledString(7371) );
		Initialize();
		}

	void Initialize()
		{
		BezelStyle = NSBezelStyle.RegularSquare;
		ControlSize = NSControlSize.Regular;
		Title = String.Empty;
		}

	public override NSAttributedString AttributedTitle
		{
		get { return base.AttributedTitle; }
		// Null is rejected before ApplyAlignment, which reads the attributes of the first
		// character.
		set { base.AttributedTitle = ApplyAlignment( Check.ArgumentNotNull( value, StringPool.ReadPooledString(7360) ), NSTextAlignment.Center ); }
		}

	public override NSAttributedString AttributedAlternateTitle
		{
		get { return base.AttributedAlternateTitle; }
		set { base.AttributedAlternateTitle = ApplyAlignment( Check.ArgumentNotNull( value, StringPool.ReadPooledString(7360) ), NSTextAlignment.Center ); }
		}

	/// <summary>
	/// Only the attributes at index 0 are checked. If a paragraph style is already there, the
	/// string is returned as it is. Otherwise a mutable copy gets a centred style over its first
	/// character, which sets the alignment of the first paragraph.
	/// </summary>
	static NSAttributedString ApplyAlignment( NSAttributedString text, NSTextAlignment alignment )
		{
		NSRange effectiveRange;
		var attribs = text.GetAttributes( 0, out effectiveRange );
		NSString prop = NSAttributedString.ParagraphStyleAttributeName;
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
