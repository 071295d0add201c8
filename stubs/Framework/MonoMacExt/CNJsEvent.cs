// Replacement for the maker's library (Util.MonoMac.WebKit): script events. A page reads the [JsEvent]
// property (CNJsObject.GetOrCreateEvent) and subscribes a function with addListener(fn); Raise delivers
// the value to every subscribed function on the main loop. The console stands in for the page: every
// Raise prints `script event <name>: <data>` (numbers as numbers, data classes as their JSON, {} for
// CNJsEventArgs).
using System;
using System.Collections.Generic;
using MonoMac.Foundation;
using Util.Scripting.JavaScript;

namespace Util.MonoMac.WebKit
{
    public abstract class CNJsEventBase : CNJsObject
    {
        readonly List<NSObject> listeners = new List<NSObject>();

        protected CNJsEventBase(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        [JsMethod("addListener:a1")]
        void AddListener([JsParameter("listener", typeof(Action<object>))] NSObject listener)
        {
            if (listener == null)
                return;
            lock (listeners)
            {
                if (!listeners.Contains(listener))
                    listeners.Add(listener);
            }
        }

        [JsMethod("removeListener:a1")]
        void RemoveListener([JsParameter("listener", typeof(Action<object>))] NSObject listener)
        {
            lock (listeners)
                listeners.Remove(listener);
        }

        /// <summary>Prints the event and hands its data (in display form) to the subscribed functions.</summary>
        protected void RaiseCore(object data)
        {
            string text = ScriptValues.Display(data);
            JsConsole.PrintEvent("script event " + Name + ": " + text);
            NSObject[] current;
            lock (listeners)
                current = listeners.ToArray();
            foreach (var listener in current)
                ScriptValues.ToCallback(listener)(text);
        }
    }

    /// <summary>A script event whose value is a native script value (a number, a string, CNJsEventArgs).</summary>
    public sealed class CNJsEvent<T> : CNJsEventBase
    {
        public CNJsEvent(string name) : base(name)
        {
        }

        public void Raise(T value)
        {
            RaiseCore(value);
        }

        /// <summary>Raises the event without data (an empty CNJsEventArgs where T is one).</summary>
        public void Raise()
        {
            if (typeof(T) == typeof(CNJsEventArgs))
                RaiseCore(CNJsEventArgs.Empty);
            else
                RaiseCore(default(T));
        }
    }

    /// <summary>A script event whose value is a data class, handed to script as its JSON.</summary>
    public sealed class CNJsDataEvent<T> : CNJsEventBase
    {
        public CNJsDataEvent(string name) : base(name)
        {
        }

        public void Raise(T data)
        {
            RaiseCore(data);
        }
    }
}
