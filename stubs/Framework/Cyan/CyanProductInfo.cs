// Replacement for the maker's library (Util.Cyan): a product of the maker as the library sees it - its
// name, bundle id, version, install path - and the product's registry (ProductRegistry: one file in the
// data directory). CyanProductInfo.Current is the running application's own product (the agent).
using System;
using System.Globalization;
using System.Text;
using Microsoft.Win32;
using Util.IO;

namespace Util.Cyan
{
    // The application bundle of a product.
    public sealed class CyanAppInfo
    {
        public CyanAppInfo(string name, string bundleId, Version version, string changeSetNumber, string fullPath)
        {
            Name = name;
            BundleId = bundleId;
            Version = version ?? new Version(0, 0);
            ChangeSetNumber = changeSetNumber;
            FullPath = fullPath;
        }

        public string Name { get; private set; }
        public string BundleId { get; private set; }
        public Version Version { get; private set; }
        public string ChangeSetNumber { get; private set; }
        public string FullPath { get; private set; }
    }

    // The A/B-test settings of the product (the app-config number the update server handed out).
    public sealed class ABSettingsInfo
    {
        internal const string AppConfigNumberKey = "ABSettings/AppConfigNumber";

        public string AppConfigNumberStr
        {
            get
            {
                object stored = ProductRegistry.Shared.GetValue(AppConfigNumberKey);
                if (stored != null)
                    return Convert.ToString(stored, CultureInfo.InvariantCulture);
                return HostSettings.Get("AppConfigNumber", "0");
            }
        }
    }

    public class CyanProductInfo
    {
        static readonly object gate = new object();
        static CyanProductInfo standalone;
        static readonly ABSettingsInfo abSettings = new ABSettingsInfo();

        readonly ProductRegistry registry;

        public CyanProductInfo(CyanAppInfo appInfo)
            : this(appInfo, ProductRegistry.Shared)
        {
        }

        public CyanProductInfo(CyanAppInfo appInfo, ProductRegistry registry)
        {
            AppInfo = Check.ArgumentNotNull(appInfo, nameof(appInfo));
            this.registry = Check.ArgumentNotNull(registry, nameof(registry));
        }

        // The running application's product; before an application exists, one made from the program.
        public static CyanProductInfo Current
        {
            get
            {
                CyanApplication app = CyanApplication.SharedApplication;
                if (app != null && app.ProductInfo != null)
                    return app.ProductInfo;
                lock (gate)
                {
                    if (standalone == null)
                        standalone = new CyanProductInfo(CyanApplication.CreateOwnAppInfo(null));
                    return standalone;
                }
            }
        }

        public static ABSettingsInfo ABSettings
        {
            get { return abSettings; }
        }

        // The buy pages of the maker's web site (on this machine: ServerBaseUrl).
        public static string BuyUrl { get { return HostSettings.ServerBaseUrl + "buy"; } }
        public static string BuyAntivirusUrl { get { return HostSettings.ServerBaseUrl + "buy/antivirus"; } }
        public static string BuyAntiTheftUrl { get { return HostSettings.ServerBaseUrl + "buy/antitheft"; } }
        public static string BuyUpsaleAntivirusUrl { get { return HostSettings.ServerBaseUrl + "buy/upsale-antivirus"; } }

        public CyanAppInfo AppInfo { get; private set; }

        public string Name { get { return AppInfo.Name; } }

        public string BundleId { get { return AppInfo.BundleId; } }

        // When the product's registry was first written (the install time as far as the agent knows).
        public DateTime? CreationTime
        {
            get { return registry.CreationTime; }
        }

        public ProductRegistry Registry
        {
            get { return registry; }
        }

        public object GetRegistryValue(string name)
        {
            return registry.GetValue(name);
        }

        // flush: the store is written at once in every case.
        public void SetRegistryValue(string name, object value, RegistryValueKind kind, bool flush)
        {
            registry.SetValue(name, value, kind);
        }

        public void SaveDateTime(string name, DateTime value, bool flush)
        {
            registry.SetValue(name, value.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String);
        }

        public DateTime? GetRegistryDateTime(string name)
        {
            object stored = registry.GetValue(name);
            if (stored == null)
                return null;
            if (stored is long)
                return new DateTime((long)stored, DateTimeKind.Utc);
            DateTime value;
            if (DateTime.TryParse(Convert.ToString(stored, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value))
                return value;
            Log.Warn("registry: not a date: " + name);
            return null;
        }

        // The URL of a page of the maker's web site for this product: relative URLs are resolved against
        // ServerBaseUrl and the product's parameters are added to the query (v = version, arg, n =
        // notification name, p1, p2). encode: the parameters are URL-encoded (they always are here).
        public static string FormatUrl(string version, string argument, string url, string name = null, string param1 = null, string param2 = null, bool encode = false)
        {
            var sb = new StringBuilder(ResolveUrl(url));
            AddParameter(sb, "v", version ?? string.Empty);
            if (argument != null)
                AddParameter(sb, "arg", argument);
            if (name != null)
                AddParameter(sb, "n", name);
            if (param1 != null)
                AddParameter(sb, "p1", param1);
            if (param2 != null)
                AddParameter(sb, "p2", param2);
            return sb.ToString();
        }

        internal static string ResolveUrl(string url)
        {
            url = url ?? string.Empty;
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps || absolute.Scheme == Uri.UriSchemeFile))
                return url;
            return HostSettings.ServerBaseUrl + url.TrimStart('/');
        }

        internal static void AddParameter(StringBuilder url, string name, string value)
        {
            string text = url.ToString();
            if (text.IndexOf('?') < 0)
                url.Append('?');
            else if (!text.EndsWith("?", StringComparison.Ordinal) && !text.EndsWith("&", StringComparison.Ordinal))
                url.Append('&');
            url.Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
        }
    }
}
