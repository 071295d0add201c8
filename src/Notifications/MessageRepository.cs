namespace Notifications {
    using System.Collections.Generic;
    using System.Linq;
    using Util;
    using TrayAgent.JsApi;

    public class MessageRepository {
        private readonly List<MessageInfo> messages = new List<MessageInfo>();

        /// <summary>
        /// The page's loadHistory: at most count (the chunk size) of the saved messages that
        /// follow the one whose Id is fromMessageId, in the order they were
        /// saved; an Id that was not saved starts from the first message.
        /// </summary>
        public MessageInfo[] GetMessages(int count, long fromMessageId) {
            lock (this.messages) {
                var start = this.messages.FindLastIndex(m => m.Id == fromMessageId) + 1;
                return this.messages.Skip(start).Take(count).ToArray();
            }
        }

        /// <summary>
        /// Keeps the message for loadHistory.
        /// </summary>
        public void SaveMessage(MessageInfo message) {
            Check.ArgumentNotNull(message, nameof(message));
            lock (this.messages) {
                this.messages.Add(message);
            }
        }
}}
