// Replacement for the maker's library (Util.Reporting, Util.Remoting): the crash reporter's setup, the
// report of a caught exception, and the remoting service switch. No crash server can be had: a report
// goes to the log and the statistics file.
using System;
using Util.Cyan;
using Util.Diagnostics;
using Util.IO;

namespace Util.Reporting
{
    public static class ProxyManager
    {
        // The program sets this first thing at start (MainApplication.Run). The crash reporter needs the
        // options before anything can crash, so they are read here (see ExternalFieldManager).
        static ProxyManager()
        {
            ExternalFieldManager.EnsureInitialized();
        }

        // The application name crash reports are filed under.
        public static string _appNameForCrash;
    }

    public static class Report
    {
        public static void ExceptionCaught(Exception exception, string comment)
        {
            Log.Error("exception caught (" + ProxyManager._appNameForCrash + "): " + comment, exception);
            CyanApplication app = CyanApplication.SharedApplication;
            if (app != null)
                app.StatisticsController.AppendException(exception, comment);
        }
    }
}

namespace Util.Remoting
{
    public static class Service
    {
        // Whether the maker's WCF remoting service runs (settings key WcfEnabled; default false: the
        // messages of the main product come from the console here).
        public static bool IsWcfEnabled
        {
            get { return string.Equals(HostSettings.Get("WcfEnabled", "false"), "true", StringComparison.OrdinalIgnoreCase); }
        }
    }
}
