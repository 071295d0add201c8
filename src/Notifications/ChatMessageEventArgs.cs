/*
 * Event data carrying one chat message; the constructor rejects a null message, and Message then
 * returns that same instance, which is never reassigned.
 */
namespace Notifications
{
	using System;
	using TrayAgent.JsApi;
	using Util;

	public sealed class ChatMessageEventArgs : EventArgs
	{
		private readonly MessageInfo r_message;

		public ChatMessageEventArgs(MessageInfo message)
		{
			Check.ArgumentNotNull(message, StringPool.ReadPooledString(24488));
			r_message = message;
		}

		public MessageInfo Message {
			get { return r_message; }
		}
	}
}
