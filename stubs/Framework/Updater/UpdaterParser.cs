// Replacement for the maker's library (Util.Services, UpdaterParser): reads the update server's reply.
// The maker's server can't be had, so the reply format is this replacement's own: plain text, one
// `key=value` a line (split at the first '='; keys case-insensitive; values trimmed; empty lines and
// lines starting with '#' ignored; unknown keys ignored). AppUpdateChecker stores the reply as the
// parameters file and reads it again with this parser; it ignores a changed reply that holds '<' or is
// 1024 characters or longer, so keep replies short and without '<'.
//   noupdate=1                    nothing to install (all other keys are optional then)
//   type=<update type>            compared by the checker with its update-type names (_type)
//   version=<a.b.c.d>             the offered version (required unless noupdate)
//   changeset=<text>              the offered change set (_new_changeSet)
//   url=<download URL>            the package (required unless noupdate; relative to ServerBaseUrl)
//   installtype=<text>            _flag_InstallType
//   dontstartapp=1|0              _flag_DontStartApp (1, true or yes is set)
//   nolaunchnow=1|0               _flag_NoLaunchNow
//   appconfignumber=<text>        _appConfigNumber
//   appconfigcontent64=<base64>   _appConfigContent64
//   postinstallnotification=<text> _postinstall_Notification
//   scripttype=<text>             _scriptType (handed to the installer)
//   setting.<Name>=<value>        a remote setting: remoteSettings[Name] = value (an int or long when
//                                 the value is an integer, a bool for true/false, else the text)
// A key that is missing leaves its field null (false for the flags).
// Example:  version=2.1.0.5
//           changeset=4711
//           type=
//           installtype=
//           url=packages/Product-2.1.0.5.pkg
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Util.Services
{
    public class UpdaterParser
    {
        public const string SettingPrefix = "setting.";

        public string _type;
        public string _new_ver;
        public string _new_changeSet;
        public string _downloadUrl;
        public string _flag_InstallType;
        public bool _flag_DontStartApp;
        public bool _flag_NoLaunchNow;
        public string _appConfigNumber;
        public string _appConfigContent64;
        public string _postinstall_Notification;
        public string _scriptType;

        // True when the reply was read: either noUpdate is set, or the fields describe an update. False
        // with `error` set when it isn't a reply of this format or lacks version/url. remoteSettings gets
        // the reply's settings (null when it has none).
        public bool GetParametersFromResponse(ref string response, ref bool noUpdate, ref Dictionary<string, object> remoteSettings, ref string error)
        {
            noUpdate = false;
            if (string.IsNullOrWhiteSpace(response))
            {
                error = "Update reply is empty";
                return false;
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, object> settings = null;
            using (var reader = new StringReader(response))
            {
                string line;
                var number = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    number++;
                    var text = line.Trim().TrimStart('\uFEFF');
                    if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var separator = text.IndexOf('=');
                    if (separator <= 0)
                    {
                        error = string.Format("Update reply line {0} is not key=value: {1}", number, text);
                        return false;
                    }
                    var key = text.Substring(0, separator).Trim();
                    var value = text.Substring(separator + 1).Trim();
                    if (key.StartsWith(SettingPrefix, StringComparison.OrdinalIgnoreCase) && key.Length > SettingPrefix.Length)
                    {
                        if (settings == null)
                        {
                            settings = new Dictionary<string, object>(StringComparer.Ordinal);
                        }
                        settings[key.Substring(SettingPrefix.Length)] = SettingValue(value);
                        continue;
                    }
                    values[key] = value;
                }
            }

            if (settings != null)
            {
                remoteSettings = settings;
            }

            _type = Get(values, "type");
            _new_ver = Get(values, "version");
            _new_changeSet = Get(values, "changeset");
            _downloadUrl = Get(values, "url");
            _flag_InstallType = Get(values, "installtype");
            _flag_DontStartApp = IsSet(Get(values, "dontstartapp"));
            _flag_NoLaunchNow = IsSet(Get(values, "nolaunchnow"));
            _appConfigNumber = Get(values, "appconfignumber");
            _appConfigContent64 = Get(values, "appconfigcontent64");
            _postinstall_Notification = Get(values, "postinstallnotification");
            _scriptType = Get(values, "scripttype");

            if (IsSet(Get(values, "noupdate")))
            {
                noUpdate = true;
                return true;
            }

            Version version;
            if (string.IsNullOrWhiteSpace(_new_ver) || !Version.TryParse(_new_ver.Trim(), out version))
            {
                error = "Update reply has no valid version";
                return false;
            }
            if (string.IsNullOrWhiteSpace(_downloadUrl))
            {
                error = "Update reply has no url";
                return false;
            }
            return true;
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        private static bool IsSet(string value)
        {
            if (value == null)
            {
                return false;
            }
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        private static object SettingValue(string value)
        {
            int intValue;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
            {
                return intValue;
            }
            long longValue;
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out longValue))
            {
                return longValue;
            }
            bool boolValue;
            if (bool.TryParse(value, out boolValue))
            {
                return boolValue;
            }
            return value;
        }
    }
}
