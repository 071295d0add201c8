/*
 * Exception for notification configuration errors, with one internal constructor that puts the
 * text of the offending XML node before the message.
 */
namespace TrayAgent.Notifications {
	using System;
	using System.Resources;
	using System.Security;
	using System.Security.Permissions;
	using System.Runtime.Serialization;
	using System.Xml.Serialization;
	using System.Xml;

	[Serializable()]
	public sealed class NotificationConfigurationException : Exception {
		public NotificationConfigurationException() : base() { }
		public NotificationConfigurationException(string message) : base(message) { }
		internal NotificationConfigurationException(XmlNode node, string message)
			: base(GetXmlMessage(node, message)) { }
		public NotificationConfigurationException(string message, Exception ex) : base(message, ex) { }
		/// <summary>
		/// Deserialization constructor that lets the serializable exception be rebuilt from
		/// SerializationInfo.
		/// </summary>
		private NotificationConfigurationException(SerializationInfo info, StreamingContext context)
			: base(info, context) {

		}
		private static string GetXmlMessage(XmlNode node, string message) {
			// A null message becomes empty, so node text "x" with no message yields "x" followed
			// by a newline.
			string text = (message != null ? message : String.Empty);
			if (node == null)
				return text;
			return String.Format("{0}{1}{2}", node.InnerText, Environment.NewLine, text);
		}
	}

}
