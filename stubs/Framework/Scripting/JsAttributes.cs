// Replacement for the maker's library (Util.Scripting.JavaScript): the attributes that describe what a
// C# object shows to page scripts. The script bridge (Util.MonoMac.WebKit.CNJsObject) reads them.
using System;

namespace Util.Scripting.JavaScript
{
    /// <summary>Names the script class of an exposed object.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class JsClassAttribute : Attribute
    {
        public JsClassAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// A method callable from script. The selector's first part (before ':') is the script name, one
    /// ':' per argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class JsMethodAttribute : Attribute
    {
        public JsMethodAttribute(string selector)
        {
            Selector = selector;
            int colon = selector == null ? -1 : selector.IndexOf(':');
            Name = colon < 0 ? selector : selector.Substring(0, colon);
        }

        public string Selector { get; private set; }

        public string Name { get; private set; }

        public Type ReturnType { get; set; }
    }

    /// <summary>Describes an argument of a script method: its script name and the type it carries.</summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public sealed class JsParameterAttribute : Attribute
    {
        public JsParameterAttribute(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }

        public Type Type { get; private set; }
    }

    /// <summary>A property readable from script.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class JsPropertyAttribute : Attribute
    {
        public JsPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public Type ReturnType { get; set; }
    }

    /// <summary>An event a page script subscribes to.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class JsEventAttribute : Attribute
    {
        public JsEventAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public Type ArgType { get; set; }
    }

    /// <summary>An enum whose numeric values cross to script under the given name.</summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false)]
    public sealed class JsEnumAttribute : Attribute
    {
        public JsEnumAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>A data class that crosses to script as JSON (its [DataContract] form).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class JsDataClassAttribute : Attribute
    {
        public JsDataClassAttribute()
        {
        }

        public JsDataClassAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>Keeps a type out of generated script declarations.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
    public sealed class JsGeneratorIgnoreAttribute : Attribute
    {
    }
}
