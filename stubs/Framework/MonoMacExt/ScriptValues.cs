// Replacement for the maker's library (Util.MonoMac.WebKit): how values cross between C# and page script.
// Script side values are NSString, NSNumber, script objects (CNJsObject) and script functions; data
// classes cross as the JSON of their [DataContract] form, enums as their numbers.
using System;
using System.Globalization;
using System.Text;
using MonoMac.Foundation;
using MonoMac.WebKit;
using Util.Net;
using Util.Scripting.JavaScript;

namespace Util.MonoMac.WebKit
{
    internal static class ScriptValues
    {
        /// <summary>Converts a value that came from script into the C# type the callee wants.</summary>
        public static object FromScript(NSObject value, Type type)
        {
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(Action<string>))
                return ToCallback(value);

            NSString text = value as NSString;
            NSNumber number = value as NSNumber;
            if (type == typeof(string) || type == typeof(object))
                return text != null ? (string)text : number != null ? number.ToString() : Display(value);

            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying.IsEnum)
            {
                if (number != null)
                    return Enum.ToObject(underlying, Convert.ToInt64(number.DoubleValue));
                if (text != null)
                    return Enum.Parse(underlying, ((string)text).Trim(), true);
            }
            else if (underlying.IsPrimitive || underlying == typeof(decimal))
            {
                if (number != null)
                    return Convert.ChangeType(number.DoubleValue, underlying, CultureInfo.InvariantCulture);
                if (text != null)
                    return Convert.ChangeType(((string)text).Trim(), underlying, CultureInfo.InvariantCulture);
            }
            else if (text != null)
            {
                return JsonHelper.Deserialize(text, type);
            }
            throw new ArgumentException(string.Format("a script value {0} can't be taken as {1}", Display(value), type.Name));
        }

        /// <summary>Converts a C# result into the native script form <paramref name="nativeType"/>.</summary>
        public static NSObject ToScript(object value, Type nativeType)
        {
            if (value == null)
                return null;
            if (nativeType.IsInstanceOfType(value))
                return (NSObject)value;
            bool wantsNumber = nativeType == typeof(NSNumber);
            bool wantsString = nativeType == typeof(NSString);
            bool anyNative = nativeType.IsAssignableFrom(typeof(NSString)) && nativeType.IsAssignableFrom(typeof(NSNumber));
            if (!wantsString && (wantsNumber || anyNative))
            {
                if (value is Enum)
                    return new NSNumber(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                if (value is bool)
                    return NSNumber.FromBoolean((bool)value);
                if (IsNumber(value))
                    return new NSNumber(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                if (wantsNumber)
                    throw new InvalidCastException(string.Format("{0} can't cross to script as a number", value.GetType().Name));
            }
            if (wantsString || anyNative)
            {
                string s = value as string;
                return new NSString(s ?? JsonHelper.Serialize(value));
            }
            throw new InvalidCastException(string.Format("{0} can't cross to script as {1}", value.GetType().Name, nativeType.Name));
        }

        static bool IsNumber(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A script function as the C# callback the callee gets; it is called on the main loop.</summary>
        public static Action<string> ToCallback(NSObject function)
        {
            if (function == null)
                return text => { };
            return text =>
            {
                if (NSRunLoopHost.IsMainThread)
                    Invoke(function, text);
                else
                    function.BeginInvokeOnMainThread(() => Invoke(function, text));
            };
        }

        static void Invoke(NSObject function, string text)
        {
            var callback = function as CNJsCallback;
            if (callback != null)
                callback.Invoke(text);
            else
                JsConsole.Print("script callback " + Display(function) + ": " + text);
        }

        /// <summary>What a script value (or the C# value of an event) looks like on the console.</summary>
        public static string Display(object value)
        {
            if (value == null)
                return "null";
            var text = value as NSString;
            if (text != null)
                return Quote(text);
            var s = value as string;
            if (s != null)
                return Quote(s);
            if (value is NSNumber)
                return value.ToString();
            if (value is CNJsEventArgs)
                return "{}";
            var scriptEvent = value as CNJsEventBase;
            if (scriptEvent != null)
                return "[event " + scriptEvent.Name + "]";
            var callback = value as CNJsCallback;
            if (callback != null)
                return "[function " + callback.Name + "]";
            var scriptObject = value as CNJsObject;
            if (scriptObject != null)
                return "[object " + ClassName(scriptObject.GetType()) + "]";
            if (value is WebScriptObject)
                return "[object WebScriptObject]";
            if (value is NSObject)
                return value.ToString();
            if (value is Enum)
                return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (IsNumber(value))
                return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
            return JsonHelper.Serialize(value);
        }

        public static string ClassName(Type type)
        {
            var attributes = type.GetCustomAttributes(typeof(JsClassAttribute), false);
            return attributes.Length > 0 ? ((JsClassAttribute)attributes[0]).Name : type.Name;
        }

        public static string Quote(string s)
        {
            return Util.Remoting.PayloadJson.Quote(s);
        }
    }
}
