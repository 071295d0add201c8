// Replacement for the maker's library (GSClient): the messages the maker's applications send each other
// through its message service (GS). A message carries serialized data: its raw text and, for an object,
// the name of the object's type; MessageCommunicator<T> reads a T out of it (PayloadJson: the JSON
// form of the [Serializable] classes, derived classes of T's namespace being known types). On this
// machine GS messages from the main product come from the console (`gs <typeName> <json>`).
using System;
using System.Collections.Generic;
using Util.Cyan;
using Util.IO;
using Util.Remoting;

namespace GSClient
{
    [Serializable]
    public sealed class SerializedData
    {
        SerializedData(string typeName, string rawData)
        {
            TypeName = typeName;
            RawData = rawData;
        }

        // The name of the serialized object's type; null for plain text.
        public string TypeName { get; private set; }

        public string RawData { get; private set; }

        public static SerializedData Create(string text)
        {
            return new SerializedData(null, text);
        }

        public static SerializedData Create(string typeName, string json)
        {
            return new SerializedData(typeName, json);
        }

        public static SerializedData FromObject(object value)
        {
            Util.Check.ArgumentNotNull(value, nameof(value));
            return new SerializedData(value.GetType().Name, PayloadJson.Serialize(value));
        }

        public override string ToString()
        {
            return TypeName == null ? RawData : TypeName + " " + RawData;
        }
    }

    [Serializable]
    public sealed class RemoteMessage
    {
        public RemoteMessage(string sender, SerializedData data)
        {
            Sender = sender;
            Data = data;
        }

        public string Sender { get; private set; }

        public SerializedData Data { get; private set; }

        public override string ToString()
        {
            return Sender + ": " + Data;
        }
    }

    // Who a communicator answers through: the application (to the main product), or nobody (Dummy).
    public class MessageSender
    {
        public static readonly MessageSender Dummy = new MessageSender(null, null);

        public MessageSender(CommunicableApplication application, CyanProductInfo product)
        {
            Application = application;
            Product = product;
        }

        public CommunicableApplication Application { get; private set; }

        public CyanProductInfo Product { get; private set; }
    }

    public class MessageCommunicator<T>
        where T : class
    {
        readonly MessageSender sender;

        public MessageCommunicator(MessageSender sender)
        {
            this.sender = Util.Check.ArgumentNotNull(sender, nameof(sender));
        }

        public MessageCommunicator(CommunicableApplication application, CyanProductInfo product)
            : this(new MessageSender(application, product))
        {
        }

        public MessageSender Sender
        {
            get { return sender; }
        }

        // True when the message (SerializedData or a RemoteMessage holding one) carries an object of the
        // named type that reads as a T.
        protected bool TryReceiveMessage(object message, string typeName, out T value)
        {
            value = null;
            var remote = message as RemoteMessage;
            SerializedData data = remote != null ? remote.Data : message as SerializedData;
            if (data == null || data.RawData == null || !string.Equals(data.TypeName, typeName, StringComparison.Ordinal))
                return false;
            try
            {
                value = PayloadJson.Deserialize<T>(data.RawData, KnownTypes);
                return value != null;
            }
            catch (Exception e)
            {
                Log.Warn("GS message of type " + typeName + " could not be read: " + e.Message);
                value = null;
                return false;
            }
        }

        protected virtual IEnumerable<Type> KnownTypes
        {
            get { return PayloadJson.DefaultKnownTypes(typeof(T)); }
        }
    }
}
