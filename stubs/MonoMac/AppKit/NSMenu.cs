// Stand-in for MonoMac (AppKit): the status bar (tray) with its items, menus and menu items. A menu item
// clicked from the console raises Activated.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    public class NSStatusBar : NSObject
    {
        public const float VariableStatusItemLength = -1f;
        public const float SquareStatusItemLength = -2f;

        static readonly NSStatusBar system = new NSStatusBar();
        readonly List<NSStatusItem> items = new List<NSStatusItem>();

        public static NSStatusBar SystemStatusBar { get { return system; } }

        public float Thickness { get { return 22f; } }

        public NSStatusItem CreateStatusItem(float length)
        {
            var item = new NSStatusItem { Length = length, StatusBar = this };
            lock (items)
                items.Add(item);
            return item;
        }

        public void RemoveStatusItem(NSStatusItem item)
        {
            lock (items)
                items.Remove(item);
        }

        // Host: the items on the bar, in the order they were made.
        public NSStatusItem[] Items
        {
            get
            {
                lock (items)
                    return items.ToArray();
            }
        }
    }

    public class NSStatusItem : NSObject
    {
        public NSStatusBar StatusBar { get; internal set; }
        public float Length { get; set; }
        public NSMenu Menu { get; set; }
        public string Title { get; set; }
        public NSAttributedString AttributedTitle { get; set; }
        public NSImage Image { get; set; }
        public NSImage AlternateImage { get; set; }
        public bool HighlightMode { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public NSView View { get; set; }
    }

    public class NSMenu : NSObject
    {
        readonly List<NSMenuItem> items = new List<NSMenuItem>();

        public NSMenu() : this(string.Empty) { }

        public NSMenu(string aTitle)
        {
            Title = aTitle ?? string.Empty;
        }

        public NSMenu(IntPtr handle) : base(handle)
        {
            Title = string.Empty;
        }

        [Export("initWithCoder:")]
        public NSMenu(NSCoder coder) : base(coder) { }

        public string Title { get; set; }
        public bool AutoEnablesItems { get; set; } = true;
        public NSMenu Supermenu { get; internal set; }

        public NSMenuItem[] ItemArray()
        {
            return items.ToArray();
        }

        public NSMenuItem[] Items { get { return items.ToArray(); } }

        public int Count { get { return items.Count; } }

        public void AddItem(NSMenuItem newItem)
        {
            InsertItem(newItem, items.Count);
        }

        public void InsertItem(NSMenuItem newItem, int index)
        {
            if (newItem.Menu != null)
                throw new InvalidOperationException("NSInternalInconsistencyException: item already in another menu");
            items.Insert(index, newItem);
            newItem.Menu = this;
        }

        public void RemoveItem(NSMenuItem item)
        {
            if (items.Remove(item))
                item.Menu = null;
        }

        public void RemoveItemAt(int index)
        {
            RemoveItem(items[index]);
        }

        public void RemoveAllItems()
        {
            foreach (var item in items.ToArray())
                RemoveItem(item);
        }

        public NSMenuItem ItemAt(int index)
        {
            return index >= 0 && index < items.Count ? items[index] : null;
        }

        public NSMenuItem ItemWithTitle(string title)
        {
            return items.FirstOrDefault(i => i.Title == title);
        }

        public NSMenuItem ItemWithTag(int tag)
        {
            return items.FirstOrDefault(i => i.Tag == tag);
        }

        public int IndexOf(NSMenuItem item)
        {
            return items.IndexOf(item);
        }
    }

    public class NSMenuItem : NSObject
    {
        NSMenu submenu;

        public NSMenuItem() : this(string.Empty) { }

        public NSMenuItem(string title) : this(title, string.Empty) { }

        public NSMenuItem(string title, string charCode)
        {
            Title = title ?? string.Empty;
            KeyEquivalent = charCode ?? string.Empty;
        }

        public NSMenuItem(string title, EventHandler handler) : this(title, string.Empty, handler) { }

        public NSMenuItem(string title, string charCode, EventHandler handler) : this(title, charCode)
        {
            if (handler != null)
                Activated += handler;
        }

        public NSMenuItem(IntPtr handle) : base(handle)
        {
            Title = string.Empty;
        }

        public static NSMenuItem SeparatorItem
        {
            get { return new NSMenuItem { IsSeparatorItem = true }; }
        }

        public event EventHandler Activated;

        public string Title { get; set; }
        public NSAttributedString AttributedTitle { get; set; }
        public string KeyEquivalent { get; set; }
        public bool Hidden { get; set; }
        public bool Enabled { get; set; } = true;
        public NSCellStateValue State { get; set; }
        public int Tag { get; set; }
        public NSImage Image { get; set; }
        public string ToolTip { get; set; }
        public NSObject RepresentedObject { get; set; }
        public bool IsSeparatorItem { get; private set; }
        public NSMenu Menu { get; internal set; }

        public NSMenu Submenu
        {
            get { return submenu; }
            set
            {
                submenu = value;
                if (value != null)
                    value.Supermenu = Menu;
            }
        }

        public bool HasSubmenu { get { return submenu != null; } }

        // Host: a click on the item (from the console).
        internal bool Click()
        {
            if (Hidden || !Enabled || IsSeparatorItem)
                return false;
            if (Activated != null)
                Activated(this, EventArgs.Empty);
            return true;
        }
    }
}
