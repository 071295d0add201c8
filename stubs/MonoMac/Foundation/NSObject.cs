// Stand-in for MonoMac (Foundation): NSObject, the base of every stand-in object. Keeps key-value pairs,
// posts to the main loop (NSRunLoopHost), and has the constructors MonoMac objects have.
using System;
using System.Collections.Generic;
using MonoMac.ObjCRuntime;

namespace MonoMac.Foundation
{
    public delegate void NSAction();

    public class NSObject : IDisposable
    {
        Dictionary<string, NSObject> values;

        public NSObject()
        {
        }

        // MonoMac wraps a native object here; no native objects exist, so the handle is not kept.
        public NSObject(IntPtr handle)
        {
        }

        // Objects read from a nib are decoded here, before the subclass constructor bodies run,
        // as initWithCoder: does.
        [Export("initWithCoder:")]
        public NSObject(NSCoder coder) : this()
        {
            if (coder != null)
                coder.DecodeInto(this);
        }

        public Class Class { get { return new Class(GetType()); } }

        public virtual void AwakeFromNib()
        {
        }

        public void InvokeOnMainThread(NSAction action)
        {
            NSRunLoopHost.Invoke(() => action());
        }

        public void BeginInvokeOnMainThread(NSAction action)
        {
            NSRunLoopHost.Post(() => action());
        }

        public virtual void SetValueForKey(NSObject value, NSString key)
        {
            if (values == null)
                values = new Dictionary<string, NSObject>();
            values[key.ToString()] = value;
        }

        public virtual NSObject ValueForKey(NSString key)
        {
            NSObject value = null;
            if (values != null)
                values.TryGetValue(key.ToString(), out value);
            return value;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    // The archive an object is decoded from: here, one object element of a .xib file (see Host/NibLoader).
    public class NSCoder : NSObject
    {
        readonly Action<NSObject> decode;
        bool decoded;

        public NSCoder()
        {
        }

        internal NSCoder(Action<NSObject> decode)
        {
            this.decode = decode;
        }

        internal void DecodeInto(NSObject target)
        {
            if (decoded || decode == null)
                return;
            decoded = true;
            decode(target);
        }
    }
}
