// Replacement for the maker's library (Util.Remoting): the JSON form of the objects the main product and
// the agent exchange (remote settings, remoting payloads, GS messages). The maker's remoting carried
// serialized .NET objects; on this machine they are typed on the console as JSON and printed as JSON.
//
// The form: a JSON object per object, one member per FIELD of the object (as the .NET serializers of
// [Serializable] types do). A member's name is the field's name ("_actor"), or the same without the
// leading underscore ("actor"), or for an auto-property's hidden field the property's name ("Name");
// case does not matter. "$type" (or "__type", as DataContractJsonSerializer writes it, "Name:#Namespace")
// names a derived class, by its simple name, among the known types. Enums are written by name (numbers
// are read too), dates as ISO 8601 (also "\/Date(ms)\/"), byte arrays as base64. Objects are made
// without running a constructor, as those serializers do; members not given keep their default.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Web.Script.Serialization;

namespace Util.Remoting
{
    public static class PayloadJson
    {
        const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value, value == null ? typeof(object) : value.GetType(), 0);
            return sb.ToString();
        }

        public static T Deserialize<T>(string json, IEnumerable<Type> knownTypes = null)
        {
            return (T)Deserialize(json, typeof(T), knownTypes);
        }

        public static object Deserialize(string json, Type type, IEnumerable<Type> knownTypes = null)
        {
            var parser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
            object tree = parser.DeserializeObject(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var known = new List<Type>(knownTypes ?? Enumerable.Empty<Type>());
            known.AddRange(DefaultKnownTypes(type));
            return Convert(tree, type, known);
        }

        // The serializable classes of the type's own namespace and assembly (its derived classes among them).
        public static IEnumerable<Type> DefaultKnownTypes(Type type)
        {
            Type root = Nullable.GetUnderlyingType(type) ?? type;
            if (root.IsPrimitive || root == typeof(string) || root.Assembly == typeof(object).Assembly)
                return Enumerable.Empty<Type>();
            Type[] types;
            try
            {
                types = root.Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => t.Namespace == root.Namespace && t.IsClass && !t.IsAbstract && t.IsSerializable);
        }

        static IEnumerable<FieldInfo> AllFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(EventArgs); t = t.BaseType)
                chain.Insert(0, t);
            foreach (Type t in chain)
            {
                foreach (FieldInfo field in t.GetFields(InstanceFields))
                {
                    if (field.IsNotSerialized || typeof(Delegate).IsAssignableFrom(field.FieldType))
                        continue;
                    yield return field;
                }
            }
        }

        static string MemberName(FieldInfo field)
        {
            string name = field.Name;
            if (name.StartsWith("<", StringComparison.Ordinal))
            {
                int end = name.IndexOf('>');
                if (end > 1)
                    return name.Substring(1, end - 1);
            }
            return name.TrimStart('_');
        }

        static bool Matches(FieldInfo field, string key)
        {
            return string.Equals(key, field.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, MemberName(field), StringComparison.OrdinalIgnoreCase);
        }

        static object Convert(object node, Type type, List<Type> known)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (node == null)
            {
                if (target.IsValueType && Nullable.GetUnderlyingType(type) == null)
                    return Activator.CreateInstance(target);
                return null;
            }
            if (target == typeof(object))
                return node;
            if (target == typeof(string))
                return node is string ? (string)node : System.Convert.ToString(node, CultureInfo.InvariantCulture);
            if (target.IsEnum)
            {
                if (node is string)
                    return Enum.Parse(target, (string)node, true);
                return Enum.ToObject(target, System.Convert.ToInt64(node, CultureInfo.InvariantCulture));
            }
            if (target == typeof(DateTime))
                return ParseDate(System.Convert.ToString(node, CultureInfo.InvariantCulture));
            if (target == typeof(TimeSpan))
                return node is string ? TimeSpan.Parse((string)node, CultureInfo.InvariantCulture) : TimeSpan.FromSeconds(System.Convert.ToDouble(node, CultureInfo.InvariantCulture));
            if (target == typeof(Guid))
                return Guid.Parse(System.Convert.ToString(node, CultureInfo.InvariantCulture));
            if (target == typeof(byte[]) && node is string)
                return System.Convert.FromBase64String((string)node);
            if (target.IsPrimitive || target == typeof(decimal))
                return System.Convert.ChangeType(node is string && target == typeof(bool) ? bool.Parse((string)node) : node, target, CultureInfo.InvariantCulture);
            if (target.IsArray)
            {
                var items = ((IEnumerable)node).Cast<object>().ToList();
                Array array = Array.CreateInstance(target.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(Convert(items[i], target.GetElementType(), known), i);
                return array;
            }
            if (target.IsGenericType && typeof(IList).IsAssignableFrom(target) && !(node is IDictionary))
            {
                var list = (IList)Activator.CreateInstance(target);
                Type element = target.GetGenericArguments()[0];
                foreach (object item in (IEnumerable)node)
                    list.Add(Convert(item, element, known));
                return list;
            }
            var members = node as IDictionary<string, object>;
            if (members == null)
                throw new SerializationException("A JSON object is needed for " + target.Name + ".");
            if (typeof(IDictionary).IsAssignableFrom(target) && target.IsGenericType)
            {
                var dictionary = (IDictionary)Activator.CreateInstance(target);
                Type valueType = target.GetGenericArguments()[1];
                foreach (var pair in members)
                    dictionary[pair.Key] = Convert(pair.Value, valueType, known);
                return dictionary;
            }
            Type concrete = ResolveType(members, target, known);
            object result = FormatterServices.GetUninitializedObject(concrete);
            var fields = AllFields(concrete).ToList();
            foreach (var pair in members)
            {
                if (pair.Key == "$type" || pair.Key == "__type")
                    continue;
                FieldInfo field = fields.FirstOrDefault(f => string.Equals(pair.Key, f.Name, StringComparison.Ordinal))
                    ?? fields.FirstOrDefault(f => Matches(f, pair.Key));
                if (field == null)
                    throw new SerializationException(concrete.Name + " has no member \"" + pair.Key + "\".");
                field.SetValue(result, Convert(pair.Value, field.FieldType, known));
            }
            return result;
        }

        static Type ResolveType(IDictionary<string, object> members, Type declared, List<Type> known)
        {
            object name;
            if (!members.TryGetValue("$type", out name) && !members.TryGetValue("__type", out name))
                return declared;
            string simple = System.Convert.ToString(name, CultureInfo.InvariantCulture);
            int colon = simple.IndexOf(':');
            if (colon >= 0)
                simple = simple.Substring(0, colon);
            int dot = simple.LastIndexOf('.');
            if (dot >= 0)
                simple = simple.Substring(dot + 1);
            Type found = known.Concat(DefaultKnownTypes(declared)).FirstOrDefault(t => t.Name == simple && declared.IsAssignableFrom(t));
            if (found == null)
                throw new SerializationException("\"" + simple + "\" is not a known " + declared.Name + ".");
            return found;
        }

        static DateTime ParseDate(string text)
        {
            if (text.StartsWith("/Date(", StringComparison.Ordinal) || text.StartsWith("\\/Date(", StringComparison.Ordinal))
            {
                string digits = new string(text.SkipWhile(c => c != '(').Skip(1).TakeWhile(c => char.IsDigit(c) || c == '-').ToArray());
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(long.Parse(digits, CultureInfo.InvariantCulture));
            }
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        static void Write(StringBuilder sb, object value, Type declared, int depth)
        {
            if (value == null)
            {
                sb.Append("null");
                return;
            }
            if (depth > 32)
                throw new SerializationException("The object is nested too deeply.");
            Type type = value.GetType();
            if (value is string || value is char || value is Guid)
            {
                WriteString(sb, value.ToString());
                return;
            }
            if (value is bool)
            {
                sb.Append((bool)value ? "true" : "false");
                return;
            }
            if (type.IsEnum)
            {
                WriteString(sb, value.ToString());
                return;
            }
            if (value is DateTime)
            {
                WriteString(sb, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture));
                return;
            }
            if (value is TimeSpan)
            {
                WriteString(sb, ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture));
                return;
            }
            if (type.IsPrimitive || value is decimal)
            {
                sb.Append(System.Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            if (value is byte[])
            {
                WriteString(sb, System.Convert.ToBase64String((byte[])value));
                return;
            }
            var dictionary = value as IDictionary;
            if (dictionary != null)
            {
                sb.Append('{');
                bool firstEntry = true;
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (!firstEntry)
                        sb.Append(',');
                    firstEntry = false;
                    WriteString(sb, System.Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, entry.Value, typeof(object), depth + 1);
                }
                sb.Append('}');
                return;
            }
            var sequence = value as IEnumerable;
            if (sequence != null)
            {
                sb.Append('[');
                bool firstItem = true;
                foreach (object item in sequence)
                {
                    if (!firstItem)
                        sb.Append(',');
                    firstItem = false;
                    Write(sb, item, typeof(object), depth + 1);
                }
                sb.Append(']');
                return;
            }
            sb.Append('{');
            bool first = true;
            if (type != declared && declared != typeof(object))
            {
                sb.Append("\"$type\":");
                WriteString(sb, type.Name);
                first = false;
            }
            foreach (FieldInfo field in AllFields(type))
            {
                if (!first)
                    sb.Append(',');
                first = false;
                WriteString(sb, MemberName(field));
                sb.Append(':');
                Write(sb, field.GetValue(value), field.FieldType, depth + 1);
            }
            sb.Append('}');
        }

        static void WriteString(StringBuilder sb, string text)
        {
            sb.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // A JSON string literal for the text (the console lines use it).
        public static string Quote(string text)
        {
            if (text == null)
                return "null";
            var sb = new StringBuilder();
            WriteString(sb, text);
            return sb.ToString();
        }
    }
}
