#region

using System;
using System.Collections.Generic;
using System.Linq;
using Chat.ViewModels;
using TrayAgent.JsApi;
using Util;
using Util.Cyan;
using Util.IO;
using Util.Native;
using Util.Statistics;
using util_AppConfig;

#endregion

namespace Notifications
{
  public class TeamViewerCommandHandler : CommandHandler
  {
    #region Variables

    private readonly TeamViewer _teamViewer;

    #endregion

    public TeamViewerCommandHandler( TeamViewer teamViewer )
    {
      CommandPrefix = "trayagent://teamviewer/";
      Check.ArgumentNotNull( teamViewer, nameof( teamViewer ) );
      _teamViewer = teamViewer;
    }

    public override bool TryHandle( string url )
    {
      if( !url.StartsWith( CommandPrefix ) )
        return false;

      try
      {
        Log.Info( $@"Received request - goto:[{url}]" );
        var commandName = url.Substring( CommandPrefix.Length );
        var command = (TeamViewerCommand)Enum.Parse( typeof( TeamViewerCommand ), commandName, true );

        if( command == TeamViewerCommand.ConnectionStatus )
        {
          // A null UserId is reported as an empty Id rather than null.
          var tvInfo = new TvInfoEventArgsViewModel { Id = _teamViewer.UserId != null ? _teamViewer.UserId.Id : string.Empty, State = _teamViewer.State.ToString() };
          Log.Info( $@"Received request - goto:[{url}], AccountId:[{tvInfo.Id}], TV_State:[{tvInfo.State}]" );
          Application.StatisticsController.Append( EventKey.TeamViewer, @"FetchTeamViewerStatus", EventParameter.AccountId, tvInfo.Id, EventParameter.State, tvInfo.State );
          var message = EventMessageFactory.CreateEventMessage( tvInfo, LoadPhase.Loading );
          SendMessage( message );
        } else
        {
          var supportedCommands = _teamViewer.SupportedCommands;
          if( !supportedCommands.Contains( command ) )
          {
            Log.Error( $@"Command [{command}] is NOT supported by TV Agent - more likely a line feed or a parameter typing mistake" );
            // Log analytics event
            Application.StatisticsController.Append( EventKey.TeamViewer, @"UnsupportedTvAgentCommand", new KeyValuePair<EventParameter, string>[ 0 ] );

            var errorInfo = new AppErrorEventArgsViewModel { Message = $@"The command {command} is not supported by Tray Agent, please contact your IT support. Version={_teamViewer.State.ToString()}" };
            var errorMessage = EventMessageFactory.CreateEventMessage( errorInfo, LoadPhase.Retrying );
            SendMessage( errorMessage );
            // The URL counts as not handled here, even though an error reply was already sent.
            return false;
          }
          Log.Error( $@"Command [{command}] respond back" );
          // Log analytics event
          Application.StatisticsController.Append( EventKey.TeamViewer, commandName, new KeyValuePair<EventParameter, string>[ 0 ] );

          RunCommand( () => _teamViewer.ExecuteCommandAsync( command ), url );
        }

        return true;
      } catch( Exception ex )
      {
        Log.Error( ex );
        Application.StatisticsController.AppendException( ex, $@"TvProtocol: {url}" );
      }

      // Reached only after an exception, since the try block returns on every other path.
      return false;
    }
  }
}
