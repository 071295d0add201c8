// Stand-in for MonoMac (Foundation): URLs, URL requests, the shared URL cache, the main bundle and
// the file manager, backed by System.Uri and System.IO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MonoMac.Foundation
{
    public class NSUrl : NSObject
    {
        public static readonly NSString LocalizedNameKey = new NSString("NSURLLocalizedNameKey");

        readonly Uri uri;

        public NSUrl(string urlString)
        {
            AbsoluteString = urlString ?? string.Empty;
            Uri.TryCreate(AbsoluteString, UriKind.Absolute, out uri);
        }

        public static NSUrl FromFilename(string path)
        {
            // Built from its parts: Mono's Uri rejects a bare "/" as a file path.
            return new NSUrl(new UriBuilder(Uri.UriSchemeFile, string.Empty) { Path = System.IO.Path.GetFullPath(path) }.Uri.AbsoluteUri);
        }

        public string AbsoluteString { get; private set; }
        public string Scheme { get { return uri == null ? null : uri.Scheme; } }
        public string Host { get { return uri == null ? null : uri.Host; } }
        public string Path { get { return uri == null ? null : Uri.UnescapeDataString(uri.AbsolutePath); } }
        public string Query { get { return uri == null || uri.Query.Length == 0 ? null : uri.Query.Substring(1); } }
        public bool IsFileUrl { get { return uri != null && uri.IsFile; } }
        public Uri Uri { get { return uri; } }

        // Only the localized name of a file or volume is known here.
        public bool TryGetResource(NSString key, out NSObject value, out NSError error)
        {
            value = null;
            error = null;
            if (key != null && key.ToString() == LocalizedNameKey.ToString() && IsFileUrl)
            {
                var path = Path;
                string name = null;
                try
                {
                    var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.Name.TrimEnd('/') == path.TrimEnd('/'));
                    if (drive != null && drive.IsReady && !string.IsNullOrEmpty(drive.VolumeLabel))
                        name = drive.VolumeLabel;
                }
                catch (IOException)
                {
                }
                if (string.IsNullOrEmpty(name))
                    name = System.IO.Path.GetFileName(path.TrimEnd('/'));
                if (string.IsNullOrEmpty(name))
                    name = path;
                value = new NSString(name);
                return true;
            }
            error = new NSError(new NSString("NSCocoaErrorDomain"), 256, "The resource value could not be read.");
            return false;
        }

        public override string ToString()
        {
            return AbsoluteString;
        }
    }

    public class NSUrlRequest : NSObject
    {
        public NSUrlRequest(NSUrl url)
        {
            Url = url;
        }

        public NSUrl Url { get; private set; }
    }

    // The web view stand-in fetches every page afresh (it keeps no cache), so there is nothing to drop.
    public class NSUrlCache : NSObject
    {
        static readonly NSUrlCache shared = new NSUrlCache();

        public static NSUrlCache SharedCache { get { return shared; } }

        public void RemoveAllCachedResponses()
        {
        }
    }

    public class NSBundle : NSObject
    {
        static readonly NSBundle main = new NSBundle(AppDomain.CurrentDomain.BaseDirectory);

        NSBundle(string path)
        {
            BundlePath = path;
        }

        public static NSBundle MainBundle { get { return main; } }

        public string BundlePath { get; private set; }

        // Loads <nibName>.xib from the bundle folder with the given owner (see Host/NibLoader).
        public static bool LoadNib(string nibName, NSObject owner)
        {
            return MonoMac.Host.NibLoader.Load(nibName, owner) != null;
        }

        public bool LoadNib(string nibName, NSObject owner, NSArray topLevelObjects)
        {
            return LoadNib(nibName, owner);
        }
    }

    [Flags]
    public enum NSVolumeEnumerationOptions
    {
        None = 0,
        SkipHiddenVolumes = 1 << 1,
        ProduceFileReferenceUrls = 1 << 2,
    }

    public class NSFileSystemAttributes
    {
        public ulong Size { get; internal set; }
        public ulong FreeSize { get; internal set; }
    }

    public class NSFileManager : NSObject
    {
        static readonly NSFileManager defaultManager = new NSFileManager();

        public static NSFileManager DefaultManager { get { return defaultManager; } }

        // Size and free size of the file system holding the path; null when the path does not exist
        // (an empty path included), as the real call answers nil.
        public NSFileSystemAttributes GetFileSystemAttributes(string path)
        {
            if (string.IsNullOrEmpty(path) || !(File.Exists(path) || Directory.Exists(path)))
                return null;
            var full = System.IO.Path.GetFullPath(path);
            var drive = DriveInfo.GetDrives()
                .Where(d => full.StartsWith(d.Name, StringComparison.Ordinal))
                .OrderByDescending(d => d.Name.Length)
                .FirstOrDefault();
            if (drive == null || !drive.IsReady)
                return null;
            return new NSFileSystemAttributes { Size = (ulong)drive.TotalSize, FreeSize = (ulong)drive.AvailableFreeSpace };
        }

        // The mounted volumes, the root volume first; hidden ones (pseudo file systems) skipped on request.
        public NSUrl[] GetMountedVolumes(NSArray propertyKeys, NSVolumeEnumerationOptions options)
        {
            var result = new List<NSUrl>();
            foreach (var drive in DriveInfo.GetDrives().OrderBy(d => d.Name == "/" ? 0 : 1))
            {
                bool hidden = drive.DriveType == DriveType.Ram || drive.DriveType == DriveType.Unknown || !drive.IsReady;
                if (hidden && (options & NSVolumeEnumerationOptions.SkipHiddenVolumes) != 0)
                    continue;
                result.Add(NSUrl.FromFilename(drive.Name));
            }
            return result.ToArray();
        }
    }
}
