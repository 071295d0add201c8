// Replacement for the maker's library (Util, Bash): runs a shell script and reads its output. The script
// runs for real with `/bin/sh -c <script>` (environment and PATH of this process; README's start command
// puts the stand-in tools under stubs/bin, e.g. pmset, on PATH). Standard output is returned through
// `output` (standard error goes to the log); the result is the exit code, -1 when /bin/sh can't be run.
using System;
using System.Diagnostics;
using System.Text;
using Util.IO;

namespace Util
{
    public static class Bash
    {
        public static int ExecuteScriptAndReadOutput(string script, out string output)
        {
            output = null;
            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            var startInfo = new ProcessStartInfo("/bin/sh")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            startInfo.Arguments = "-c " + QuoteArgument(script);

            try
            {
                using (var process = new Process { StartInfo = startInfo })
                {
                    var error = new StringBuilder();
                    process.ErrorDataReceived += (s, e) =>
                    {
                        if (e.Data != null)
                        {
                            lock (error)
                            {
                                error.AppendLine(e.Data);
                            }
                        }
                    };
                    process.Start();
                    process.StandardInput.Close();
                    process.BeginErrorReadLine();
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    string errorText;
                    lock (error)
                    {
                        errorText = error.ToString().Trim();
                    }
                    if (errorText.Length > 0)
                    {
                        Log.Debug("Bash: '{0}' wrote to stderr: {1}", script, errorText);
                    }
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Bash: can't run '" + script + "'", ex);
                return -1;
            }
        }

        // Process arguments are split by Mono like a Windows command line: double quotes group, a
        // backslash escapes a quote.
        private static string QuoteArgument(string argument)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }
                backslashes = 0;
                builder.Append(c);
            }
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
