#region

using System;
using System.Threading.Tasks;
using TrayAgent.JsApi;
using Util;
using Util.IO;
using Util.Cyan;

#endregion

namespace Notifications
{
  /// <summary>
  /// Base of the handlers that MessageRouter offers the page's commands to. A handler accepts the
  /// commands under its CommandPrefix and answers the page through MessageReceived.
  /// </summary>
  public abstract class CommandHandler
  {
    /// <summary>
    /// Raised when the handler has a message for the page; MessageRouter passes it on.
    /// </summary>
    public event EventHandler<MessageEventArgs> MessageReceived;

    public string CommandPrefix { get; protected set; }

    /// <summary>
    /// The application the handler reports its statistics to.
    /// </summary>
    protected CyanApplication Application
    {
      get => CyanApplication.SharedApplication;
    }

    /// <summary>
    /// Called by MessageRouter; true when this handler took the command.
    /// </summary>
    public bool HandleCommand( string command )
    {
      return TryHandle( command );
    }

    public abstract bool TryHandle( string url );

    protected void SendMessage( MessageInfo message )
    {
      var args = new MessageEventArgs( message );
      args.Raise( this, ref MessageReceived );
    }

    /// <summary>
    /// Starts the command without waiting for it; a failure is logged and sent to the page from the
    /// main thread.
    /// </summary>
    protected void RunCommand( Func<Task> command, string url )
    {
      Task task;
      try
      {
        task = command();
      } catch( Exception ex )
      {
        task = Task.FromException( ex );
      }

      task.ContinueWith( t =>
      {
        var ex = t.Exception.GetBaseException();
        Log.Error( $@"Command failed - goto:[{url}]", ex );
        var message = ex.ToMessageInfo( url );
        CyanApplication.SharedApplication.MainThreadContext.Post( () => SendMessage( message ) );
      }, TaskContinuationOptions.OnlyOnFaulted );
    }
  }
}
