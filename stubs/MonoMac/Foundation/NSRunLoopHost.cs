// Stand-in for MonoMac (Foundation): the main run loop. One thread (the one running NSApplication.Main)
// runs posted actions in order and fires scheduled NSTimers; NSObject.InvokeOnMainThread /
// BeginInvokeOnMainThread and NSApplication.Main/Terminate go through here.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace MonoMac.Foundation
{
    public static class NSRunLoopHost
    {
        static readonly object gate = new object();
        static readonly Queue<Action> actions = new Queue<Action>();
        static readonly List<NSTimer> timers = new List<NSTimer>();
        static Thread mainThread;
        static bool running;
        static bool stopRequested;
        static bool busy;

        // The thread that runs (or will run) the loop.
        public static bool IsMainThread
        {
            get { return mainThread == null || Thread.CurrentThread == mainThread; }
        }

        public static bool IsRunning
        {
            get { lock (gate) return running; }
        }

        // Claims the calling thread as the main thread (NSApplication.Init does this).
        public static void SetMainThread()
        {
            lock (gate)
                mainThread = Thread.CurrentThread;
        }

        // Queues an action for the loop.
        public static void Post(Action action)
        {
            lock (gate)
            {
                actions.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        // Runs the action on the main thread: inline there, else posted and waited for.
        // An exception thrown by the action is rethrown to the caller.
        public static void Invoke(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Waits (from another thread) until the loop runs with nothing queued and no action running.
        // Timers scheduled for later do not count. Returns false on timeout.
        public static bool WaitForIdle(int timeoutMilliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            lock (gate)
            {
                while (!running || busy || actions.Count > 0 || HasDueTimer(DateTime.UtcNow))
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return false;
                    Monitor.Wait(gate, left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50));
                }
                return true;
            }
        }

        // Runs the loop on the calling thread until Stop is called.
        public static void Run()
        {
            lock (gate)
            {
                mainThread = Thread.CurrentThread;
                running = true;
                stopRequested = false;
                Monitor.PulseAll(gate);
            }
            try
            {
                while (true)
                {
                    Action next;
                    lock (gate)
                    {
                        busy = false;
                        Monitor.PulseAll(gate);
                        if (stopRequested)
                            break;
                        next = TakeNext();
                        if (next == null)
                        {
                            Monitor.Wait(gate, TimeUntilNextTimer());
                            continue;
                        }
                        busy = true;
                    }
                    try
                    {
                        next();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("main loop: unhandled exception: " + e);
                    }
                }
            }
            finally
            {
                lock (gate)
                {
                    running = false;
                    busy = false;
                    Monitor.PulseAll(gate);
                }
            }
        }

        // Makes Run return after the action that is running now.
        public static void Stop()
        {
            lock (gate)
            {
                stopRequested = true;
                Monitor.PulseAll(gate);
            }
        }

        internal static void AddTimer(NSTimer timer)
        {
            lock (gate)
            {
                timers.Add(timer);
                Monitor.PulseAll(gate);
            }
        }

        internal static void RemoveTimer(NSTimer timer)
        {
            lock (gate)
                timers.Remove(timer);
        }

        static Action TakeNext()
        {
            if (actions.Count > 0)
                return actions.Dequeue();
            var now = DateTime.UtcNow;
            NSTimer due = null;
            foreach (var timer in timers)
            {
                if (timer.FireTime <= now && (due == null || timer.FireTime < due.FireTime))
                    due = timer;
            }
            if (due == null)
                return null;
            // A repeating timer is rescheduled from the time it is taken, so a late fire pushes
            // every later fire back. An NSTimer on a real run loop keeps to its original schedule
            // and skips the fires it missed.
            if (due.Repeats)
                due.FireTime = now + due.Interval;
            else
                timers.Remove(due);
            return due.Fire;
        }

        static bool HasDueTimer(DateTime now)
        {
            foreach (var timer in timers)
            {
                if (timer.FireTime <= now)
                    return true;
            }
            return false;
        }

        static TimeSpan TimeUntilNextTimer()
        {
            var wait = TimeSpan.FromSeconds(1);
            var now = DateTime.UtcNow;
            foreach (var timer in timers)
            {
                var left = timer.FireTime - now;
                if (left < wait)
                    wait = left;
            }
            return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
        }
    }

    public class NSTimer : NSObject
    {
        readonly NSAction action;

        NSTimer(TimeSpan interval, bool repeats, NSAction action)
        {
            this.action = action;
            Interval = interval < TimeSpan.FromMilliseconds(0.1) ? TimeSpan.FromMilliseconds(0.1) : interval;
            Repeats = repeats;
            FireTime = DateTime.UtcNow + Interval;
            IsValid = true;
        }

        internal DateTime FireTime { get; set; }
        internal TimeSpan Interval { get; private set; }
        internal bool Repeats { get; private set; }

        public bool IsValid { get; private set; }

        public static NSTimer CreateScheduledTimer(double seconds, NSAction action)
        {
            return Schedule(new NSTimer(TimeSpan.FromSeconds(seconds), false, action));
        }

        public static NSTimer CreateScheduledTimer(TimeSpan when, NSAction action)
        {
            return Schedule(new NSTimer(when, false, action));
        }

        public static NSTimer CreateRepeatingScheduledTimer(double seconds, NSAction action)
        {
            return Schedule(new NSTimer(TimeSpan.FromSeconds(seconds), true, action));
        }

        public static NSTimer CreateRepeatingScheduledTimer(TimeSpan when, NSAction action)
        {
            return Schedule(new NSTimer(when, true, action));
        }

        static NSTimer Schedule(NSTimer timer)
        {
            NSRunLoopHost.AddTimer(timer);
            return timer;
        }

        public void Invalidate()
        {
            IsValid = false;
            NSRunLoopHost.RemoveTimer(this);
        }

        internal void Fire()
        {
            if (!IsValid)
                return;
            if (!Repeats)
                IsValid = false;
            action();
        }
    }
}
