// Stand-in for MonoMac (WebKit): the DOM document of a loaded page, over the System.Xml document parsed
// from the page's (X)HTML. It hands out one wrapper per node.
using System;
using System.Collections.Generic;
using System.Xml;

namespace MonoMac.WebKit
{
    /// <summary>
    /// Only a body element directly under the root counts here. WebKit's body can also be a
    /// frameset, and in that case this stub gives null.
    /// </summary>
    public class DomDocument : DomNode
    {
        readonly Dictionary<XmlNode, DomNode> wrappers = new Dictionary<XmlNode, DomNode>();

        internal DomDocument(XmlDocument document, string url) : base(document, null)
        {
            Url = url;
        }

        public string Url { get; private set; }

        public DomElement DocumentElement
        {
            get
            {
                var root = ((XmlDocument)Xml).DocumentElement;
                return root == null ? null : (DomElement)Wrap(root);
            }
        }

        public DomHtmlElement body
        {
            get
            {
                var root = ((XmlDocument)Xml).DocumentElement;
                if (root == null)
                    return null;
                foreach (XmlNode child in root.ChildNodes)
                    if (child is XmlElement && string.Equals(child.LocalName, "body", StringComparison.OrdinalIgnoreCase))
                        return (DomHtmlElement)Wrap(child);
                return null;
            }
        }

        public DomElement GetElementById(string elementId)
        {
            if (string.IsNullOrEmpty(elementId))
                return null;
            foreach (var element in Elements())
                if (element.GetAttribute("id") == elementId)
                    return (DomElement)Wrap(element);
            return null;
        }

        /// <summary>
        /// Both this list and the one from GetElementsByClassName are snapshots taken at the call.
        /// In WebKit they are live collections that follow later changes to the document.
        /// </summary>
        public DomNodeList GetElementsByTagName(string tagname)
        {
            var list = new List<DomNode>();
            foreach (var element in Elements())
                if (tagname == "*" || string.Equals(element.LocalName, tagname, StringComparison.OrdinalIgnoreCase))
                    list.Add(Wrap(element));
            return new DomNodeList(list);
        }

        public DomNodeList GetElementsByClassName(string tagname)
        {
            var wanted = SplitClasses(tagname);
            var list = new List<DomNode>();
            if (wanted.Length == 0)
                return new DomNodeList(list);
            foreach (var element in Elements())
            {
                var classes = SplitClasses(element.GetAttribute("class"));
                if (Array.TrueForAll(wanted, c => Array.IndexOf(classes, c) >= 0))
                    list.Add(Wrap(element));
            }
            return new DomNodeList(list);
        }

        static string[] SplitClasses(string value)
        {
            return (value ?? "").Split(new[] { ' ', '\t', '\r', '\n', '\f' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Every element of the document in document order.</summary>
        internal IEnumerable<XmlElement> Elements()
        {
            var stack = new Stack<XmlNode>();
            var root = ((XmlDocument)Xml).DocumentElement;
            if (root != null)
                stack.Push(root);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                var element = node as XmlElement;
                if (element == null)
                    continue;
                yield return element;
                for (var child = node.LastChild; child != null; child = child.PreviousSibling)
                    stack.Push(child);
            }
        }

        internal DomNode Wrap(XmlNode node)
        {
            if (node == null)
                return null;
            if (node == Xml)
                return this;
            DomNode wrapper;
            if (wrappers.TryGetValue(node, out wrapper))
                return wrapper;
            if (node is XmlElement)
                wrapper = new DomHtmlElement((XmlElement)node, this);
            else
                wrapper = new DomNode(node, this);
            wrappers[node] = wrapper;
            return wrapper;
        }
    }
}
