// Stand-in for MonoMac (WebKit): reads a page's (X)HTML with System.Xml. The page must be well-formed XML,
// with a few HTML habits forgiven first: the doctype, named entities (&nbsp; ...), unclosed void elements
// (<br>, <meta ...>), bare ampersands, script and style bodies, the default XHTML namespace (dropped, so names
// are plain), and markup without an <html> root (read as the body of a page).
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace MonoMac.WebKit
{
    static class PageParser
    {
        static readonly Regex Doctype = new Regex(@"<!DOCTYPE[^>]*>", RegexOptions.IgnoreCase);
        static readonly Regex DefaultNamespace = new Regex(@"\sxmlns\s*=\s*(""[^""]*""|'[^']*')");
        static readonly Regex NamedEntity = new Regex(@"&([A-Za-z][A-Za-z0-9]*);");
        static readonly Regex VoidElement = new Regex(@"<(area|base|br|col|embed|hr|img|input|link|meta|param|source|track|wbr)\b((?:[^>""']|""[^""]*""|'[^']*')*?)\s*/?>", RegexOptions.IgnoreCase);
        static readonly Regex VoidEnd = new Regex(@"</(area|base|br|col|embed|hr|img|input|link|meta|param|source|track|wbr)\s*>", RegexOptions.IgnoreCase);
        static readonly Regex BareAmpersand = new Regex(@"&(?!#[0-9]+;|#x[0-9A-Fa-f]+;|[A-Za-z][A-Za-z0-9]*;)");
        static readonly Regex RawText = new Regex(@"(<(script|style)\b[^>]*(?<!/)>)(.*?)(</\2\s*>)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static XmlDocument Parse(string text)
        {
            text = Doctype.Replace(text ?? "", "");
            text = DefaultNamespace.Replace(text, "");
            text = RawText.Replace(text, m => m.Groups[3].Value.Trim().Length == 0 || m.Groups[3].Value.Contains("<![CDATA[")
                ? m.Value
                : m.Groups[1].Value + "<![CDATA[" + m.Groups[3].Value.Replace("]]>", "]]]]><![CDATA[>") + "]]>" + m.Groups[4].Value);
            text = VoidEnd.Replace(text, "");
            text = VoidElement.Replace(text, "<$1$2/>");
            text = BareAmpersand.Replace(text, "&amp;");
            text = NamedEntity.Replace(text, m =>
            {
                switch (m.Groups[1].Value)
                {
                    case "amp": case "lt": case "gt": case "quot": case "apos":
                        return m.Value;
                }
                string decoded = WebUtility.HtmlDecode(m.Value);
                return decoded == m.Value ? m.Value : "&#" + char.ConvertToUtf32(decoded, 0) + ";";
            });
            try
            {
                return Load(text);
            }
            catch (XmlException)
            {
                // Bare text or several top-level elements: read it as the body of a page, as a browser does.
                if (Regex.IsMatch(text, @"<html\b", RegexOptions.IgnoreCase))
                    throw;
                return Load("<html><head></head><body>" + text + "</body></html>");
            }
        }

        static XmlDocument Load(string text)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(text), settings))
                document.Load(reader);
            return document;
        }
    }
}
