// Stand-in for MonoMac (WebKit): the DOM nodes of a loaded page. Each node wraps a System.Xml node of the
// parsed document; one wrapper per node, so nodes can be compared and used as keys. Nodes keep the event
// listeners added to them and dispatch events through capture, target and bubble phases.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using MonoMac.Foundation;

namespace MonoMac.WebKit
{
    public class DomObject : WebScriptObject
    {
    }

    public class DomNode : DomObject
    {
        sealed class Registration
        {
            public string Type;
            public DomEventListener Listener;
            public bool UseCapture;
            public bool Removed;
        }

        readonly List<Registration> listeners = new List<Registration>();

        internal DomNode(XmlNode node, DomDocument owner)
        {
            Xml = node;
            Owner = owner ?? (DomDocument)this;
        }

        internal XmlNode Xml { get; private set; }

        internal DomDocument Owner { get; private set; }

        public string NodeName { get { return Xml.Name; } }

        public string NodeValue
        {
            get { return Xml.Value; }
            set
            {
                if (Xml is XmlAttribute || Xml is XmlCharacterData)
                    Xml.Value = value ?? "";
            }
        }

        public DomNode ParentNode
        {
            get
            {
                var parent = Xml is XmlAttribute ? null : Xml.ParentNode;
                return parent == null ? null : Owner.Wrap(parent);
            }
        }

        public DomNamedNodeMap Attributes
        {
            get { return Xml.Attributes == null ? null : new DomNamedNodeMap(Xml.Attributes, Owner); }
        }

        public DomEventListener AddEventListener(string type, Action<DomEvent> callback, bool useCapture)
        {
            var listener = new ActionEventListener(callback);
            listeners.Add(new Registration { Type = type, Listener = listener, UseCapture = useCapture });
            return listener;
        }

        public void RemoveEventListener(string type, DomEventListener listener, bool useCapture)
        {
            var r = listeners.Find(x => x.Type == type && x.Listener == listener && x.UseCapture == useCapture);
            if (r == null)
                return;
            r.Removed = true;
            listeners.Remove(r);
        }

        /// <summary>Runs the event through the capture, target and bubble phases; false when the default was prevented.</summary>
        public bool DispatchEvent(DomEvent evt)
        {
            // Nothing here checks whether the event is already being dispatched. Dispatching it
            // again from one of its own listeners just runs it again and moves Target, where
            // WebKit throws.
            evt.Target = this;
            var path = new List<DomNode>();
            for (var node = ParentNode; node != null; node = node.ParentNode)
                path.Add(node);
            for (int i = path.Count - 1; i >= 0; i--)
                path[i].Invoke(evt, true, false);
            Invoke(evt, true, true);
            for (int i = 0; i < path.Count && evt.Bubbles; i++)
                path[i].Invoke(evt, false, true);
            return !evt.DefaultPrevented;
        }

        // Runs this node's listeners of the event's type: capture ones, bubble ones or (at the target) both.
        void Invoke(DomEvent evt, bool capture, bool bubble)
        {
            foreach (var r in listeners.ToArray())
            {
                if (r.Removed || r.Type != evt.Type || !(r.UseCapture ? capture : bubble))
                    continue;
                evt.ListenersRun++;
                try
                {
                    r.Listener.HandleEvent(evt);
                }
                catch (Exception ex)
                {
                    // A throwing listener is reported and the others still run, as in a browser.
                    evt.Errors.Add(ex);
                }
            }
        }

        public override string ToString()
        {
            return NodeName;
        }
    }

    public class DomElement : DomNode
    {
        internal DomElement(XmlElement node, DomDocument owner) : base(node, owner) { }

        public string TagName { get { return Xml.LocalName.ToUpperInvariant(); } }

        public string GetAttribute(string name)
        {
            var attribute = FindAttribute(name);
            return attribute == null ? "" : attribute.Value;
        }

        public bool HasAttribute(string name)
        {
            return FindAttribute(name) != null;
        }

        /// <summary>The start tag with its id and class, e.g. &lt;a id="buy" class="RunGreen"&gt;.</summary>
        public override string ToString()
        {
            string id = GetAttribute("id"), cls = GetAttribute("class");
            return "<" + Xml.LocalName + (id.Length > 0 ? " id=\"" + id + "\"" : "") + (cls.Length > 0 ? " class=\"" + cls + "\"" : "") + ">";
        }

        internal XmlAttribute FindAttribute(string name)
        {
            foreach (XmlAttribute attribute in Xml.Attributes)
                if (string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase))
                    return attribute;
            return null;
        }
    }

    public class DomHtmlElement : DomElement
    {
        internal DomHtmlElement(XmlElement node, DomDocument owner) : base(node, owner) { }

        /// <summary>
        /// The markup is read from System.Xml, so it is XML, with empty elements written
        /// self-closed where WebKit writes HTML such as &lt;br&gt;. It also cannot be set here,
        /// unlike WebKit's innerHTML.
        /// </summary>
        public string InnerHTML { get { return Xml.InnerXml; } }
    }

    public class DomNodeList : DomObject, IEnumerable<DomNode>
    {
        readonly List<DomNode> nodes;

        internal DomNodeList(List<DomNode> nodes)
        {
            this.nodes = nodes;
        }

        public int Count { get { return nodes.Count; } }

        public IEnumerator<DomNode> GetEnumerator()
        {
            return nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DomNamedNodeMap : DomObject
    {
        readonly XmlAttributeCollection attributes;
        readonly DomDocument owner;

        internal DomNamedNodeMap(XmlAttributeCollection attributes, DomDocument owner)
        {
            this.attributes = attributes;
            this.owner = owner;
        }

        public DomNode GetNamedItem(string name)
        {
            foreach (XmlAttribute attribute in attributes)
                if (string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase))
                    return owner.Wrap(attribute);
            return null;
        }
    }
}
