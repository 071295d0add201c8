/*
 * Carries out the page's chat commands on the chat window controller. TryHandle ignores links
 * outside the prefix, parses the rest as a command without regard to case, and acts on the
 * controller. A rejected or failed command is logged, reported to the page through SendError and
 * the base SendMessage, and returns false.
 */
#region

using System;
using System.Drawing;
using Chat.ViewModels;
using TrayAgent.JsApi;
using Util;
using Util.IO;

#endregion

namespace Notifications
{
  /// <summary>
  /// Handles links under the chat prefix: the page's own commands on the chat window (show,
  /// minimize, and a screenshot taken at the user's request).
  /// </summary>
  public class ChatMenuHandler : CommandHandler
  {
    #region Variables

    private readonly ChatWindowController _controller;

    #endregion

    private enum ChatMenuCommand
    {
      Show,
      Minimize,
      Screenshot
    }

    public ChatMenuHandler( ChatWindowController controller )
    {
      // The prefix is set before anything else so that TryHandle can match on it.
      CommandPrefix = "trayagent://chat/";
      Check.ArgumentNotNull( controller, nameof( controller ) );
      _controller = controller;
    }

    public override bool TryHandle( string url )
    {
      if( !url.StartsWith( CommandPrefix ) )
        return false;

      Log.Info( $@"Received request - goto:[{url}]" );
      var commandName = url.Substring( CommandPrefix.Length );
      ChatMenuCommand command;
      // TryParse also accepts numeric text such as "7", and IsDefined turns that down. With case
      // ignored, "show" and "SHOW" both parse to Show.
      if( !Enum.TryParse( commandName, true, out command ) || !Enum.IsDefined( typeof( ChatMenuCommand ), command ) )
      {
        SendError( $@"The command {commandName} is not supported by Tray Agent" );
        return false;
      }

      switch( command )
      {
        case ChatMenuCommand.Show:
          _controller.ShowChat();
          break;
        case ChatMenuCommand.Minimize:
          // Only a shown window can be minimized; the page's maximize brings it back.
          if( _controller.CurrentChatState != ChatState.Visible )
          {
            SendError( $@"The chat window is {_controller.CurrentChatState} and can not be minimized" );
            return false;
          }
          // The new minimized state is handed to the controller before the window is placed.
          var minimized = new WindowState.MinimizedState( _controller );
          _controller.OnChatStateChanged( minimized );
          minimized.PositionWindow();
          break;
        case ChatMenuCommand.Screenshot:
          RectangleF bounds;
          string error;
          // A null image means the capture failed, and error then gives the reason.
          var image = _controller.CaptureWindow( out bounds, out error );
          if( image == null )
          {
            SendError( $@"The screenshot failed: {error}" );
            return false;
          }
          // The link that asked for the screenshot goes along with the upload.
          _controller.StartScreenshotUpload( @"ChatMenu_Screenshot", url, image, true, true, bounds );
          break;
      }

      return true;
    }

    private void SendError( string text )
    {
      Log.Error( text );
      var errorInfo = new AppErrorEventArgsViewModel { Message = text };
      SendMessage( EventMessageFactory.CreateEventMessage( errorInfo, LoadPhase.Retrying ) );
    }
  }
}
