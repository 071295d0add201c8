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
        static readonly NSStatusBar system = new NSStatusBar();
        readonly List<NSStatusItem> items = new List<NSStatusItem>();

        public static NSStatusBar SystemStatusBar { get { return system; } }

        /// <summary>
        /// Only records the item; nothing is put on a menu bar, unlike AppKit, and the length is
        /// just stored.
        /// </summary>
        public NSStatusItem CreateStatusItem(float length)
        {
            var item = new NSStatusItem { Length = length };
            lock (items)
                items.Add(item);
            return item;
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
        public float Length { get; set; }
        public NSMenu Menu { get; set; }
        public string Title { get; set; }
        public NSImage Image { get; set; }
        public NSImage AlternateImage { get; set; }
        public bool HighlightMode { get; set; }
    }

    public class NSMenu : NSObject
    {
        readonly List<NSMenuItem> items = new List<NSMenuItem>();

        public NSMenu() { }

        [Export("initWithCoder:")]
        public NSMenu(NSCoder coder) : base(coder) { }

        public string Title { get; set; } = string.Empty;

        public NSMenuItem[] Items { get { return items.ToArray(); } }

        public void AddItem(NSMenuItem newItem)
        {
            if (newItem.Menu != null)
                throw new InvalidOperationException("NSInternalInconsistencyException: item already in another menu");
            items.Add(newItem);
            newItem.Menu = this;
        }

        public void RemoveAllItems()
        {
            foreach (var item in items)
                item.Menu = null;
            items.Clear();
        }
    }

    public class NSMenuItem : NSObject
    {
        public NSMenuItem() : this(string.Empty) { }

        public NSMenuItem(string title)
        {
            Title = title ?? string.Empty;
        }

        public NSMenuItem(string title, EventHandler handler) : this(title)
        {
            if (handler != null)
                Activated += handler;
        }

        public event EventHandler Activated;

        public string Title { get; set; }
        public bool Hidden { get; set; }
        public bool Enabled { get; set; } = true;
        public NSMenu Menu { get; internal set; }
        public NSMenu Submenu { get; set; }

        // Host: a click on the item (from the console).
        internal bool Click()
        {
            if (Hidden || !Enabled)
                return false;
            if (Activated != null)
                Activated(this, EventArgs.Empty);
            return true;
        }
    }
}
