// Replacement for the maker's library (Util.Services, UpdaterCommon): the base of an updater, which builds
// the update server's URLs. The maker's update server can't be had; every server is on this machine
// through the settings file's ServerBaseUrl (HostSettings), and the reply is read by UpdaterParser (its
// format is described there).
//   check URL:    <ServerBaseUrl>update/check?app=<app id>&v=<version>&cs=<change set>&cfg=<app-config number>&pkg=<package guid>
//   download URL: the reply's `url` (relative to ServerBaseUrl unless absolute) plus
//                 app=<app id>&v=<current version>&cfg=<app-config number>&pkg=<package guid>
// A plain HTTP server that ignores the query (e.g. `python3 -m http.server` in a folder holding the
// file update/check and the package) serves both.
// The app id is the main product's bundle id (MainProductBundleId), the package guid the settings key
// UpdatePackageGuid (empty by default), the app-config number the product's A/B-settings number
// (CyanProductInfo.ABSettings.AppConfigNumberStr).
using System;
using System.Text;
using Util.Cyan;
using Util.IO;

namespace Util.Services
{
    public class UpdaterCommon
    {
        public const string CheckUpdatePath = "update/check";
        public const string PackageGuidKey = "UpdatePackageGuid";

        protected string _domain;
        protected string _appId;
        protected string _current_appConfigNumber;
        protected string _pkgGuid;

        public UpdaterCommon()
        {
            _domain = HostSettings.ServerBaseUrl;
            _appId = MainProductInfo.MainProductBundleId;
            _pkgGuid = HostSettings.Get(PackageGuidKey, string.Empty);
            _current_appConfigNumber = string.Empty;
        }

        // Reads the product's current app-config number into _current_appConfigNumber.
        public void Get_Current_AppConfigNumber()
        {
            try
            {
                _current_appConfigNumber = CyanProductInfo.ABSettings.AppConfigNumberStr ?? string.Empty;
            }
            catch (Exception ex)
            {
                Log.Warn("Updater: can't read the app-config number", ex);
                _current_appConfigNumber = string.Empty;
            }
        }

        public string Format_CheckUpdate_URL(string domain, string appId, string version, string changeSet, string appConfigNumber, string pkgGuid)
        {
            var url = new StringBuilder(BaseUrl(domain)).Append(CheckUpdatePath);
            AddParameter(url, "app", appId);
            AddParameter(url, "v", version);
            AddParameter(url, "cs", changeSet);
            AddParameter(url, "cfg", appConfigNumber);
            AddParameter(url, "pkg", pkgGuid);
            return url.ToString();
        }

        public string Amend_Download_URL(string url, string appId, string version, string appConfigNumber, string pkgGuid)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException("The update reply names no download URL.", "url");
            }
            url = url.Trim();
            Uri absolute;
            if (!Uri.TryCreate(url, UriKind.Absolute, out absolute)
                || (absolute.Scheme != Uri.UriSchemeHttp && absolute.Scheme != Uri.UriSchemeHttps && absolute.Scheme != Uri.UriSchemeFile))
            {
                url = BaseUrl(_domain) + url.TrimStart('/');
            }
            var amended = new StringBuilder(url);
            AddParameter(amended, "app", appId);
            AddParameter(amended, "v", version);
            AddParameter(amended, "cfg", appConfigNumber);
            AddParameter(amended, "pkg", pkgGuid);
            return amended.ToString();
        }

        private static string BaseUrl(string domain)
        {
            var baseUrl = string.IsNullOrWhiteSpace(domain) ? HostSettings.ServerBaseUrl : domain.Trim();
            return baseUrl.EndsWith("/", StringComparison.Ordinal) ? baseUrl : baseUrl + "/";
        }

        private static void AddParameter(StringBuilder url, string name, string value)
        {
            var text = url.ToString();
            if (text.IndexOf('?') < 0)
            {
                url.Append('?');
            }
            else if (!text.EndsWith("?", StringComparison.Ordinal) && !text.EndsWith("&", StringComparison.Ordinal))
            {
                url.Append('&');
            }
            url.Append(name).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
        }
    }
}
