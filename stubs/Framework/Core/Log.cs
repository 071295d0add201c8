// Replacement for the maker's library (Util.IO): the log. Every line goes to standard error and to
// TrayAgent.log in the data directory (HostSettings.DataDirectory). The level threshold is the settings
// key LogLevel (Trace, Debug, Info, Warn, Error; default Info). The program's own LogLevel checks
// (MainApplication.LogLevel) stay its own.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Util.IO
{
    public enum LogLevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
    }

    public static class Log
    {
        static readonly object gate = new object();
        static bool configured;
        static int configuredGeneration;
        static LogLevel threshold = LogLevel.Info;
        static string filePath;

        // The log file (null when it could not be opened).
        public static string FilePath
        {
            get
            {
                Configure();
                return filePath;
            }
        }

        public static void Trace()
        {
            var frame = new System.Diagnostics.StackFrame(1, false);
            var method = frame.GetMethod();
            Write(LogLevel.Trace, method == null ? string.Empty : method.DeclaringType?.Name + "." + method.Name, null);
        }

        public static void Trace(string message) { Write(LogLevel.Trace, message, null); }
        public static void Trace(string format, params object[] args) { Write(LogLevel.Trace, format, args); }

        public static void Debug(string message) { Write(LogLevel.Debug, message, null); }
        public static void Debug(string format, params object[] args) { Write(LogLevel.Debug, format, args); }
        public static void Debug<T>(string format, T arg) { Write(LogLevel.Debug, format, new object[] { arg }); }

        public static void Info(string message) { Write(LogLevel.Info, message, null); }
        public static void Info(string format, params object[] args) { Write(LogLevel.Info, format, args); }
        public static void Info<T>(T value) { Write(LogLevel.Info, Convert.ToString(value), null); }
        public static void Info<T1>(string format, T1 arg1) { Write(LogLevel.Info, format, new object[] { arg1 }); }
        public static void Info<T1, T2>(string format, T1 arg1, T2 arg2) { Write(LogLevel.Info, format, new object[] { arg1, arg2 }); }
        public static void Info<T1, T2, T3>(string format, T1 arg1, T2 arg2, T3 arg3) { Write(LogLevel.Info, format, new object[] { arg1, arg2, arg3 }); }

        public static void Warn(string message) { Write(LogLevel.Warn, message, null); }
        public static void Warn(Exception exception) { Write(LogLevel.Warn, string.Empty, new object[] { exception }); }
        public static void Warn(string message, Exception exception) { Write(LogLevel.Warn, message, new object[] { exception }); }
        public static void Warn(string format, params object[] args) { Write(LogLevel.Warn, format, args); }
        public static void Warn<T>(string format, T arg) { Write(LogLevel.Warn, format, new object[] { arg }); }

        public static void Error(string message) { Write(LogLevel.Error, message, null); }
        public static void Error(Exception exception) { Write(LogLevel.Error, string.Empty, new object[] { exception }); }
        public static void Error(string message, Exception exception) { Write(LogLevel.Error, message, new object[] { exception }); }
        public static void Error(string format, params object[] args) { Write(LogLevel.Error, format, args); }
        public static void Error<T>(string format, T arg) { Write(LogLevel.Error, format, new object[] { arg }); }

        public static bool IsEnabled(LogLevel level)
        {
            Configure();
            return level >= threshold;
        }

        static void Configure()
        {
            int settingsGeneration = HostSettings.Generation;
            if (configured && configuredGeneration == settingsGeneration)
                return;
            lock (gate)
            {
                if (configured && configuredGeneration == settingsGeneration)
                    return;
                configured = true;
                configuredGeneration = settingsGeneration;
                try
                {
                    LogLevel level;
                    if (Enum.TryParse(HostSettings.Get("LogLevel", "Info"), true, out level))
                        threshold = level;
                    filePath = Path.Combine(HostSettings.DataDirectory, "TrayAgent.log");
                }
                catch (Exception e)
                {
                    System.Console.Error.WriteLine("log: no log file: " + e.Message);
                    filePath = null;
                }
            }
        }

        static void Write(LogLevel level, string format, object[] args)
        {
            if (!IsEnabled(level))
                return;
            string text;
            try
            {
                text = Format(format, args);
            }
            catch (Exception e)
            {
                text = format + " (log format failed: " + e.Message + ")";
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} [{2}] {3}",
                DateTime.Now, level.ToString().ToUpperInvariant(), Thread.CurrentThread.ManagedThreadId, text);
            lock (gate)
            {
                try
                {
                    System.Console.Error.WriteLine(line);
                }
                catch (Exception)
                {
                }
                if (filePath != null)
                {
                    try
                    {
                        File.AppendAllText(filePath, line + Environment.NewLine, Encoding.UTF8);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        static string Format(string format, object[] args)
        {
            format = format ?? string.Empty;
            if (args == null || args.Length == 0)
                return format;
            string text;
            try
            {
                text = string.Format(format, args);
            }
            catch (FormatException)
            {
                text = format;
            }
            // Arguments the format does not show (an empty or placeholder-free format) are appended,
            // and exceptions always are, with their stack.
            var sb = new StringBuilder(text);
            bool placeholders = format.Contains("{0");
            foreach (object arg in args)
            {
                var exception = arg as Exception;
                if (exception != null)
                    sb.Append(sb.Length > 0 ? " " : string.Empty).Append(exception);
                else if (!placeholders)
                    sb.Append(sb.Length > 0 ? " | " : string.Empty).Append(arg == null ? "null" : arg.ToString());
            }
            return sb.ToString();
        }
    }
}
