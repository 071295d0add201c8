// Replacement for the maker's library (Util.Diagnostics): options. Static fields marked [ExternalField]
// or [ExternalAppOption] in the program's assemblies are filled from `/Name[:value]` command-line
// arguments and from the option lines of the settings file (HostSettings: `/Name`, `/Name=value`,
// `Option.Name=value`); the command line wins. A bare `/Name` sets a bool field to true. Names match
// case-insensitively; the value is everything after the first ':' (so `/dir:C:\tmp` works).
//
// When: the options are read once, the first time the program touches the library. The program's first
// touch is `ProxyManager._appNameForCrash = ...` in MainApplication.Run, before it reads `crashsim`:
// the crash reporter needs the options (the crash simulation switch among them) before anything can
// crash, so ProxyManager's static constructor calls EnsureInitialized. CyanApplication's constructor does
// too (for a program that starts elsewhere). Initialize(true) reads them again (the QA message does this):
// fields the arguments and the file no longer name return to their initial values.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Util.IO;

namespace Util.Diagnostics
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public class ExternalFieldAttribute : Attribute
    {
        public ExternalFieldAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public class ExternalAppOptionAttribute : ExternalFieldAttribute
    {
        public ExternalAppOptionAttribute(string name)
            : base(name)
        {
        }
    }

    public static class ExternalFieldManager
    {
        static readonly object gate = new object();
        static readonly Dictionary<FieldInfo, object> initialValues = new Dictionary<FieldInfo, object>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
        static bool initialized;
        static bool watchingLoads;
        static string[] commandLine;

        // The program's arguments (without the program path). A test running the program in its own
        // process may set them before the program starts.
        public static string[] CommandLine
        {
            get
            {
                lock (gate)
                {
                    if (commandLine == null)
                        commandLine = Environment.GetCommandLineArgs().Skip(1).ToArray();
                    return commandLine;
                }
            }
            set
            {
                lock (gate)
                    commandLine = value;
            }
        }

        public static bool IsInitialized
        {
            get { lock (gate) return initialized; }
        }

        public static void EnsureInitialized()
        {
            Initialize(false);
        }

        // reload: read the settings file and the arguments again even when done already.
        public static void Initialize(bool reload)
        {
            lock (gate)
            {
                if (initialized && !reload)
                    return;
                if (reload)
                    HostSettings.Reload();
                initialized = true;
                if (!watchingLoads)
                {
                    watchingLoads = true;
                    AppDomain.CurrentDomain.AssemblyLoad += (s, e) => OnAssemblyLoaded(e.LoadedAssembly);
                }
                var options = ReadOptions();
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    Apply(assembly, options);
            }
        }

        static void OnAssemblyLoaded(Assembly assembly)
        {
            lock (gate)
            {
                if (!initialized)
                    return;
                Apply(assembly, ReadOptions());
            }
        }

        // name -> (value or null for a bare switch, source)
        static Dictionary<string, KeyValuePair<string, string>> ReadOptions()
        {
            var options = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
            Parse(HostSettings.OptionArguments, "settings file", options);
            Parse(CommandLine, "command line", options);
            return options;
        }

        static void Parse(IEnumerable<string> arguments, string source, Dictionary<string, KeyValuePair<string, string>> options)
        {
            foreach (string argument in arguments)
            {
                if (string.IsNullOrEmpty(argument) || argument.Length < 2 || argument[0] != '/')
                    continue;
                string body = argument.Substring(1);
                int colon = body.IndexOf(':');
                string name = colon < 0 ? body : body.Substring(0, colon);
                string value = colon < 0 ? null : body.Substring(colon + 1);
                if (name.Length == 0 || name.IndexOf('/') >= 0)
                    continue; // a path, not an option
                options[name] = new KeyValuePair<string, string>(value, source);
            }
        }

        static void Apply(Assembly assembly, Dictionary<string, KeyValuePair<string, string>> options)
        {
            if (assembly.IsDynamic || IsFrameworkAssembly(assembly))
                return;
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            catch (Exception)
            {
                return;
            }
            bool first = scanned.Add(assembly);
            foreach (Type type in types)
            {
                if (type.IsGenericTypeDefinition)
                    continue;
                FieldInfo[] fields;
                try
                {
                    fields = type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (FieldInfo field in fields)
                {
                    var attribute = field.GetCustomAttribute<ExternalFieldAttribute>(true);
                    if (attribute == null || field.IsLiteral || field.IsInitOnly)
                        continue;
                    try
                    {
                        if (!initialValues.ContainsKey(field))
                            initialValues[field] = field.GetValue(null);
                        KeyValuePair<string, string> option;
                        string name = string.IsNullOrEmpty(attribute.Name) ? field.Name : attribute.Name;
                        if (options.TryGetValue(name, out option))
                        {
                            object value = Convert(option.Key, field.FieldType);
                            field.SetValue(null, value);
                            Log.Info("option {0} = {1} ({2})", name, value, option.Value);
                        }
                        else if (!first)
                        {
                            field.SetValue(null, initialValues[field]);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warn("option " + attribute.Name + " not set: " + e.Message);
                    }
                }
            }
        }

        static bool IsFrameworkAssembly(Assembly assembly)
        {
            string name = assembly.GetName().Name;
            return name == "mscorlib" || name == "netstandard" || name.StartsWith("System", StringComparison.Ordinal)
                || name.StartsWith("Microsoft.", StringComparison.Ordinal) || name.StartsWith("Mono.", StringComparison.Ordinal)
                || name.StartsWith("xunit", StringComparison.Ordinal);
        }

        static object Convert(string text, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(bool))
            {
                if (text == null || text.Length == 0)
                    return true;
                switch (text.Trim().ToLowerInvariant())
                {
                    case "1":
                    case "true":
                    case "yes":
                    case "on":
                        return true;
                    case "0":
                    case "false":
                    case "no":
                    case "off":
                        return false;
                }
                throw new FormatException("not a bool: " + text);
            }
            if (text == null)
                throw new FormatException("a value is needed (/Name:value)");
            if (target == typeof(string))
                return text;
            if (target.IsEnum)
                return Enum.Parse(target, text, true);
            TypeConverter converter = TypeDescriptor.GetConverter(target);
            return converter.ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }
    }
}
