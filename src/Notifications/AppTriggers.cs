/*
 * Idle-notification conditions that feed values into notification text through GetPlaceholderText.
 * IssuesSummaryCondition holds counts, a size, a caption and durations set by its caller, with
 * defaults for unset values. ActiveAppCondition and AppCountCondition both subscribe to a
 * MonitorBase's PathsChanged event and screen each reported path the same way. A path must sit
 * directly in the expanded applications folder, parse as an ApplicationInfo, and not be this
 * product's bundle or a versioned copy. From what passes, one condition keeps a single app name
 * and the other a count, and each calls ResetAll when the result makes it active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using System.IO;

using TrayAgent.Notifications;

using BellaRio.AppEvents;


using Util;
using Util.IO;
using Util.ApplicationManagement;
using Util.Cyan;

using System.Net.Http;

namespace Notifications
{
    #region IssuesSummaryCondition

    sealed class IssuesSummaryCondition : IdleCondition
    {
        #region Private Members

        string _caption;
        int _displayDuration;
        int _fallbackDuration;

        #endregion

        #region Constructors

        /// <summary>
        /// Built with a single DummyNotificationCondition as its only sub-condition.
        /// </summary>
        public IssuesSummaryCondition () : base (StringPool.ReadPooledString (27141), new DummyNotificationCondition[] { new DummyNotificationCondition () })
        {
        }

        #endregion

        #region Properties

        public int AppCount { get; set; }

        public string AppName { get; set; }

        public int IssueCount { get; set; }

        public long IssueSize { get; set; }

        public string Caption
        {
            // When no caption has been set, or it was set to null, a pooled default is returned.
            get { return _caption ?? StringPool.ReadPooledString (27166); }
            set { _caption = value; }
        }

        public int DisplayDuration
        {
            // Zero stands for unset, so 600 is returned; an explicit 0 therefore also reads back
            // as 600.
            get { return _displayDuration != 0 ? _displayDuration : 600; }
            set { _displayDuration = value; }
        }

        public int FallbackDuration
        {
            // Zero also falls back here, to 500.
            get { return _fallbackDuration != 0 ? _fallbackDuration : 500; }
            set { _fallbackDuration = value; }
        }

        #endregion

        #region Public Methods

        public override string ClassName () { return StringPool.ReadPooledString (27141); }

        /// <summary>
        /// Placeholders are matched with ordinal, case-insensitive comparison, and the first match
        /// wins; unknown names go to the base class.
        /// </summary>
        public override string GetPlaceholderText (string placeholder)
        {
            if (string.Compare (placeholder, Constants.AppCountPlaceholder, StringComparison.OrdinalIgnoreCase) == 0)
                return AppCount.ToString ();

            if (string.Compare (placeholder, Constants.AppNamePlaceholder, StringComparison.OrdinalIgnoreCase) == 0)
                return AppName ?? string.Empty;

            if (string.Compare (placeholder, StringPool.ReadPooledString (27239), StringComparison.OrdinalIgnoreCase) == 0)
                return IssueCount.ToString ();

            // The size is formatted as text by MeasurementUnitConverter rather than printed as a
            // raw number.
            if (string.Compare (placeholder, StringPool.ReadPooledString (27260), StringComparison.OrdinalIgnoreCase) == 0)
                return MeasurementUnitConverter.ConvertSizeToString (IssueSize);

            if (string.Compare (placeholder, StringPool.ReadPooledString (27279), StringComparison.OrdinalIgnoreCase) == 0)
                return Caption;

            if (string.Compare (placeholder, StringPool.ReadPooledString (27300), StringComparison.OrdinalIgnoreCase) == 0)
                return DisplayDuration.ToString ();

            if (string.Compare (placeholder, StringPool.ReadPooledString (27311), StringComparison.OrdinalIgnoreCase) == 0)
                return FallbackDuration.ToString ();

            // This placeholder deliberately returns null, not an empty string.
            if (string.Compare (placeholder, StringPool.ReadPooledString (27324), StringComparison.OrdinalIgnoreCase) == 0)
                return null;

            // Returns the enum member's name, so the action is passed as text.
            if (string.Compare (placeholder, StringPool.ReadPooledString (27335), StringComparison.OrdinalIgnoreCase) == 0)
                return NotificationAction.StartMainApplication.ToString ();

            if (string.Compare (placeholder, StringPool.ReadPooledString (27362), StringComparison.OrdinalIgnoreCase) == 0)
                return StringPool.ReadPooledString (27381);

            return base.GetPlaceholderText (placeholder);
        }

        #endregion
    }

    #endregion

    #region ActiveAppCondition

    sealed class ActiveAppCondition : IdleCondition
    {
        #region Private Members

        readonly MonitorBase _monitor;
        readonly string _bundleId;
        /// <summary>
        /// The applications path with the tilde expanded; OnPathsChanged compares it ordinally
        /// against each path's parent directory.
        /// </summary>
        readonly string _bundlePath = Extensions.ExpandTildeInPath (Constants.ApplicationsPath);

        /// <summary>
        /// Empty means no qualifying app was seen, which keeps IsActive false.
        /// </summary>
        string _appName = string.Empty;

        #endregion

        #region Constructors

        /// <summary>
        /// Uses the running product's bundle id, so that app is never reported.
        /// </summary>
        public ActiveAppCondition (MonitorBase monitor, string description, IEnumerable<Condition> subConditions) :
            this (MainApplication.Current.ProductBundleId, monitor, description, subConditions)
        {
        }

        public ActiveAppCondition (string bundleId, MonitorBase monitor, string description, IEnumerable<Condition> subConditions) : base (description, subConditions)
        {
            // Both checks throw before the handler is attached, so a failed constructor leaves
            // nothing subscribed.
            Check.ArgumentNotWhiteSpace (bundleId, nameof (bundleId));
            Check.ArgumentNotNull (monitor, nameof (monitor));

            _bundleId = bundleId;
            _monitor = monitor;

            // The monitor holds this handler until Detach.
            _monitor.PathsChanged += OnPathsChanged;
        }

        /// <summary>
        /// Must be called to stop change events from reaching this condition.
        /// </summary>
        public override void Detach ()
        {
            _monitor.PathsChanged -= OnPathsChanged;
        }

        #endregion

        #region Public Methods

        public override string ClassName () { return "MCApp"; }

        public override string GetPlaceholderText (string placeholder)
        {
            if (string.Compare (placeholder, Constants.AppNamePlaceholder, StringComparison.OrdinalIgnoreCase) == 0)
                return _appName;

            return base.GetPlaceholderText (placeholder);
        }

        public override bool IsActive ()
        {
            // Active only while the base condition holds and an app name has been recorded.
            return base.IsActive () && !string.IsNullOrEmpty (_appName);
        }

        public override void Reset ()
        {
            base.Reset ();
            // Clearing the name after the base reset makes the condition inactive until the next
            // change event.
            _appName = string.Empty;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// True for this product's own bundle id. It is also true for a file whose name contains
        /// the version delimiter and matches the version pattern. A name without the delimiter
        /// skips the regex and returns false.
        /// </summary>
        bool ShouldIgnoreApplication (ApplicationInfo app)
        {
            if (app.BundleId == _bundleId)
            {
                Log.Trace (nameof (ShouldIgnoreApplication) + " [{0}]", Name);
                return true;
            }

            var filename = Path.GetFileNameWithoutExtension (app.FullPath);
            if (!filename.Contains (Constants.ApplicationVersionDelimiter))
                return false;

            var versionRegEx = new Regex (Constants.ApplicationVersionRegEx);
            return versionRegEx.IsMatch (filename);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Each event is judged on its own paths only: earlier events are not merged in.
        /// </summary>
        void OnPathsChanged(object sender, FilesChangedEventArgs filesChangedEventArgs)
        {
            var updatedFilePaths = filesChangedEventArgs.Paths;

            ApplicationInfo foundApp = null;
            foreach (var path in updatedFilePaths)
            {
                // Ordinal comparison: only files directly inside the applications folder count,
                // and case must match.
                if (!Path.GetDirectoryName (path).Equals (_bundlePath, StringComparison.Ordinal))
                {
                    Log.Debug ("Ignoring app at path: {0}", path);
                    continue;
                }

                ApplicationInfo app = null;
                if (!ApplicationInfo.TryCreateFromPath (path, out app))
                {
                    Log.Debug (string.Format ("App not updated: {0}", path));
                    continue;
                }

                if (ShouldIgnoreApplication (app))
                {
                    Log.Debug ("Ignoring app at path: {0} matches bundle id: {1}", app.FullPath, Name);
                    continue;
                }

                // When a second qualifying app is found, the handler returns at once and leaves
                // _appName and the active state unchanged.
                if (foundApp != null)
                    return;

                foundApp = app;
            }

            // Exactly one qualifying app sets its name; none clears it.
            _appName = (foundApp != null) ? foundApp.Name : string.Empty;

            // ResetAll runs only once the new name makes the condition active.
            if (IsActive ())
                ResetAll ();
        }

        #endregion
    }

    #endregion

    #region AppCountCondition

    sealed class AppCountCondition : IdleCondition
    {
        #region Private Members

        readonly MonitorBase _monitor;
        readonly string _bundleId;
        /// <summary>
        /// Expanded once per instance and compared with each changed path's parent directory.
        /// </summary>
        readonly string _bundlePath = Extensions.ExpandTildeInPath (Constants.ApplicationsPath);

        /// <summary>
        /// Number of qualifying apps in the latest change event; zero after Reset.
        /// </summary>
        int _appCount = 0;

        #endregion

        #region Constructors

        public AppCountCondition (MonitorBase monitor, string description, IEnumerable<Condition> subConditions) : 
            this (MainApplication.Current.ProductBundleId, monitor, description, subConditions)
        {
        }

        /// <summary>
        /// The handler is attached only after both arguments pass their checks.
        /// </summary>
        public AppCountCondition (string bundleId, MonitorBase monitor, string description, IEnumerable<Condition> subConditions) : base (description, subConditions)
        {
            Check.ArgumentNotWhiteSpace (bundleId, nameof (bundleId));
            Check.ArgumentNotNull (monitor, nameof (monitor));

            _bundleId = bundleId;
            _monitor = monitor;

            _monitor.PathsChanged += OnPathsChanged;
        }

        /// <summary>
        /// Until this runs, the monitor keeps delivering events to this condition.
        /// </summary>
        public override void Detach ()
        {
            _monitor.PathsChanged -= OnPathsChanged;
        }

        #endregion

        #region Public Methods

        public override string ClassName () { return "MultiplMCApps"; }

        public override bool IsActive ()
        {
            // Needs at least two qualifying apps; one app alone never activates it.
            return base.IsActive () && _appCount > 1;
        }

        public override void Reset ()
        {
            base.Reset ();
            _appCount = 0;
        }

        public override string GetPlaceholderText (string placeholder)
        {
            if (string.Compare (placeholder, Constants.AppCountPlaceholder, StringComparison.OrdinalIgnoreCase) == 0)
                return _appCount.ToString ();

            return base.GetPlaceholderText (placeholder);
        }

        #endregion

        #region Private Methods

        bool ShouldIgnoreApplication (ApplicationInfo app)
        {
            if (app.BundleId == _bundleId)
            {
                // The product's own bundle is excluded, so it never adds to the count.
                Log.Debug (nameof (ShouldIgnoreApplication) + " [{0}]", Name);
                return true;
            }

            // Versioned copies are not counted.
            var filename = Path.GetFileNameWithoutExtension (app.FullPath);
            if (!filename.Contains (Constants.ApplicationVersionDelimiter))
                return false;

            var versionRegEx = new Regex (Constants.ApplicationVersionRegEx);
            return versionRegEx.IsMatch (filename);
        }

        #endregion

        #region Event Handlers

        void OnPathsChanged (object sender, FilesChangedEventArgs filesChangedEventArgs)
        {
            var updatedFilePaths = filesChangedEventArgs.Paths;

            // The count restarts at zero for every event. For example, paths A in another folder,
            // B with this product's bundle id, and C and D as valid apps give 2. With the base
            // condition holding, that makes it active.
            int appCount = 0;
            foreach (var path in updatedFilePaths)
            {
                if (!Path.GetDirectoryName (path).Equals (_bundlePath, StringComparison.Ordinal))
                {
                    Log.Debug ("Ignoring app at path: {0}", path);
                    continue;
                }

                ApplicationInfo app = null;
                if (!ApplicationInfo.TryCreateFromPath (path, out app))
                {
                    Log.Debug (string.Format ("App not updated: {0}", path));
                    continue;
                }

                if (ShouldIgnoreApplication (app))
                {
                    Log.Debug ("Ignoring app at path: {0} matches bundle id: {1}", app.FullPath, Name);
                    continue;
                }

                appCount++;
            }

            // Replaces the previous value instead of adding to it.
            _appCount = appCount;

            // ResetAll runs only when this event leaves two or more qualifying apps.
            if (IsActive ())
                ResetAll ();
        }

        #endregion
    }

    #endregion
}
