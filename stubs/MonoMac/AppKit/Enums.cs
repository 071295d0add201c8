// Stand-in for MonoMac (AppKit): the enumerations the program uses, with AppKit's values.
using System;

namespace MonoMac.AppKit
{
    [Flags]
    public enum NSWindowStyle : uint
    {
        Borderless = 0,
        Titled = 1 << 0,
        Closable = 1 << 1,
        Miniaturizable = 1 << 2,
        Resizable = 1 << 3,
        Utility = 1 << 4,
        DocModal = 1 << 6,
        NonactivatingPanel = 1 << 7,
        TexturedBackground = 1 << 8,
        Hud = 1 << 13,
        FullScreenWindow = 1 << 14,
    }

    public enum NSWindowLevel : long
    {
        Normal = 0,
        Floating = 3,
        Submenu = 3,
        TornOffMenu = 3,
        ModalPanel = 8,
        Dock = 20,
        MainMenu = 24,
        Status = 25,
        PopUpMenu = 101,
        ScreenSaver = 1000,
    }

    [Flags]
    public enum NSViewResizingMask : uint
    {
        NotSizable = 0,
        MinXMargin = 1,
        WidthSizable = 2,
        MaxXMargin = 4,
        MinYMargin = 8,
        HeightSizable = 16,
        MaxYMargin = 32,
    }

    [Flags]
    public enum NSTrackingAreaOptions : uint
    {
        MouseEnteredAndExited = 0x01,
        MouseMoved = 0x02,
        CursorUpdate = 0x04,
        ActiveWhenFirstResponder = 0x10,
        ActiveInKeyWindow = 0x20,
        ActiveInActiveApp = 0x40,
        ActiveAlways = 0x80,
        AssumeInside = 0x100,
        InVisibleRect = 0x200,
        EnabledDuringMouseDrag = 0x400,
    }

    public enum NSBezelStyle : ulong
    {
        Rounded = 1,
        RegularSquare = 2,
        ThickSquare = 3,
        ThickerSquare = 4,
        Disclosure = 5,
        ShadowlessSquare = 6,
        Circular = 7,
        TexturedSquare = 8,
        HelpButton = 9,
        SmallSquare = 10,
        TexturedRounded = 11,
        RoundRect = 12,
        Recessed = 13,
        RoundedDisclosure = 14,
        Inline = 15,
    }

    public enum NSControlSize : ulong
    {
        Regular = 0,
        Small = 1,
        Mini = 2,
    }

    public enum NSImageScale : ulong
    {
        ProportionallyDown = 0,
        AxesIndependently = 1,
        None = 2,
        ProportionallyUpOrDown = 3,
    }

    public enum NSCellImagePosition : ulong
    {
        NoImage = 0,
        ImageOnly = 1,
        ImageLeft = 2,
        ImageRight = 3,
        ImageBelow = 4,
        ImageAbove = 5,
        ImageOverlaps = 6,
    }

    public enum NSTextAlignment : ulong
    {
        Left = 0,
        Right = 1,
        Center = 2,
        Justified = 3,
        Natural = 4,
    }

    /// <summary>
    /// Only three event types are declared here, unlike AppKit's NSEventType, which has many more
    /// (LeftMouseUp and the key events among them); the three declared keep AppKit's numbers.
    /// </summary>
    public enum NSEventType : ulong
    {
        LeftMouseDown = 1,
        MouseEntered = 8,
        MouseExited = 9,
    }
}
