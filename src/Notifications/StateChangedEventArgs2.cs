namespace Notifications
{
	using System;

	/// <summary>
	/// Carries the resolved on/off state of a setting (the chat-active state) to listeners. It
	/// cannot be changed after it is created.
	/// </summary>
	public sealed class StateChangedEventArgs2 : EventArgs
	{
		private readonly bool r_state;

		public StateChangedEventArgs2(bool state)
		{
			r_state = state;
		}

		public bool State {
			get { return r_state; }
		}
	}
}
