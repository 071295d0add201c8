namespace Notifications
{
	using System;

	/// <summary>
	/// Carries the resolved on/off state of a setting (the chat-active state) to listeners. It
	/// cannot be changed after it is created.
	/// </summary>
	public sealed class ChatActiveChangedEventArgs : EventArgs
	{
		private readonly bool state;

		public ChatActiveChangedEventArgs(bool state)
		{
			this.state = state;
		}

		public bool State {
			get { return state; }
		}
	}
}
