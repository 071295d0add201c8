// Replacement for the maker's library (Util, PlatformInfo): the version of macOS the program runs on.
// This host is not macOS: the program runs against the MonoMac stand-in, so PlatformInfo answers the
// macOS version that stand-in plays, the settings file's `SystemVersion` (default 10.15). The real
// operating system is given by HostOperatingSystem.
using System;

namespace Util
{
    public enum Platform
    {
        Unknown = 0,
        MacOSX_10_5,
        MacOSX_10_6,
        MacOSX_10_7,
        MacOSX_10_8,
        MacOSX_10_9,
        MacOSX_10_10,
        MacOSX_10_11,
        MacOSX_10_12,
        MacOSX_10_13,
        MacOSX_10_14,
        MacOSX_10_15,
        Newer
    }

    public static class PlatformInfo
    {
        private static readonly Version DefaultSystemVersion = new Version(10, 15);

        public static Version SystemVersion
        {
            get
            {
                Version version;
                var text = HostSettings.Get("SystemVersion");
                return text != null && Version.TryParse(text.Trim(), out version) ? version : DefaultSystemVersion;
            }
        }

        public static Platform Platform
        {
            get
            {
                var version = SystemVersion;
                if (version.Major > 10)
                {
                    return Platform.Newer;
                }
                if (version.Major < 10 || version.Minor < 5)
                {
                    return Platform.Unknown;
                }
                if (version.Minor > 15)
                {
                    return Platform.Newer;
                }
                return (Platform)(version.Minor - 4);
            }
        }

        public static OperatingSystem HostOperatingSystem
        {
            get { return Environment.OSVersion; }
        }
    }

    public static class VersionExtensions
    {
        public static bool IsLess(this Version version, Version other)
        {
            return version < other;
        }
    }
}
