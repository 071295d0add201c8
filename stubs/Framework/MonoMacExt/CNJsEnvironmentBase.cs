// Replacement for the maker's library (Util.MonoMac.WebKit): the base of the object a program sets on a
// web view's window script object (e.g. window.Executer). Its [JsProperty]/[Connect] members are reached
// from there like those of any CNJsObject.
namespace Util.MonoMac.WebKit
{
    public abstract class CNJsEnvironmentBase : CNJsObject
    {
    }
}
