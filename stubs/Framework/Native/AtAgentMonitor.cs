// Replacement for the maker's library (Util.Native, AtAgentMonitor): watches whether a process of a given
// name runs, for real (ProcessManager's lookup of this user's processes). The first look is taken after
// `dueTime`, then one every `period`; StateChanged is raised at the first look and whenever the answer
// changes, StatusMessage when a look fails. Both are raised on a thread-pool thread.
using System;
using System.Threading;
using Util.IO;

namespace Util.Native
{
    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(bool isRunning)
        {
            IsRunning = isRunning;
        }

        public bool IsRunning { get; private set; }
    }

    public class StatusMessageEventArgs : EventArgs
    {
        public StatusMessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class AtAgentMonitor : IDisposable
    {
        private readonly object gate = new object();
        private readonly Timer timer;
        private readonly TimeSpan period;
        private bool? isRunning;
        private bool disposed;

        public AtAgentMonitor(TimeSpan dueTime, TimeSpan period, string processName)
        {
            // An empty name matches no process: the monitor then reports "not running".
            ProcessName = processName ?? string.Empty;
            this.period = period;
            timer = new Timer(OnTimer, null, dueTime, Timeout.InfiniteTimeSpan);
        }

        public string ProcessName { get; private set; }

        // Null until the first look.
        public bool? IsRunning
        {
            get { lock (gate) return isRunning; }
        }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<StatusMessageEventArgs> StatusMessage;

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
            }
            timer.Dispose();
        }

        private void OnTimer(object state)
        {
            try
            {
                var running = ProcessManager.GetCurrentUserProcessIdsByName(ProcessName).Length > 0;
                bool changed;
                lock (gate)
                {
                    if (disposed)
                    {
                        return;
                    }
                    changed = isRunning != running;
                    isRunning = running;
                }
                if (changed)
                {
                    Log.Debug("AtAgentMonitor: '{0}' running: {1}", ProcessName, running);
                    var handler = StateChanged;
                    if (handler != null)
                    {
                        handler(this, new StateChangedEventArgs(running));
                    }
                }
            }
            catch (Exception ex)
            {
                var handler = StatusMessage;
                if (handler != null)
                {
                    handler(this, new StatusMessageEventArgs(string.Format("Watching '{0}' failed: {1}", ProcessName, ex.Message)));
                }
            }
            finally
            {
                lock (gate)
                {
                    if (!disposed)
                    {
                        timer.Change(period, Timeout.InfiniteTimeSpan);
                    }
                }
            }
        }
    }
}
