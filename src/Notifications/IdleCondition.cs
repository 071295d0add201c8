/*
 * Gates notification conditions on user idleness: an IdleCondition is active only when no recent
 * activity is seen and every child Condition is active. Activity time is kept in static state
 * shared by all instances. It is fed by the application's mouse event, subscribed when the first
 * instance is built, and by the write time of a file in the shared app directory, polled at most
 * once per check interval. IsActive calls IsIdleEnough, which compares UserIdleTimeSeconds against
 * that time, a remote web-event counter and the last tracked click. ApplyScaling may shrink the
 * threshold once, keeping the unscaled value for ToCSV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Notifications
{
    internal abstract class IdleCondition
    {
        private readonly string  name  ;

        private readonly Condition[]  children  ;

        public util_AppConfig.AppEvent_KeyId EventKey;

        /// <summary>
        /// Threshold as it was before ApplyScaling ran; it stays 0 if ApplyScaling is never called,
        /// and that value is what ToCSV writes.
        /// </summary>
        private long originalIdleTimeSeconds;

        /// <summary>
        /// Counts ApplyScaling calls so that only the first one changes the threshold.
        /// </summary>
        private int scalingCallCount;

        /// <summary>
        /// Static so that the same delegate instance is added to MainApplication.MouseEvent; it is
        /// created once, on first use.
        /// </summary>
        private static EventHandler<EventArgs> mouseEventHandler;

        public abstract string ClassName();

        protected IdleCondition(
            string  name,
            IEnumerable<Condition> children)
        {
            Util.Check.ArgumentNotWhiteSpace ( name,"AbstractCondition..ctor():name" );
            Util.Check.ArgumentNotNull(children, "AbstractCondition..ctor():args");

            this.name = name;
            // ToArray takes a snapshot, so later changes to the caller's sequence do not affect
            // this condition.
            this.children = children.ToArray();

            // Only the instance that takes the count from 0 to 1 subscribes, so the shared handler
            // is attached once however many conditions are built.
            if (System.Threading.Interlocked.Increment(ref instanceCount) == 1)
            {
                if (IdleCondition.mouseEventHandler == null)  IdleCondition.mouseEventHandler = new EventHandler<EventArgs>(IdleCondition.OnMouseEvent);
                MainApplication.MouseEvent += IdleCondition.mouseEventHandler;
            }

            // A value of zero or less makes IsIdleEnough pass without looking at any activity.
            this.UserIdleTimeSeconds = -1; // unlimited
        }

        /// <summary>
        /// Limits logging in GetSecondsSinceFileWrite: only the first three failures are logged,
        /// and later ones are swallowed.
        /// </summary>
        private static int errorCount                      = 0;
        /// <summary>
        /// MinValue makes the first file check run at once; after that, checks are spaced by more
        /// than CheckIntervalSeconds.
        /// </summary>
        private static DateTime lastFileCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Most recent known user activity, shared by all conditions and moved forward by mouse
        /// events and by newer file write times; MinValue means none has been seen yet.
        /// </summary>
        private static DateTime lastActivityUtc      = DateTime.MinValue;
        private static int instanceCount = 0;

        public static int  CheckIntervalSeconds
        {
            get
            {
                long sinceInstall = 0;
                // 5 seconds while the remote settings report the high-frequency period after
                // install, otherwise 60.
                return Util.Statistics.RemoteSettings.IsHighFrequencyAfterInstall(ref sinceInstall) ? 5 : 60;
            }
        }

        /// <summary>
        /// Returns whole seconds since the last known activity, or int.MaxValue when none was ever
        /// seen. With an interval of 60, activity 30s ago returns 30 at once. Activity 90s ago,
        /// with the last file check 100s ago, reads the file, and a write 20s ago moves
        /// lastActivityUtc and returns 20. If the check is throttled or the file is absent, 90 is
        /// returned.
        /// </summary>
        public static int GetSecondsSinceFileWrite()
        {
            int  idleSeconds = int.MaxValue;
            if (IdleCondition.lastActivityUtc != DateTime.MinValue)
            {
                long  elapsed = (long)(DateTime.UtcNow - IdleCondition.lastActivityUtc).TotalSeconds;
                // An activity time this recent needs no file check.
                if (elapsed < IdleCondition.CheckIntervalSeconds)
                    return (int)elapsed;
                idleSeconds = (int)elapsed;
            }

            if (idleSeconds >= IdleCondition.CheckIntervalSeconds)
            {
                string  dirPath = null;
                string  jsonPath = null;
                try
                {
                    long  sinceFileCheck = (long)(DateTime.UtcNow - IdleCondition.lastFileCheckUtc).TotalSeconds;
                    if (sinceFileCheck > IdleCondition.CheckIntervalSeconds)
                    {
                        // The stamp is set before reading, so a failing read still waits a full
                        // interval before retrying.
                        IdleCondition.lastFileCheckUtc = DateTime.UtcNow;

                        dirPath = Util.IO.Extensions.ExpandTildeInPath(Util.Cyan. CyanApplication.AppSharedDirPath);
                        jsonPath = System.IO.Path.Combine( dirPath, StringPool.ReadPooledString(22437));
                        System.IO.FileInfo  fi = new System.IO.FileInfo(jsonPath);

                        if (fi.Exists)
                        {
                            System.DateTime  writeTime = fi.LastWriteTimeUtc;
                            // Only moves forward, so an older file never hides a newer mouse
                            // event.
                            if (writeTime > IdleCondition.lastActivityUtc)
                                IdleCondition.lastActivityUtc = writeTime;

                            // Measured from lastActivityUtc rather than writeTime, so a newer
                            // mouse event still wins.
                            long  elapsedSinceWrite = (long)(DateTime.UtcNow - IdleCondition.lastActivityUtc).TotalSeconds;
                            idleSeconds = (int)elapsedSinceWrite;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Post-increment: logs only when the counter was 0, 1 or 2.
                    if (IdleCondition.errorCount++ < 3 ) Util.IO.Log.Error(string.Format("AbstractAppEventCondition error checking {0} + {1}", dirPath, jsonPath), ex);
                }
            }
            return idleSeconds;
        }

        /// <summary>
        /// Always false here; a derived class may override it.
        /// </summary>
        public virtual bool IsMatch(string key, string value)
        {
            return false;
        }

        private static void OnMouseEvent(object sender, EventArgs e)
        {
            // The event data is carried in sender, not in e; any other sender is ignored.
            Util.Statistics.MainApp_MouseEvent_Args args = sender as Util.Statistics.MainApp_MouseEvent_Args;
            if (args == null)
                return;

            // An event without a time leaves the shared activity time unchanged.
            if ( args. LastMouseEvent.HasValue )
                IdleCondition.lastActivityUtc = args.LastMouseEvent.Value;
        }

        public string JsonAppEvent { get; set; }

        public long UserIdleTimeSeconds { get; set; }

        public string Name => name ;

        public override string ToString() => Name ;

        public IReadOnlyList<Condition> Children => children ;

        // Called at the start of IsActive
        public virtual bool IsIdleEnough()
        {
            // Zero or negative means no idle requirement, including the constructor's default of
            // -1.
            if (UserIdleTimeSeconds <= 0)
            {
                if (MainApplication.LogLevel > 6)
                    Util.IO.Log.Info("ApplicationEventReporter. idlePredicate ({0}) UserIdleTimeSeconds == {1}", Name, UserIdleTimeSeconds);

                return true;
            }

            // check user viewed something recently
            int  secondsSinceActivity = GetSecondsSinceFileWrite();
            // Each check below fails the condition as soon as one activity source is newer than
            // the threshold; all of them must pass to return true.
            if (secondsSinceActivity  < UserIdleTimeSeconds)
            {
                if (MainApplication.LogLevel > 6)
                    Util.IO.Log.Info("ApplicationEventReporter. idlePredicate ({0}) user_idle_seconds_0 {1} < UserIdleTimeSeconds {2}", Name, secondsSinceActivity , UserIdleTimeSeconds );
                return false;
            }

            // -1 means no web event time is known, so this source is skipped.
            if (Util.Statistics.RemoteSettings.Seconds_Since_Last_WebEvent != -1)
            {
                if (Util.Statistics.RemoteSettings.Seconds_Since_Last_WebEvent < UserIdleTimeSeconds)
                {
                    if (MainApplication.LogLevel > 6)
                        Util.IO.Log.Info("ApplicationEventReporter. idlePredicate ({0}) Seconds_Since_Last_WebEvent {1} < UserIdleTimeSeconds {2}", Name , Util.Statistics.RemoteSettings.Seconds_Since_Last_WebEvent , UserIdleTimeSeconds );
                    return false;
                }
            }

            // check the last mouse click
            if ( Util.Statistics.AppStatistics._cnt_TrackUserActivity > 0)
            {
                // Reached only while the tracking counter is positive; otherwise the click time is
                // not consulted.
                long secondsSinceClick = (long)(DateTime.UtcNow - Util.Statistics.AppStatistics._time_LastClickUtc).TotalSeconds;
                if (secondsSinceClick  < UserIdleTimeSeconds)
                {
                    if (MainApplication.LogLevel > 6)
                        Util.IO.Log.Info("ApplicationEventReporter. idlePredicate ({0}) user_idle_seconds_1 {1} < UserIdleTimeSeconds {2}", Name, secondsSinceClick , UserIdleTimeSeconds );
                    return false;
                }
            }
            return true;
        }

        public virtual bool IsActive()
        {
            // The idle check runs first, so children are not evaluated while the user is active.
            if ( !IsIdleEnough())
                return false;

            // All stops at the first inactive child and returns true for an empty list.
            return this.children.All(child => child.IsActive());
        }

        public virtual void Reset()
        {
        }

        /// <summary>
        /// Called when the configuration that made this trigger is replaced: it stops listening to
        /// events.
        /// </summary>
        public virtual void Detach()
        {
        }

        /// <summary>
        /// Replaces only this one exact placeholder, compared ordinally, with a pooled string; any
        /// other placeholder is returned unchanged.
        /// </summary>
        public virtual string GetPlaceholderText(string placeholder)
        {
            if (placeholder == "ccxApp?Guid_ApplicationEvent")
                return  StringPool.ReadPooledString(3924) ;
            return placeholder;
        }

        public MainApplication Runtime => MainApplication . Current;

        /// <summary>
        /// Logs the name when logging is on, then flushes the scheduler of the current
        /// application's notification manager.
        /// </summary>
        protected void ResetAll()
        {
            if (MainApplication.LogLevel > 0)
                Util.IO.Log.Info ( "Marked appevent {0} as dt5_AppErrorRendered" , Name );
            NotificationManager manager = this.Runtime.notificationManager;
            manager.FlushScheduler ( );
        }

        public void ApplyScaling(int factor)
        {
            // Post-increment: only the call that finds the count at 0 goes on; later calls log and
            // leave the threshold alone.
            if (scalingCallCount++ > 0)
            {
                Util.IO.Log.Info("PROBABLE BUG: PostponeByX called multiple times");
                return;
            }

            // Saved before any scaling, so ToCSV reports the configured value.
            this.originalIdleTimeSeconds = UserIdleTimeSeconds;
            if (factor == 0)
                return;

            // Takes the square root factor times, truncating each time: 3600 with factor 2 gives
            // 60, then 7. A non-positive threshold is left as it is, and a negative factor runs no
            // rounds.
            for (int z = 0; z < factor; ++z)
            {
                if (UserIdleTimeSeconds > 0)
                    UserIdleTimeSeconds = (long)Math.Sqrt(UserIdleTimeSeconds);
            } // for
        }

        public static string BuildEventParam(
            util_AppConfig.AppEvent_KeyId keyId,
            string json )
        {
            // Returns the prefix for keyId followed by the URL-encoded form of the already encoded
            // JSON, or null when keyId has no prefix.
            string  encodedJsonParam = util_AppConfig.ServerClient_Definitions.EncodeJsonParam(json);

            string  valuePrefix = util_AppConfig.ServerClient_Definitions.Get_ValuePrefix_AppEvent_Json(keyId);
            if (valuePrefix == null)
            {
                Util.IO.Log.Error("AppEventResponse_Url() no prefix found for " + keyId);
                return null;
            }
            return string.Format("{0}{1}", valuePrefix, HttpUtility.UrlEncode(encodedJsonParam ) );
        }

        /// <summary>
        /// Default answer: not handled and no text.
        /// </summary>
        public virtual string GetExtraInfo(out bool handled, ExtraInfo source )
        {
            handled = false;
            return null ;
        }

        /// <summary>
        /// Appends fields to s, each led by a comma: class name, name, the JSON only when set, and
        /// the pre-scaling threshold. When there are children it then adds ",[" and the child Ids
        /// separated by commas.
        /// </summary>
        public virtual void ToCSV(ref string s)
        {
            s = s + "," + ClassName();
            s = s + "," + Name;
            if (JsonAppEvent != null)
                s = s + "," + JsonAppEvent;
            s = s + "," + originalIdleTimeSeconds;

            if (Children != null)
            {
                if (Children.Count > 0)
                {
                    s = s + ",[";
                    int  count = 0;
                    foreach (Condition child in Children )
                    {
                        if (count > 0)
                            s = s + ",";
                        s = s + child.Id;
                        ++count;
                    } // foreach
                }
            }
        }
    }
}
