/*
 * Event data holding one chat state value, fixed when constructed and exposed read-only through
 * State.
 */
namespace Notifications
{
	using System;
	using TrayAgent.JsApi;

	public sealed class ChatStateChangedEventArgs : EventArgs
	{
		private readonly ChatState r_chatState;

		public ChatStateChangedEventArgs(ChatState chatState)
		{
			r_chatState = chatState;
		}

		public ChatState State {
			get { return r_chatState; }
		}
	}
}
