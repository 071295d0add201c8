namespace Notifications {
    using Util;
    using TrayAgent.JsApi;

    public class MessageRepository {
        public MessageInfo[] GetMessages(int receiverType, long receiverId) {
            // Always an empty array, whatever the receiver arguments.
            return EmptyArray<MessageInfo>.Value;
        }

        /// <summary>
        /// Saved messages are discarded.
        /// </summary>
        public void SaveMessage(MessageInfo message) {}
}}
