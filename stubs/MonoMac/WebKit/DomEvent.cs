// Stand-in for MonoMac (WebKit): DOM events and listeners. Events are made by the console (a click on an
// element) and dispatched through DomNode.DispatchEvent.
using System;
using System.Collections.Generic;
using MonoMac.Foundation;

namespace MonoMac.WebKit
{
    /// <summary>
    /// Unlike WebKit's DOMEvent, this event has no StopPropagation, CurrentTarget or EventPhase, so
    /// no listener can keep the event from reaching the remaining nodes.
    /// </summary>
    public class DomEvent : DomObject
    {
        public DomEvent(string type, bool bubbles, bool cancelable)
        {
            Type = type;
            Bubbles = bubbles;
            Cancelable = cancelable;
            Errors = new List<Exception>();
        }

        public string Type { get; private set; }

        public DomNode Target { get; internal set; }

        public bool Bubbles { get; private set; }

        public bool Cancelable { get; private set; }

        public bool DefaultPrevented { get; private set; }

        internal int ListenersRun { get; set; }

        internal List<Exception> Errors { get; private set; }

        public void PreventDefault()
        {
            if (Cancelable)
                DefaultPrevented = true;
        }
    }

    public class DomUIEvent : DomEvent
    {
        public DomUIEvent(string type, bool bubbles, bool cancelable) : base(type, bubbles, cancelable)
        {
        }
    }

    public class DomMouseEvent : DomUIEvent
    {
        public DomMouseEvent(string type, bool bubbles, bool cancelable, DomNode relatedTarget) : base(type, bubbles, cancelable)
        {
            RelatedTarget = relatedTarget;
        }

        public DomNode RelatedTarget { get; private set; }

        /// <summary>The element the pointer goes to: the related target for "mouseout", otherwise the target.</summary>
        public DomNode ToElement { get { return Type == "mouseout" ? RelatedTarget : Target; } }

    }

    public abstract class DomEventListener : NSObject
    {
        public abstract void HandleEvent(DomEvent evt);
    }

    sealed class ActionEventListener : DomEventListener
    {
        readonly Action<DomEvent> callback;

        public ActionEventListener(Action<DomEvent> callback)
        {
            this.callback = callback;
        }

        public override void HandleEvent(DomEvent evt)
        {
            if (callback != null)
                callback(evt);
        }
    }
}
