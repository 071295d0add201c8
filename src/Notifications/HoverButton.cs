/*
 * A nib-decoded button that shows its cell's alternate image and alternate title while the mouse
 * is over it, and switches back when the mouse leaves. The coder constructor records both pairs
 * from the cell and installs a tracking area. The mouse handlers apply one pair or the other, and
 * the overridden title setters keep the recorded titles current.
 */
using System;
using System.Drawing;

using MonoMac.Foundation;
using MonoMac.AppKit;


using Util;
using Util.IO;


namespace Notifications {
[Register("TAHoverButton")] internal sealed class HoverButton : NSButton
	{
	public HoverButton( IntPtr handle )
		: base( handle )
		{
		Log.Trace( StringPool.ReadPooledString(6713) );
		}

	[Export("initWithCoder:")]
	public HoverButton( NSCoder coder )
		: base( coder )
		{
		Log.Trace( StringPool.ReadPooledString(6780) );

		// An empty rect with InVisibleRect makes the area follow the button's visible bounds, so
		// it needs no update on resize. ActiveAlways keeps tracking even when the app is not
		// active.
		AddTrackingArea( new NSTrackingArea( RectangleF.Empty,
			NSTrackingAreaOptions.MouseEnteredAndExited
			| NSTrackingAreaOptions.MouseMoved
			| NSTrackingAreaOptions.ActiveAlways
			| NSTrackingAreaOptions.InVisibleRect,
			this, null) );

		// Without an NSButtonCell, the four recorded fields stay null.
		NSButtonCell button_cell = Cell as NSButtonCell;
		if( button_cell != null ) {
			normalImage = button_cell.Image;
			hoverImage = button_cell.AlternateImage;
			hoverTitle = button_cell.AttributedAlternateTitle;
			normalTitle = button_cell.AttributedTitle;
		}
		}

	public override NSAttributedString AttributedTitle
		{
		get {
			Log.Trace( StringPool.ReadPooledString(6244) );
			return base.AttributedTitle;
			}
		set {
			Log.Trace( StringPool.ReadPooledString(6313) );
			// Stores the value as the non-hover title, which MouseExited and MouseDown restore.
			normalTitle = value;
			base.AttributedTitle = value;
			}
		}

	public override NSAttributedString AttributedAlternateTitle
		{
		get {
			Log.Trace( StringPool.ReadPooledString(6382) );
			return base.AttributedAlternateTitle;
			}
		set {
			Log.Trace( StringPool.ReadPooledString(6469) );
			hoverTitle = value;
			base.AttributedAlternateTitle = value;
			}
		}

	public override void MouseExited( NSEvent theEvent )
		{
		Log.Trace( StringPool.ReadPooledString(6556) );
		// The title is set through base so that the override does not record it as a new
		// normalTitle.
		base.AttributedTitle = normalTitle;
		Image = normalImage;
		base.MouseExited( theEvent );
		}

	public override void MouseEntered( NSEvent theEvent )
		{
		Log.Trace( StringPool.ReadPooledString(6609) );
		// Setting through base keeps the override from recording the hover title as normalTitle.
		base.AttributedTitle = hoverTitle;
		Image = hoverImage;
		base.MouseEntered( theEvent );
		}

	public override void MouseDown( NSEvent theEvent )
		{
		Log.Trace( StringPool.ReadPooledString(6664) );
		// Pressing restores the normal title and image before the base click tracking runs.
		base.AttributedTitle = normalTitle;
		Image = normalImage;
		base.MouseDown( theEvent );
		}

	NSImage normalImage;
	NSImage hoverImage;
	NSAttributedString normalTitle;
	NSAttributedString hoverTitle;
	}
}
