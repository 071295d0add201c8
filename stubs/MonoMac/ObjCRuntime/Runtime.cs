// Stand-in for MonoMac (ObjCRuntime): the class object of an NSObject and the handle-to-object lookup.
using System;
using System.Reflection;
using MonoMac.Foundation;

namespace MonoMac.ObjCRuntime
{
    public class Class
    {
        readonly Type type;

        public Class(Type type)
        {
            this.type = type;
        }

        // The Objective-C name: the [Register] name of the nearest registered class, else the C# name.
        public string Name
        {
            get
            {
                var register = type.GetCustomAttribute<RegisterAttribute>(false);
                return register != null && !string.IsNullOrEmpty(register.Name) ? register.Name : type.Name;
            }
        }
    }

    public static class Runtime
    {
        // No Objective-C objects exist behind handles here: an unknown handle yields null.
        public static T GetNSObject<T>(IntPtr handle) where T : NSObject
        {
            return null;
        }
    }
}
