// Stand-in for MonoMac (Foundation): value objects (NSString, NSNumber, NSDate, NSError, NSRange,
// NSArray, NSDictionary, NSNotification) holding plain .NET values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MonoMac.Foundation
{
    public class NSString : NSObject
    {
        readonly string value;

        public NSString(string value)
        {
            this.value = value ?? string.Empty;
        }

        public int Length { get { return value.Length; } }

        public static explicit operator NSString(string value)
        {
            return value == null ? null : new NSString(value);
        }

        public static implicit operator string(NSString value)
        {
            return value == null ? null : value.value;
        }

        public override string ToString()
        {
            return value;
        }

        public override bool Equals(object obj)
        {
            var other = obj as NSString;
            return other != null && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    public class NSNumber : NSObject
    {
        readonly double value;

        public NSNumber(double value)
        {
            this.value = value;
        }

        public static NSNumber FromInt32(int value)
        {
            return new NSNumber(value);
        }

        public static NSNumber FromBoolean(bool value)
        {
            return new NSNumber(value ? 1 : 0);
        }

        public double DoubleValue { get { return value; } }

        public static implicit operator NSNumber(int value)
        {
            return new NSNumber(value);
        }

        public override string ToString()
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            var other = obj as NSNumber;
            return other != null && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    public class NSDate : NSObject
    {
        public NSDate(DateTime value)
        {
            Value = value;
        }

        public static NSDate Now { get { return new NSDate(DateTime.UtcNow); } }

        public DateTime Value { get; private set; }

        /// <summary>
        /// Here the conversions to and from DateTime are implicit, while MonoMac declares them
        /// explicit, so code that converts without a cast builds against this stub but not against
        /// MonoMac.
        /// </summary>
        public static implicit operator DateTime(NSDate date)
        {
            return date.Value;
        }

        public static implicit operator NSDate(DateTime value)
        {
            return new NSDate(value);
        }

        public override string ToString()
        {
            return Value.ToString("u");
        }
    }

    public class NSError : NSObject
    {
        public NSError(NSString domain, int code) : this(domain, code, null)
        {
        }

        public NSError(NSString domain, int code, string description)
        {
            Domain = domain == null ? string.Empty : domain.ToString();
            Code = code;
            LocalizedDescription = description ?? string.Empty;
        }

        public string Domain { get; private set; }
        public int Code { get; private set; }
        public string LocalizedDescription { get; private set; }

        public override string ToString()
        {
            return string.Format("Error Domain={0} Code={1} \"{2}\"", Domain, Code, LocalizedDescription);
        }
    }

    public struct NSRange
    {
        public int Location;
        public int Length;

        public NSRange(int location, int length)
        {
            Location = location;
            Length = length;
        }

        public override string ToString()
        {
            return string.Format("[Location={0}, Length={1}]", Location, Length);
        }
    }

    public class NSArray : NSObject, IEnumerable<NSObject>
    {
        readonly NSObject[] items;

        public NSArray(params NSObject[] items)
        {
            this.items = items ?? new NSObject[0];
        }

        public uint Count { get { return (uint)items.Length; } }

        public static T[] FromArray<T>(NSArray array) where T : NSObject
        {
            if (array == null)
                return new T[0];
            return array.items.OfType<T>().ToArray();
        }

        public IEnumerator<NSObject> GetEnumerator()
        {
            return ((IEnumerable<NSObject>)items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
    {
        readonly Dictionary<NSObject, NSObject> items = new Dictionary<NSObject, NSObject>();

        public NSDictionary()
        {
        }

        public NSDictionary(IDictionary<NSObject, NSObject> items)
        {
            foreach (var pair in items)
                this.items[pair.Key] = pair.Value;
        }

        public uint Count { get { return (uint)items.Count; } }

        public NSObject[] Keys { get { return items.Keys.ToArray(); } }

        public NSObject[] Values { get { return items.Values.ToArray(); } }

        public virtual NSObject this[NSObject key]
        {
            get
            {
                NSObject value;
                return key != null && items.TryGetValue(key, out value) ? value : null;
            }
            // In this stub, setting stores the entry even on a plain NSDictionary, and a null key
            // throws ArgumentNullException from the .NET Dictionary. In MonoMac, NSDictionary's
            // setter throws NotSupportedException, and only NSMutableDictionary stores entries.
            set { items[key] = value; }
        }

        public bool ContainsKey(NSObject key)
        {
            return key != null && items.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class NSNotification : NSObject
    {
        public NSNotification(string name, NSObject obj)
        {
            Name = name;
            Object = obj;
        }

        public string Name { get; private set; }
        public NSObject Object { get; private set; }
    }
}
