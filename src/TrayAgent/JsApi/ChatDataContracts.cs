/*
 * Declares the shapes exchanged with the page script: a chat message with its Id, classification,
 * status and sender, and a user/computer pair. The DataMember names fix the serialized keys, so
 * renaming a property keeps the wire format while editing a Name changes it.
 */
namespace TrayAgent.JsApi {
    using System.Runtime.Serialization;
    using Util.Scripting.JavaScript;

    [JsDataClass]
    [DataContract(Name = "MessageInfo")]
    public sealed class MessageInfo {
        /// <summary>
        /// MessageRepository.GetMessages finds its starting point by matching this value.
        /// </summary>
        [DataMember(Name = "Id")]
        public long Id { get; set; }

        [DataMember(Name = "Body")]
        public string Body { get; set; }

        [DataMember(Name = "SubType")]
        public string SubType { get; set; }

        [DataMember(Name = "ServerTime")]
        public string ServerTime { get; set; }

        [DataMember(Name = "SenderName")]
        public string SenderName { get; set; }

        [DataMember(Name = "Type")]
        public MessageType Type { get; set; }
    
        [DataMember(Name = "Status")]
        public MessageStatus Status { get; set; }

        [DataMember(Name = "SenderType")]
        public MessageSenderType SenderType { get; set; }
    }

    [JsDataClass]
    [DataContract(Name = "UserInfo")]
    public sealed class UserInfo {
        [DataMember(Name = "ComputerId")]
        public string ComputerId { get; set; }

        [DataMember(Name = "UserId")]
        public string UserId { get; set; }
    }
}
