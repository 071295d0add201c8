/*
 * A button cell, built when a nib is decoded, that draws itself as a small circular close button
 * from the tray agent's normal and alternate quit-button images.
 */
using System;
using System.Drawing;

using MonoMac.Foundation;
using MonoMac.CoreGraphics;
using MonoMac.AppKit;
using MonoMac.CoreAnimation;

using Util.IO;
using Util.ResourceManagement;

namespace Notifications {
[Register("TACloseButtonCell")] internal sealed class CloseButtonCell : NSButtonCell
	{
	[Export ("initWithCoder:")]
	public CloseButtonCell( NSCoder coder )
		: base( coder )
		{
		Log.Trace( StringPool.ReadPooledString(6849) );
		Initialize();
		}

	/// <summary>
	/// The title is cleared so only the image is drawn, scaled proportionally to fit the mini
	/// circular bezel.
	/// </summary>
	void Initialize()
		{
		Image = TrayAgent.Icons.QuitButtonOut.AsNSImage();
		AlternateImage = TrayAgent.Icons.QuitButtonOver.AsNSImage();
		ImagePosition = NSCellImagePosition.ImageOverlaps;
		BezelStyle = NSBezelStyle.Circular;
		ControlSize = NSControlSize.Mini;
		ImageScale = NSImageScale.ProportionallyUpOrDown;
		Title = String.Empty;
		}
	}
}
