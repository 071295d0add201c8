// Stand-in for MonoMac (Foundation): the attributes that bind C# classes and members to Objective-C names.
// Here they only name things for the .xib loader (Register, Outlet, Connect, Action, Export) and the script bridge.
using System;

namespace MonoMac.Foundation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute() { }
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, AllowMultiple = false)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string selector) { Selector = selector; }
        public string Selector { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class OutletAttribute : ExportAttribute
    {
        public OutletAttribute() { }
        public OutletAttribute(string name) : base(name) { }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class ConnectAttribute : ExportAttribute
    {
        public ConnectAttribute() { }
        public ConnectAttribute(string name) : base(name) { }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ActionAttribute : ExportAttribute
    {
        public ActionAttribute() { }
        public ActionAttribute(string selector) : base(selector) { }
    }
}
