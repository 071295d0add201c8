// Replacement for the maker's library (Util, ProcessHelper): installs packages and runs the product's
// install script. The macOS installer is a host program that isn't here: a plain stand-in that prints
// what it would install or run on the console (`installer <- install package "<path>" target "<target>"`,
// `installer <- run install script "<type>"`) and logs it; nothing is installed.
using System;
using System.IO;
using MonoMac.Host;
using Util.IO;

namespace Util
{
    public static class ProcessHelper
    {
        // True when the package exists (and would be installed); target null means the startup disk "/".
        public static bool InstallPackage(string packagePath, string target)
        {
            var disk = string.IsNullOrEmpty(target) ? "/" : target;
            if (string.IsNullOrWhiteSpace(packagePath) || !(File.Exists(packagePath) || Directory.Exists(packagePath)))
            {
                HostConsole.WriteLine(string.Format("installer: no package at \"{0}\"", packagePath));
                Log.Error("Installer: no package at '{0}'", packagePath);
                return false;
            }
            var fullPath = Path.GetFullPath(packagePath);
            HostConsole.WriteLine(string.Format("installer <- install package \"{0}\" target \"{1}\"", fullPath, disk));
            Log.Info("Installer: would install package '{0}' on '{1}'", fullPath, disk);
            return true;
        }

        // result is set to true (the script "ran"); wait: whether the caller waits for the script to end.
        public static void RunInstallScript(ref bool result, string scriptType, bool wait)
        {
            var type = scriptType ?? string.Empty;
            HostConsole.WriteLine(string.Format("installer <- run install script \"{0}\"{1}", type, wait ? " (waiting)" : string.Empty));
            Log.Info("Installer: would run the install script '{0}' (wait: {1})", type, wait);
            result = true;
        }
    }
}
