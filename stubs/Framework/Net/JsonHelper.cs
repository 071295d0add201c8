// Replacement for the maker's library (Util.Net): JSON in the [DataContract]/[DataMember] form, handed on
// to DataContractJsonSerializer (enums as numbers, dictionaries as plain objects).
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Util.Net
{
    public static class JsonHelper
    {
        static DataContractJsonSerializer CreateSerializer(Type type)
        {
            var settings = new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            };
            return new DataContractJsonSerializer(type, settings);
        }

        public static string Serialize(object value)
        {
            if (value == null)
                return "null";
            var serializer = CreateSerializer(value.GetType());
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static object Deserialize(string json, Type type)
        {
            if (json == null)
                throw new ArgumentNullException("json");
            if (type == null)
                throw new ArgumentNullException("type");
            var serializer = CreateSerializer(type);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(stream);
            }
        }
    }
}
