// Replacement for the maker's library (Util.Cyan): the application host. RunApplication starts the
// MonoMac stand-in (NSApplication.Init), builds the application through the factory (the base
// constructor makes it the shared application, so the subclass constructor body can use it), runs
// PostConstruct and PostInitialize, then NSApplication.Main, which loads MainMenu.xib (its
// AppDelegate becomes the application delegate) and runs the main loop until `quit`. An unhandled
// exception is logged, counted and handed to FatalException.
// Calls to the main product and the browser are host programs here: they print one console line each
// (`main product <- ...`, `browser <- <url>`, see MainProductChannel) and go to the log.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MonoMac.AppKit;
using MonoMac.CoreGraphics;
using MonoMac.Foundation;
using Util.Diagnostics;
using Util.IO;
using Util.Native;
using Util.ResourceManagement;
using Util.Statistics;
using Util.WebX;

namespace Util.Cyan
{
    public sealed class CyanApplicationSettings
    {
        internal CyanApplicationSettings(Version version)
        {
            Version = version;
        }

        public Version Version { get; private set; }
    }

    public abstract class CyanApplication
    {
        static CyanApplication sharedApplication;
        static bool handlersInstalled;

        readonly string[] args;

        protected CyanApplication(string[] args)
        {
            ExternalFieldManager.EnsureInitialized();
            this.args = args ?? EmptyArray<string>.Value;
            Assembly assembly = GetType().Assembly;
            Name = assembly.GetName().Name;
            Settings = new CyanApplicationSettings(assembly.GetName().Version);
            MainThreadContext = new MainLoopContext();
            StatisticsController = new StatisticsController();
            ProductInfo = new CyanProductInfo(CreateOwnAppInfo(this));
            sharedApplication = this;
            Log.Info("application {0} {1} created", Name, Settings.Version);
        }

        public static CyanApplication SharedApplication
        {
            get { return sharedApplication; }
        }

