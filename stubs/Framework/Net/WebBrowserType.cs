// Replacement for the maker's library (Util.WebX): the browsers a URL can be opened in; Default is the
// system's default browser.
namespace Util.WebX
{
    public enum WebBrowserType
    {
        Default,
        Safari,
        Chrome,
        Firefox
    }
}
