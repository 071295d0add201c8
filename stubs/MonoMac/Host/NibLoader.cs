// Stand-in for MonoMac's nib loading (NSBundle.LoadNib, NSWindowController/NSViewController nibs):
// reads the Interface Builder .xib file (XML) of that name beside the exe. Objects are made from
// their element (customClass looked up through [Register], else by C# class name), decoded through
// their initWithCoder: constructor when they have one (else the IntPtr one), then outlets and actions
// are connected, then AwakeFromNib is sent to every object and to the File's Owner.
// A window is shown on load only with visibleAtLaunch="YES".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace MonoMac.Host
{
    public static class NibLoader
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly Dictionary<string, string> elementClasses = new Dictionary<string, string>
        {
            { "window", "NSWindow" }, { "panel", "NSPanel" }, { "view", "NSView" }, { "customView", "NSView" },
            { "button", "NSButton" }, { "textField", "NSTextField" }, { "imageView", "NSImageView" },
            { "box", "NSBox" }, { "scrollView", "NSScrollView" }, { "webView", "WebView" },
            { "customObject", "NSObject" }, { "buttonCell", "NSButtonCell" }, { "textFieldCell", "NSTextFieldCell" },
            { "menu", "NSMenu" }, { "menuItem", "NSMenuItem" },
            { "viewController", "NSViewController" }, { "windowController", "NSWindowController" },
        };

        static readonly Dictionary<string, Type> classCache = new Dictionary<string, Type>();

        // The outlet name each nib object was connected under (the console names fields and buttons by it).
        static readonly ConditionalWeakTable<NSObject, string> outletNames = new ConditionalWeakTable<NSObject, string>();

        internal static string OutletName(NSObject obj)
        {
            string name;
            return obj != null && outletNames.TryGetValue(obj, out name) ? name : null;
        }

        // Loads the nib and returns its top-level objects, or null when there is no such nib file.
        // An empty name (a hidden string) means the nib named after the owner's class: its [Register]
        // name, then its C# name, then the same for each base class outside MonoMac.
        public static NSObject[] Load(string nibName, NSObject owner)
        {
            var path = FindNib(nibName, owner);
            if (path == null)
            {
                Console.Error.WriteLine("nib: no nib file for \"{0}\" (owner {1})", nibName, owner == null ? "none" : owner.GetType().Name);
                return null;
            }
            var context = new Context(owner);
            var objects = XDocument.Load(path).Root.Element("objects");
            var top = new List<NSObject>();
            if (objects != null)
            {
                foreach (var element in objects.Elements())
                {
                    var obj = context.Create(element);
                    if (obj != null)
                        top.Add(obj);
                }
            }
            context.Connect();
            foreach (var obj in context.Created)
                obj.AwakeFromNib();
            if (owner != null)
                owner.AwakeFromNib();
            foreach (var window in context.VisibleAtLaunch)
                window.MakeKeyAndOrderFront(window);
            return top.ToArray();
        }

        static string FindNib(string nibName, NSObject owner)
        {
            var folder = NSBundle.MainBundle.BundlePath;
            var names = new List<string>();
            if (!string.IsNullOrEmpty(nibName))
            {
                names.Add(nibName);
            }
            else if (owner != null)
            {
                // The owner's class, then its base classes (a subclass shares its base's nib).
                for (var type = owner.GetType(); type != null && type.Assembly != typeof(NibLoader).Assembly; type = type.BaseType)
                {
                    var register = type.GetCustomAttribute<RegisterAttribute>(false);
                    if (register != null && !string.IsNullOrEmpty(register.Name))
                        names.Add(register.Name);
                    names.Add(type.Name);
                }
            }
            foreach (var name in names)
            {
                // Only a .xib directly under the bundle path is tried. Cocoa's nib loading reads
                // the compiled .nib from the bundle's resources instead.
                var path = Path.Combine(folder, name.EndsWith(".xib", StringComparison.Ordinal) ? name : name + ".xib");
                if (File.Exists(path))
                    return path;
            }
            return null;
        }

        // The class of an Objective-C name: [Register(name)] first, then the C# class name.
        internal static Type FindClass(string name)
        {
            lock (classCache)
            {
                Type found;
                if (classCache.TryGetValue(name, out found))
                    return found;
                var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes)
                    .Where(t => typeof(NSObject).IsAssignableFrom(t)).ToList();
                found = types.FirstOrDefault(t =>
                {
                    var register = t.GetCustomAttribute<RegisterAttribute>(false);
                    return register != null && register.Name == name;
                });
                if (found == null)
                {
                    found = types.Where(t => t.Name == name)
                        .OrderBy(t => t.Namespace != null && t.Namespace.StartsWith("MonoMac.", StringComparison.Ordinal) ? 0 : 1)
                        .FirstOrDefault();
                }
                classCache[name] = found;
                return found;
            }
        }

        static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        sealed class Context
        {
            readonly NSObject owner;
            readonly Dictionary<string, NSObject> ids = new Dictionary<string, NSObject>();
            readonly List<KeyValuePair<XElement, NSObject>> connectionSources = new List<KeyValuePair<XElement, NSObject>>();
            public readonly List<NSObject> Created = new List<NSObject>();
            public readonly List<NSWindow> VisibleAtLaunch = new List<NSWindow>();

            public Context(NSObject owner)
            {
                this.owner = owner;
            }

            // Makes the object of an element (null for the placeholders and for elements that are not objects).
            public NSObject Create(XElement element)
            {
                var id = (string)element.Attribute("id");
                if (id == "-1" || id == "-2" || id == "-3")
                {
                    // The File's Owner (-2) and the application (-3) map to the owner and the
                    // shared application. First Responder (-1) maps to null, so SetAction drops
                    // any action aimed at it. Cocoa instead keeps such an action with a nil target
                    // and sends it up the responder chain when it fires.
                    NSObject placeholder = id == "-2" ? owner : id == "-3" ? NSApplication.SharedApplication : null;
                    ids[id] = placeholder;
                    if (placeholder != null)
                        connectionSources.Add(new KeyValuePair<XElement, NSObject>(element, placeholder));
                    return null;
                }
                var type = ResolveType(element);
                if (type == null)
                    return null;
                var obj = Instantiate(type, element);
                if (id != null)
                    ids[id] = obj;
                connectionSources.Add(new KeyValuePair<XElement, NSObject>(element, obj));
                Created.Add(obj);
                return obj;
            }

            static Type ResolveType(XElement element)
            {
                var custom = (string)element.Attribute("customClass");
                if (!string.IsNullOrEmpty(custom))
                {
                    var type = FindClass(custom);
                    if (type != null)
                        return type;
                    Console.Error.WriteLine("nib: unknown class {0}; using the element's class", custom);
                }
                string name;
                if (!elementClasses.TryGetValue(element.Name.LocalName, out name))
                    return null;
                return FindClass(name);
            }

            NSObject Instantiate(Type type, XElement element)
            {
                var coder = new NSCoder(target => Decode(target, element));
                NSObject obj;
                try
                {
                    var byCoder = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(NSCoder) }, null);
                    if (byCoder != null)
                    {
                        obj = (NSObject)byCoder.Invoke(new object[] { coder });
                    }
                    else
                    {
                        var byHandle = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
                        obj = byHandle != null
                            ? (NSObject)byHandle.Invoke(new object[] { IntPtr.Zero })
                            : (NSObject)Activator.CreateInstance(type, true);
                    }
                }
                catch (TargetInvocationException e)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
                coder.DecodeInto(obj);
                return obj;
            }

            void Decode(NSObject target, XElement element)
            {
                var window = target as NSWindow;
                if (window != null)
                    DecodeWindow(window, element);
                var view = target as NSView;
                if (view != null)
                    DecodeView(view, element);
                var cell = target as NSCell;
                if (cell != null)
                    DecodeCell(cell, element);
                var menu = target as NSMenu;
                if (menu != null)
                {
                    menu.Title = Text(element, "title") ?? string.Empty;
                    foreach (var child in Children(element, "items"))
                    {
                        var item = Create(child) as NSMenuItem;
                        if (item != null)
                            menu.AddItem(item);
                    }
                }
                var menuItem = target as NSMenuItem;
                if (menuItem != null)
                {
                    menuItem.Title = Text(element, "title") ?? string.Empty;
                    menuItem.Hidden = Flag(element, "hidden", false);
                    menuItem.Enabled = Flag(element, "enabled", true);
                    var submenu = Keyed(element, "submenu");
                    if (submenu != null)
                        menuItem.Submenu = Create(submenu) as NSMenu;
                }
            }

            void DecodeWindow(NSWindow window, XElement element)
            {
                window.Title = Text(element, "title") ?? string.Empty;
                var rect = Keyed(element, "contentRect");
                if (rect != null)
                    window.SetFrame(Rect(rect), false);
                var style = Keyed(element, "styleMask");
                if (style != null)
                {
                    var mask = NSWindowStyle.Borderless;
                    if (Flag(style, "titled", false)) mask |= NSWindowStyle.Titled;
                    if (Flag(style, "closable", false)) mask |= NSWindowStyle.Closable;
                    if (Flag(style, "miniaturizable", false)) mask |= NSWindowStyle.Miniaturizable;
                    if (Flag(style, "resizable", false)) mask |= NSWindowStyle.Resizable;
                    if (Flag(style, "utility", false)) mask |= NSWindowStyle.Utility;
                    if (Flag(style, "nonactivatingPanel", false)) mask |= NSWindowStyle.NonactivatingPanel;
                    if (Flag(style, "HUD", false)) mask |= NSWindowStyle.Hud;
                    window.StyleMask = mask;
                }
                var alpha = Number(element, "alphaValue");
                if (alpha.HasValue)
                    window.AlphaValue = alpha.Value;
                var content = Keyed(element, "contentView");
                if (content != null)
                {
                    var contentView = Create(content) as NSView;
                    if (contentView != null)
                        window.ContentView = contentView;
                }
                if (Flag(element, "visibleAtLaunch", false))
                    VisibleAtLaunch.Add(window);
            }

            void DecodeView(NSView view, XElement element)
            {
                var frame = Keyed(element, "frame");
                if (frame != null)
                    view.Frame = Rect(frame);
                view.Hidden = Flag(element, "hidden", false);
                view.WantsLayer = Flag(element, "wantsLayer", false);
                var alpha = Number(element, "alphaValue");
                if (alpha.HasValue)
                    view.AlphaValue = alpha.Value;
                var mask = Keyed(element, "autoresizingMask");
                if (mask != null)
                {
                    var value = NSViewResizingMask.NotSizable;
                    if (Flag(mask, "widthSizable", false)) value |= NSViewResizingMask.WidthSizable;
                    if (Flag(mask, "heightSizable", false)) value |= NSViewResizingMask.HeightSizable;
                    if (Flag(mask, "flexibleMinX", false)) value |= NSViewResizingMask.MinXMargin;
                    if (Flag(mask, "flexibleMaxX", false)) value |= NSViewResizingMask.MaxXMargin;
                    if (Flag(mask, "flexibleMinY", false)) value |= NSViewResizingMask.MinYMargin;
                    if (Flag(mask, "flexibleMaxY", false)) value |= NSViewResizingMask.MaxYMargin;
                    view.AutoresizingMask = value;
                }

                var scroll = view as NSScrollView;
                var box = view as NSBox;
                if (box != null)
                    box.Title = Text(element, "title") ?? string.Empty;
                if (scroll != null)
                {
                    var clip = Keyed(element, "contentView");
                    var document = clip != null ? Children(clip, "subviews").FirstOrDefault() : Keyed(element, "documentView");
                    if (document != null)
                        scroll.DocumentView = Create(document) as NSView;
                }
                else if (box != null)
                {
                    var content = Keyed(element, "contentView");
                    var contentView = content != null ? Create(content) as NSView : null;
                    if (contentView != null)
                        box.AddSubview(contentView);
                }
                foreach (var child in Children(element, "subviews"))
                {
                    var subview = Create(child) as NSView;
                    if (subview != null)
                        view.AddSubview(subview);
                }

                var control = view as NSControl;
                if (control != null)
                {
                    var cellElement = Keyed(element, "cell");
                    var cell = cellElement != null ? Create(cellElement) as NSCell : null;
                    if (cell != null)
                        control.Cell = cell;
                    if (cellElement != null)
                    {
                        var image = Text(cellElement, "image");
                        var imageView = control as NSImageView;
                        if (imageView != null && image != null)
                            imageView.Image = NSImage.ImageNamed(image);
                    }
                    if (element.Attribute("enabled") != null)
                        control.Enabled = Flag(element, "enabled", true);
                }
            }

            static void DecodeCell(NSCell cell, XElement element)
            {
                cell.Title = Text(element, "title") ?? string.Empty;
                cell.Editable = Flag(element, "editable", false);
                cell.Selectable = Flag(element, "selectable", false);
                cell.Enabled = Flag(element, "enabled", true);
                cell.Bezeled = Text(element, "borderStyle") == "bezel";
                NSControlSize size;
                if (TryEnum(Text(element, "controlSize"), out size))
                    cell.ControlSize = size;
                var image = Text(element, "image");
                if (image != null)
                    cell.Image = NSImage.ImageNamed(image);

                var button = cell as NSButtonCell;
                if (button != null)
                {
                    button.AlternateTitle = Text(element, "alternateTitle") ?? string.Empty;
                    var alternateImage = Text(element, "alternateImage");
                    if (alternateImage != null)
                        button.AlternateImage = NSImage.ImageNamed(alternateImage);
                    var bezel = Text(element, "bezelStyle");
                    NSBezelStyle bezelStyle;
                    if (bezel == "roundedRect")
                        button.BezelStyle = NSBezelStyle.RoundRect;
                    else if (TryEnum(bezel, out bezelStyle))
                        button.BezelStyle = bezelStyle;
                    var position = Text(element, "imagePosition");
                    NSCellImagePosition imagePosition;
                    if (position == "only")
                        button.ImagePosition = NSCellImagePosition.ImageOnly;
                    else if (position != null && TryEnum("Image" + position, out imagePosition))
                        button.ImagePosition = imagePosition;
                    NSImageScale scale;
                    if (TryEnum(Text(element, "imageScaling"), out scale))
                        button.ImageScale = scale;
                }
                var field = cell as NSTextFieldCell;
                if (field != null)
                {
                    field.PlaceholderString = Text(element, "placeholderString");
                    field.DrawsBackground = Flag(element, "drawsBackground", false);
                }
            }

            // Sets the outlets and actions found in every object's <connections>.
            public void Connect()
            {
                foreach (var pair in connectionSources)
                {
                    var connections = pair.Key.Element("connections");
                    if (connections == null)
                        continue;
                    foreach (var connection in connections.Elements())
                    {
                        if (connection.Name.LocalName == "outlet")
                            SetOutlet(pair.Value, (string)connection.Attribute("property"), Lookup((string)connection.Attribute("destination")));
                        else if (connection.Name.LocalName == "action")
                            SetAction(pair.Value, (string)connection.Attribute("selector"), Lookup((string)connection.Attribute("target")));
                    }
                }
            }

            NSObject Lookup(string id)
            {
                NSObject obj;
                if (id == null || !ids.TryGetValue(id, out obj))
                {
                    Console.Error.WriteLine("nib: no object with id {0}", id);
                    return null;
                }
                return obj;
            }

            static void SetOutlet(NSObject source, string name, NSObject value)
            {
                if (source == null || name == null || value == null)
                    return;
                var member = FindOutlet(source.GetType(), name, value.GetType());
                if (member == null)
                {
                    // A missing outlet is only logged, and loading goes on. Cocoa raises an
                    // NSUnknownKeyException when it cannot set a connected outlet key.
                    Console.Error.WriteLine("nib: {0} has no outlet {1} for a {2}", source.GetType().Name, name, value.GetType().Name);
                    return;
                }
                var property = member as PropertyInfo;
                if (property != null)
                    property.SetValue(source, value);
                else
                    ((FieldInfo)member).SetValue(source, value);
                string known;
                if (!outletNames.TryGetValue(value, out known))
                    outletNames.Add(value, name);
            }

            // An [Outlet]/[Connect]/[Export] member of that name, else a property, else a field of that
            // name (exact, then ignoring case), most derived class first, that can take the value.
            // The stand-in's own private fields are never outlets.
            static MemberInfo FindOutlet(Type type, string name, Type valueType)
            {
                var candidates = new List<MemberInfo>();
                for (var t = type; t != null; t = t.BaseType)
                {
                    candidates.AddRange(t.GetProperties(Members).Where(p =>
                        p.CanWrite && p.GetIndexParameters().Length == 0 && p.PropertyType.IsAssignableFrom(valueType)));
                }
                for (var t = type; t != null; t = t.BaseType)
                {
                    if (t.Assembly == typeof(NibLoader).Assembly)
                        continue;
                    candidates.AddRange(t.GetFields(Members).Where(f => !f.IsInitOnly && f.FieldType.IsAssignableFrom(valueType)));
                }
                // The last fallback matches the name ignoring case. Cocoa's key-value coding does
                // not do this: an outlet key only finds a setter or instance variable spelled
                // after it, apart from the capitalised first letter of its set method.
                return candidates.FirstOrDefault(m =>
                    {
                        var export = m.GetCustomAttribute<ExportAttribute>(true);
                        return export != null && export.Selector == name;
                    })
                    ?? candidates.FirstOrDefault(m => m.Name == name)
                    ?? candidates.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            }

            static void SetAction(NSObject source, string selector, NSObject target)
            {
                if (source == null || selector == null || target == null)
                    return;
                MethodInfo method = null;
                for (var t = target.GetType(); t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethods(Members).FirstOrDefault(m =>
                    {
                        var export = m.GetCustomAttribute<ExportAttribute>(true);
                        return export != null && export.Selector == selector;
                    }) ?? t.GetMethods(Members).FirstOrDefault(m => m.Name == selector.TrimEnd(':') && m.GetParameters().Length <= 1);
                }
                if (method == null)
                {
                    Console.Error.WriteLine("nib: {0} has no action {1}", target.GetType().Name, selector);
                    return;
                }
                var connection = new ActionConnection { Target = target, Method = method };
                var control = source as NSControl;
                var item = source as NSMenuItem;
                if (control != null)
                    control.NibAction = connection;
                else if (item != null)
                    item.Activated += (sender, e) => connection.Invoke(item);
            }

            static IEnumerable<XElement> Children(XElement element, string container)
            {
                var list = element.Element(container);
                return list == null ? Enumerable.Empty<XElement>() : list.Elements();
            }

            static XElement Keyed(XElement element, string key)
            {
                return element.Elements().FirstOrDefault(e => (string)e.Attribute("key") == key);
            }

            static string Text(XElement element, string attribute)
            {
                return (string)element.Attribute(attribute);
            }

            static bool Flag(XElement element, string attribute, bool defaultValue)
            {
                var value = (string)element.Attribute(attribute);
                return value == null ? defaultValue : value == "YES";
            }

            static float? Number(XElement element, string attribute)
            {
                float value;
                var text = (string)element.Attribute(attribute);
                return text != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (float?)null;
            }

            static System.Drawing.RectangleF Rect(XElement rect)
            {
                return new System.Drawing.RectangleF(Number(rect, "x") ?? 0, Number(rect, "y") ?? 0, Number(rect, "width") ?? 0, Number(rect, "height") ?? 0);
            }

            static bool TryEnum<T>(string text, out T value) where T : struct
            {
                value = default(T);
                return !string.IsNullOrEmpty(text) && Enum.TryParse(text, true, out value) && Enum.IsDefined(typeof(T), value);
            }
        }
    }
}