        // The folder the maker's applications share files in (settings key AppSharedDirectory).
        public static string AppSharedDirPath
        {
            get
            {
                string dir = HostSettings.Get("AppSharedDirectory", Path.Combine(HostSettings.DataDirectory, "Shared")).ExpandTildeInPath();
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public string[] Args
        {
            get { return args; }
        }

        public string Name { get; private set; }

        public CyanApplicationSettings Settings { get; private set; }

        // The application's own product (the agent): version, registry.
        public CyanProductInfo ProductInfo { get; private set; }

        public StatisticsController StatisticsController { get; private set; }

        public MainLoopContext MainThreadContext { get; private set; }

        // Settings key WebKitDeveloperExtras (true/false, default false).
        public bool ShouldEnableWebKitDeveloperExtras
        {
            get { return string.Equals(HostSettings.Get("WebKitDeveloperExtras", "false"), "true", StringComparison.OrdinalIgnoreCase); }
        }

        public virtual bool IsAutoInitializable
        {
            get { return true; }
        }

        public static void RunApplication(Func<CyanApplication> factory)
        {
            Check.ArgumentNotNull(factory, nameof(factory));
            ExternalFieldManager.EnsureInitialized();
            InstallHandlers();
            NSApplication.Init();
            CyanApplication app = factory();
            if (app == null)
                throw new InvalidOperationException("The application factory returned no application.");
            sharedApplication = app;
            app.PostConstruct();
            app.PostInitialize();
            app.OnBeforeMainLoop();
            Log.Info("application {0}: main loop starts", app.Name);
            NSApplication.Main(app.Args);
            Log.Info("application {0}: main loop ended", app.Name);
        }

        static void InstallHandlers()
        {
            if (handlersInstalled)
                return;
            handlersInstalled = true;
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                var exception = e.ExceptionObject as Exception;
                Log.Error("unhandled exception", exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
                CyanApplication app = sharedApplication;
                if (app == null)
                    return;
                try
                {
                    app.StatisticsController.AppendException(exception, "unhandled");
                    app.FatalException();
                }
                catch (Exception inner)
                {
                    Log.Error("FatalException failed", inner);
                }
            };
        }

        // Runs right before the main loop (CommunicableApplication registers its console commands here).
        internal virtual void OnBeforeMainLoop()
        {
        }

        protected virtual void PostConstruct()
        {
            Log.Trace("CyanApplication.PostConstruct");
        }

        protected virtual void PostInitialize()
        {
            Log.Trace("CyanApplication.PostInitialize");
            AppStatistics.SetInstanceId(InstanceId());
        }

        // Called on an unhandled exception, before the runtime ends the process.
        public virtual void FatalException()
        {
        }

        public virtual string GetAffiliates()
        {
            return null;
        }

        public virtual string GetCurrentVersion()
        {
            return Settings.Version.ToString();
        }

        public bool IsMainThread()
        {
            return NSRunLoopHost.IsMainThread;
        }

        public void EnsureMainThread()
        {
            if (!IsMainThread())
                throw new InvalidOperationException("This must run on the main thread.");
        }

        // Reads the resource table (Util.ResourceManagement) and lets the application register its
        // placeholders (kept in Util.Placeholders, applied by the table and by PatchPlaceholders).
        protected void InitResources(Action<IResourceRegistrator> register)
        {
            ResourceRegistry.Initialize(register);
        }

        // A page of the maker's web site: relative URLs are resolved against ServerBaseUrl; http(s)
        // URLs get the agent's version (v) as a query parameter. encode: parameters are always encoded.
        public string FormatUrl(string url, bool encode)
        {
            string resolved = CyanProductInfo.ResolveUrl(url);
            if (!resolved.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return resolved;
            var sb = new StringBuilder(resolved);
            CyanProductInfo.AddParameter(sb, "v", Settings.Version.ToString());
            return sb.ToString();
        }

        // The browser is a host program: this prints `browser <- <url>` and answers true.
        public bool OpenUrlInWebBrowser(string url, WebBrowserType browser)
        {
            Log.Info("browser ({0}) <- {1}", browser, url);
            global::MonoMac.Host.HostConsole.WriteLine("browser <- " + url);
            return true;
        }

        public void LaunchApplication(CyanProductInfo product)
        {
            MainProductChannel.Send("LaunchApplication " + PayloadQuote(product == null ? null : product.Name));
        }

        public void LaunchApplication(MainProductInfo product, string source)
        {
            MainProductChannel.Send("LaunchApplication " + PayloadQuote(product == null ? null : product.Name) + " " + PayloadQuote(source));
        }

        public void ShowSupportWizard(SupportWizardLaunchReason reason, MainProductInfo product)
        {
            MainProductChannel.Send("ShowSupportWizard " + reason + " " + PayloadQuote(product == null ? null : product.Name));
        }

        public static void Chat_SendInfoMsg(string name, string value)
        {
            MainProductChannel.Send("Chat_SendInfoMsg " + PayloadQuote(name) + " " + PayloadQuote(value));
        }

        // Writes a file for the other processes of the maker (in AppSharedDirPath, or the folder given).
        public static void Save_InterProcess_File(string name, string directory, string content)
        {
            string dir = string.IsNullOrEmpty(directory) ? AppSharedDirPath : directory.ExpandTildeInPath();
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, string.IsNullOrEmpty(name) ? "interprocess" : name);
            File.WriteAllText(path, content ?? string.Empty, new UTF8Encoding(false));
            Log.Debug("inter-process file written: {0}", path);
        }

        public static string CalculateMd5Hash(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return string.Concat(hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        // The title of a window of the desktop by its number. Only this process's windows can be seen
        // here (macOS's window server is not): for any other window the caller's fallback is answered.
        public static string GetDesktopWindow_ById(int windowId, string fallback)
        {
            NSApplication app = NSApplication.SharedApplication;
            if (app != null)
            {
                foreach (NSWindow window in app.Windows)
                {
                    if (window != null && window.WindowNumber == windowId)
                        return window.Title;
                }
            }
            return fallback;
        }

        // Takes a screenshot of the agent's key window on the main thread and saves it (SaveAndUpScreen_Task).
        public void TakeWindowScreen__MainThreadContext(string tag, string comment)
        {
            MainThreadContext.Post(() =>
            {
                try
                {
                    NSApplication app = NSApplication.SharedApplication;
                    NSWindow window = app == null ? null : (app.KeyWindow ?? app.MainWindow ?? app.Windows.LastOrDefault(w => w != null && w.IsVisible));
                    if (window == null)
                    {
                        Log.Info("screenshot {0}: no window to take", tag);
                        return;
                    }
                    RectangleF bounds = RectangleF.Empty;
                    string error = null;
                    CGImage image = Screensh.TakeWindowScreen(window, ref bounds, ref error, true, false);
                    if (image == null)
                    {
                        Log.Warn("screenshot {0} failed: {1}", tag, error);
                        StatisticsController.Append(EventKey.Screenshot, tag, EventParameter.Error, error);
                        return;
                    }
                    SaveAndUpScreen_Task(tag, comment, image, false, true, bounds);
                }
                catch (Exception e)
                {
                    Log.Warn("screenshot " + tag + " failed", e);
                }
            });
        }

        // Saves the image as a file under Screenshots in the data directory (a PGM image of its size: the
        // stand-in draws nothing) and notes it in the statistics (the maker uploaded it to the statistics
        // server, which cannot be had). Returns the file's path.
        public string SaveAndUpScreen_Task(string tag, string comment, CGImage image, bool isManual, bool sendUp, RectangleF bounds)
        {
            Check.ArgumentNotNull(image, nameof(image));
            string dir = Path.Combine(HostSettings.DataDirectory, "Screenshots");
            Directory.CreateDirectory(dir);
            string safeTag = new string((tag ?? "screen").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            string path = Path.Combine(dir, string.Format(CultureInfo.InvariantCulture, "{0}_{1:yyyyMMdd_HHmmss_fff}.pgm", safeTag, DateTime.UtcNow));
            int width = Math.Max(1, image.Width);
            int height = Math.Max(1, image.Height);
            using (var stream = File.Create(path))
            {
                byte[] header = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "P5\n{0} {1}\n255\n", width, height));
                stream.Write(header, 0, header.Length);
                var row = Enumerable.Repeat((byte)255, width).ToArray();
                for (int y = 0; y < height; y++)
                    stream.Write(row, 0, row.Length);
            }
            StatisticsController.Append(EventKey.Screenshot, tag, EventParameter.Note, comment ?? string.Empty,
                EventParameter.Url, path, EventParameter.WindowSize, bounds.Width + "x" + bounds.Height,
                EventParameter.Handler, isManual ? "manual" : "auto");
            Log.Info("screenshot {0} saved: {1}", tag, path);
            return path;
        }

        internal static string PayloadQuote(string text)
        {
            return Util.Remoting.PayloadJson.Quote(text);
        }

        internal static CyanAppInfo CreateOwnAppInfo(CyanApplication app)
        {
            Assembly assembly = app != null ? app.GetType().Assembly : (Assembly.GetEntryAssembly() ?? typeof(CyanApplication).Assembly);
            AssemblyName name = assembly.GetName();
            return new CyanAppInfo(name.Name, HostSettings.Get("AgentBundleId", name.Name), name.Version, null, assembly.Location);
        }

        string InstanceId()
        {
            const string key = "AppInstanceId";
            object stored = ProductInfo.GetRegistryValue(key);
            if (stored != null)
                return Convert.ToString(stored, CultureInfo.InvariantCulture);
            string id = Guid.NewGuid().ToString("N");
            ProductInfo.SetRegistryValue(key, id, Microsoft.Win32.RegistryValueKind.String, true);
            return id;
        }
    }
}
