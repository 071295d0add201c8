// Replacement for the maker's library (Util.Native, TeamViewer client). TeamViewer is another program
// that can't be had here: this is a plain stand-in that keeps its state, user id and supported commands
// in memory and runs a command by changing its state. It starts Installed (present, not running) with no
// user id. Start and Restart make it Running (the first time also giving it a user id, 9 digits derived
// from this machine's id, and raising UserIdChanged), Stop makes it Installed, Install makes a
// NotInstalled one Installed, Uninstall makes it NotInstalled, Connect makes a Running one Connected,
// Disconnect makes a Connected one Running, ConnectionStatus changes nothing. A command that doesn't fit
// the state (e.g. Start when NotInstalled) fails: ExceptionOccurred is raised and the task faults.
// Every event is raised through the SynchronizationContext it was given (the main thread context), in
// the order CommandProcessing, UserIdChanged / StateChanged, CommandProcessed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Util.IO;

namespace Util.Native
{
    public enum TeamViewerCommand
    {
        ConnectionStatus,
        Start,
        Stop,
        Restart,
        Install,
        Uninstall,
        Connect,
        Disconnect
    }

    public enum TeamViewerState
    {
        Unknown,
        NotInstalled,
        Installed,
        Running,
        Connected
    }

    public class TeamViewerUserId
    {
        public TeamViewerUserId(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        public override string ToString()
        {
            return Id;
        }
    }

    public class TeamViewerStateChangedEventArgs : EventArgs
    {
        public TeamViewerStateChangedEventArgs(TeamViewerState oldState, TeamViewerState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public TeamViewerState OldState { get; private set; }

        public TeamViewerState NewState { get; private set; }
    }

    public class TeamViewerCommandEventArgs : EventArgs
    {
        public TeamViewerCommandEventArgs(TeamViewerCommand command)
        {
            Command = command;
        }

        public TeamViewerCommand Command { get; private set; }
    }

    public class TeamViewerUserIdEventArgs : EventArgs
    {
        public TeamViewerUserIdEventArgs(TeamViewerUserId userId)
        {
            UserId = userId;
        }

        public TeamViewerUserId UserId { get; private set; }
    }

    public class TeamViewerExceptionEventArgs : EventArgs
    {
        public TeamViewerExceptionEventArgs(TeamViewerCommand command, TeamViewerState state, Exception exception)
        {
            Command = command;
            State = state;
            Exception = exception;
        }

        public TeamViewerCommand Command { get; private set; }

        public TeamViewerState State { get; private set; }

        public Exception Exception { get; private set; }
    }

    public class TeamViewer
    {
        private static readonly TeamViewerCommand[] AllCommands =
            (TeamViewerCommand[])Enum.GetValues(typeof(TeamViewerCommand));

        private readonly SynchronizationContext context;
        private readonly object gate = new object();
        private TeamViewerState state = TeamViewerState.Installed;
        private TeamViewerUserId userId;

        public TeamViewer(SynchronizationContext context)
        {
            this.context = context;
        }

        public TeamViewerState State
        {
            get { lock (gate) return state; }
        }

        public TeamViewerUserId UserId
        {
            get { lock (gate) return userId; }
        }

        public IEnumerable<TeamViewerCommand> SupportedCommands
        {
            get { return AllCommands.ToArray(); }
        }

        public event EventHandler<TeamViewerStateChangedEventArgs> StateChanged;
        public event EventHandler<TeamViewerUserIdEventArgs> UserIdChanged;
        public event EventHandler<TeamViewerCommandEventArgs> CommandProcessing;
        public event EventHandler<TeamViewerCommandEventArgs> CommandProcessed;
        public event EventHandler<TeamViewerExceptionEventArgs> ExceptionOccurred;

        public Task ExecuteCommandAsync(TeamViewerCommand command)
        {
            return Task.Run(() => Execute(command));
        }

        private void Execute(TeamViewerCommand command)
        {
            if (!AllCommands.Contains(command))
            {
                throw new NotSupportedException("TeamViewer command not supported: " + command);
            }

            Log.Info("TeamViewer: command {0}", command);
            Raise(CommandProcessing, new TeamViewerCommandEventArgs(command));

            TeamViewerState oldState;
            TeamViewerState newState;
            TeamViewerUserId newUserId = null;
            try
            {
                lock (gate)
                {
                    oldState = state;
                    newState = NextState(command, oldState);
                    if (newState == TeamViewerState.Running && userId == null)
                    {
                        userId = newUserId = new TeamViewerUserId(MakeUserId());
                    }
                    state = newState;
                }
            }
            catch (Exception ex)
            {
                Log.Warn(string.Format("TeamViewer: command {0} failed in state {1}", command, State), ex);
                Raise(ExceptionOccurred, new TeamViewerExceptionEventArgs(command, State, ex));
                throw;
            }

            if (newUserId != null)
            {
                Raise(UserIdChanged, new TeamViewerUserIdEventArgs(newUserId));
            }
            if (newState != oldState)
            {
                Log.Info("TeamViewer: state {0} -> {1}", oldState, newState);
                Raise(StateChanged, new TeamViewerStateChangedEventArgs(oldState, newState));
            }
            Raise(CommandProcessed, new TeamViewerCommandEventArgs(command));
        }

        private static TeamViewerState NextState(TeamViewerCommand command, TeamViewerState current)
        {
            switch (command)
            {
                case TeamViewerCommand.ConnectionStatus:
                    return current;
                case TeamViewerCommand.Install:
                    return current == TeamViewerState.NotInstalled ? TeamViewerState.Installed : current;
                case TeamViewerCommand.Uninstall:
                    return TeamViewerState.NotInstalled;
                case TeamViewerCommand.Start:
                case TeamViewerCommand.Restart:
                    RequireInstalled(command, current);
                    return current == TeamViewerState.Connected && command == TeamViewerCommand.Start
                        ? current
                        : TeamViewerState.Running;
                case TeamViewerCommand.Stop:
                    RequireInstalled(command, current);
                    return TeamViewerState.Installed;
                case TeamViewerCommand.Connect:
                    if (current != TeamViewerState.Running && current != TeamViewerState.Connected)
                    {
                        throw new InvalidOperationException("TeamViewer is not running.");
                    }
                    return TeamViewerState.Connected;
                case TeamViewerCommand.Disconnect:
                    return current == TeamViewerState.Connected ? TeamViewerState.Running : current;
                default:
                    throw new NotSupportedException("TeamViewer command not supported: " + command);
            }
        }

        private static void RequireInstalled(TeamViewerCommand command, TeamViewerState current)
        {
            if (current == TeamViewerState.NotInstalled || current == TeamViewerState.Unknown)
            {
                throw new InvalidOperationException(string.Format("TeamViewer is not installed ({0}).", command));
            }
        }

        // A TeamViewer id is a number of 9 digits or more; this one is derived from the machine's id so
        // it stays the same between runs.
        private static string MakeUserId()
        {
            var seed = IOKit.SerialNumber ?? string.Empty;
            ulong hash = 14695981039346656037UL;
            foreach (var c in seed)
            {
                hash = (hash ^ c) * 1099511628211UL;
            }
            return (100000000UL + hash % 900000000UL).ToString();
        }

        private void Raise<TArgs>(EventHandler<TArgs> handler, TArgs args) where TArgs : EventArgs
        {
            if (handler == null)
            {
                return;
            }
            SendOrPostCallback call = _ =>
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex)
                {
                    Log.Error("TeamViewer: event handler failed", ex);
                }
            };
            if (context != null)
            {
                context.Post(call, null);
            }
            else
            {
                call(null);
            }
        }
    }
}
