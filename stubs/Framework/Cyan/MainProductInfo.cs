// Replacement for the maker's library (Util.Cyan): the main product, the other program this agent belongs
// to. It is a plain stand-in: its name, bundle id, version, change set, install path and update folder
// come from the settings file (MainProductName, MainProductBundleId, MainProductVersion,
// MainProductChangeSet, MainProductInstallPath, ForceUpdateDirectory); whether it runs is looked up for
// real (a process named MainProductProcessName, default MainProductName). It is never activated: the
// licence state answers "not activated", and only a test's own call (SetActivatedForTest, visible to
// the test assembly alone) may change that - no setting, option or environment variable can.
using System;
using System.IO;
using System.Linq;
using Util.IO;
using Util.WebX;

namespace Util.Cyan
{
    public class MainProductInfo : CyanProductInfo
    {
        internal const string PreferredBrowserKey = "PreferredBrowser";

        static volatile bool activatedByTest;

        MainProductInfo(CyanAppInfo appInfo)
            : base(appInfo)
        {
        }

        public static string MainProductName
        {
            get { return HostSettings.Get("MainProductName", string.Empty); }
        }

        public static string MainProductBundleId
        {
            get { return HostSettings.Get("MainProductBundleId", string.Empty); }
        }

        // Known when the name is the configured main product's.
        public static bool TryCreateFromName(string name, out MainProductInfo info)
        {
            info = null;
            if (string.IsNullOrWhiteSpace(name) || !string.Equals(name, MainProductName, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn("main product: unknown product name \"" + name + "\"");
                return false;
            }
            info = new MainProductInfo(ReadAppInfo());
            return true;
        }

        public static MainProductInfo CreateFromNameForUpdate(string name)
        {
            MainProductInfo info;
            if (!TryCreateFromName(name, out info))
                throw new InvalidOperationException("The main product \"" + name + "\" is not known.");
            return info;
        }

        static CyanAppInfo ReadAppInfo()
        {
            Version version;
            if (!Version.TryParse(HostSettings.Get("MainProductVersion", "0.0"), out version))
                version = new Version(0, 0);
            string path = HostSettings.Get("MainProductInstallPath", string.Empty).ExpandTildeInPath();
            return new CyanAppInfo(MainProductName, MainProductBundleId, version, HostSettings.Get("MainProductChangeSet"), path);
        }

        public bool IsActivated
        {
            get { return activatedByTest; }
        }

        // For tests only (InternalsVisibleTo TrayAgent.Tests): the licence state the stand-in reports.
        internal static void SetActivatedForTest(bool activated)
        {
            activatedByTest = activated;
        }

        public bool IsRunning
        {
            get { return ProcessManager.FindProcessIds(HostSettings.Get("MainProductProcessName", Name), false).Length > 0; }
        }

        // The update folder of the main product (made when missing).
        public string ForceUpdateDirectory
        {
            get
            {
                string dir = HostSettings.Get("ForceUpdateDirectory", Path.Combine(HostSettings.DataDirectory, "ForceUpdate")).ExpandTildeInPath();
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // The browser the user chose in the main product (registry value PreferredBrowser), if any.
        public WebBrowserType? GetPreferredBrowser_FromReg()
        {
            object stored = GetRegistryValue(PreferredBrowserKey);
            if (stored == null)
                return null;
            WebBrowserType browser;
            if (Enum.TryParse(Convert.ToString(stored), true, out browser) && Enum.IsDefined(typeof(WebBrowserType), browser))
                return browser;
            return null;
        }
    }
}
