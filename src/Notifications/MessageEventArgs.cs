/*
 * Wraps a MessageInfo as EventArgs, checking it with Check.ArgumentNotNull first; the readonly
 * field fixes it once constructed.
 */
using System;
using TrayAgent.JsApi;
using Util;

namespace Notifications
{
  public sealed class MessageEventArgs : EventArgs
  {
    public MessageEventArgs( MessageInfo message )
    {
      Check.ArgumentNotNull( message, nameof(message) );
      _message = message;
    }

    public MessageInfo Message
    {
      get => _message;
    }

    private readonly MessageInfo _message;
  }
}
