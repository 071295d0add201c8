// Replacement for the maker's library (Util.MonoMac.WebKit): the base of the C# objects a page script
// sees. Its [JsMethod], [JsProperty], [JsEvent] and [Connect] members (public or not) are what the
// script reaches, by their script names (a method by its selector's first part): e.g. once a program
// sets an object on a web view's window script object under "Executer", the path
// Executer.app.chat.handshake names a method. The `js` console verb (JsConsole) walks such paths.
// Call / CallAsync convert the script's arguments and the C# results (see ScriptValues).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MonoMac.Foundation;
using Util.Scripting.JavaScript;

namespace Util.MonoMac.WebKit
{
    public abstract class CNJsObject : NSObject
    {
        static CNJsObject()
        {
            JsConsole.EnsureRegistered();
        }

        protected CNJsObject()
        {
        }

        /// <summary>Calls <paramref name="action"/> with the script argument converted to T.</summary>
        protected void Call<T>(Action<T> action, NSObject argument)
        {
            if (action == null)
                throw new ArgumentNullException("action");
            action((T)ScriptValues.FromScript(argument, typeof(T)));
        }

        /// <summary>Calls <paramref name="function"/> and hands its result to script as TNative
        /// (a number for numbers and enums, a string for strings, the JSON text for anything else).</summary>
        protected TNative Call<TResult, TNative>(Func<TResult> function) where TNative : NSObject
        {
            if (function == null)
                throw new ArgumentNullException("function");
            return (TNative)ScriptValues.ToScript(function(), typeof(TNative));
        }

        /// <summary>
        /// Starts <paramref name="function"/> with the three script arguments converted (a script
        /// function becomes an Action&lt;string&gt; that calls it on the main loop). If it fails, at once
        /// or later, <paramref name="onRejected"/> is called with the error's message.
        /// </summary>
        protected Task CallAsync<T1, T2, T3>(Func<T1, T2, T3, Task> function, NSObject argument1, NSObject argument2, NSObject argument3, NSObject onRejected)
        {
            if (function == null)
                throw new ArgumentNullException("function");
            Action<string> reject = ScriptValues.ToCallback(onRejected);
            Task task;
            try
            {
                task = function(
                    (T1)ScriptValues.FromScript(argument1, typeof(T1)),
                    (T2)ScriptValues.FromScript(argument2, typeof(T2)),
                    (T3)ScriptValues.FromScript(argument3, typeof(T3)));
            }
            catch (Exception ex)
            {
                reject(ex.Message);
                return Task.FromResult(false);
            }
            if (task == null)
                return Task.FromResult(false);
            return task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                    reject(t.Exception.GetBaseException().Message);
                else if (t.IsCanceled)
                    reject("cancelled");
            }, TaskScheduler.Default);
        }

        /// <summary>The event behind a [JsEvent] property, made on first use (a page reads the
        /// property to subscribe). Its name is the property's [JsEvent]/[Connect] name.</summary>
        protected CNJsEvent<T> GetOrCreateEvent<T>(ref CNJsEvent<T> field, [CallerMemberName] string propertyName = null)
        {
            if (field == null)
                field = new CNJsEvent<T>(EventName(propertyName));
            return field;
        }

        protected CNJsDataEvent<T> GetOrCreateDataEvent<T>(ref CNJsDataEvent<T> field, [CallerMemberName] string propertyName = null)
        {
            if (field == null)
                field = new CNJsDataEvent<T>(EventName(propertyName));
            return field;
        }

        string EventName(string propertyName)
        {
            if (propertyName == null)
                return GetType().Name;
            var property = GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                var scriptEvent = property.GetCustomAttribute<JsEventAttribute>(true);
                if (scriptEvent != null && !string.IsNullOrEmpty(scriptEvent.Name))
                    return scriptEvent.Name;
                var connect = property.GetCustomAttribute<ConnectAttribute>(true);
                if (connect != null && !string.IsNullOrEmpty(connect.Selector))
                    return connect.Selector;
            }
            return propertyName;
        }

        /// <summary>The script-visible members of this object, by script name.</summary>
        internal ScriptMembers ScriptMembers
        {
            get { return ScriptMembers.Of(GetType()); }
        }
    }

    /// <summary>The script-visible members of a CNJsObject type.</summary>
    internal sealed class ScriptMembers
    {
        static readonly Dictionary<Type, ScriptMembers> cache = new Dictionary<Type, ScriptMembers>();

        readonly Dictionary<string, PropertyInfo> properties = new Dictionary<string, PropertyInfo>();
        readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        readonly List<string> names = new List<string>();

        public static ScriptMembers Of(Type type)
        {
            lock (cache)
            {
                ScriptMembers members;
                if (!cache.TryGetValue(type, out members))
                {
                    members = new ScriptMembers(type);
                    cache[type] = members;
                }
                return members;
            }
        }

        ScriptMembers(Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(NSObject); t = t.BaseType)
            {
                foreach (var property in t.GetProperties(flags))
                {
                    string name = PropertyName(property);
                    if (name != null && !properties.ContainsKey(name) && !methods.ContainsKey(name))
                    {
                        properties[name] = property;
                        names.Add(name);
                    }
                }
                foreach (var method in t.GetMethods(flags))
                {
                    var scriptMethod = method.GetCustomAttribute<JsMethodAttribute>(false);
                    if (scriptMethod == null || string.IsNullOrEmpty(scriptMethod.Name))
                        continue;
                    if (!properties.ContainsKey(scriptMethod.Name) && !methods.ContainsKey(scriptMethod.Name))
                    {
                        methods[scriptMethod.Name] = method;
                        names.Add(scriptMethod.Name);
                    }
                }
            }
        }

        static string PropertyName(PropertyInfo property)
        {
            var scriptProperty = property.GetCustomAttribute<JsPropertyAttribute>(false);
            if (scriptProperty != null && !string.IsNullOrEmpty(scriptProperty.Name))
                return scriptProperty.Name;
            var scriptEvent = property.GetCustomAttribute<JsEventAttribute>(false);
            if (scriptEvent != null && !string.IsNullOrEmpty(scriptEvent.Name))
                return scriptEvent.Name;
            var connect = property.GetCustomAttribute<ConnectAttribute>(false);
            if (connect != null && !string.IsNullOrEmpty(connect.Selector))
                return connect.Selector;
            return null;
        }

        public IEnumerable<string> Names { get { return names; } }

        public PropertyInfo Property(string name)
        {
            PropertyInfo property;
            return properties.TryGetValue(name, out property) ? property : null;
        }

        public MethodInfo Method(string name)
        {
            MethodInfo method;
            return methods.TryGetValue(name, out method) ? method : null;
        }

        /// <summary>"name(a, b)" for a method, from its [JsParameter] names.</summary>
        public static string Signature(string name, MethodInfo method)
        {
            var parameters = method.GetParameters().Select(p =>
            {
                var described = p.GetCustomAttribute<JsParameterAttribute>(false);
                return described != null ? described.Name : p.Name;
            });
            return name + "(" + string.Join(", ", parameters) + ")";
        }
    }
}
