// Replacement for the maker's library (Util.Security, Firewall). The macOS application firewall and its
// tool (socketfilterfw) are host programs: a plain stand-in. GetFirewallState runs the tool through the
// executor it is given, `<tool> --getglobalstate`, and reads its answer ("Firewall is enabled.
// (State = 1)"): state 0 is Off, 1 Allowed (on, signed software allowed), 2 Blocked (on, all incoming
// connections blocked); "enabled"/"disabled" without a state give Allowed/Off; no or another answer is
// Unknown. The tool is /usr/libexec/ApplicationFirewall/socketfilterfw when that file exists, else
// `socketfilterfw` looked up on PATH (none is shipped here, so the state is Unknown unless one is given).
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Util.IO;

namespace Util.Security
{
    public enum FirewallState
    {
        Unknown = 0,
        Off,
        Allowed,
        Blocked
    }

    public class ExecutorResult
    {
        public ExecutorResult(string output, string error, int exitCode)
        {
            Output = output;
            Error = error;
            ExitCode = exitCode;
        }

        public string Output { get; private set; }

        public string Error { get; private set; }

        public int ExitCode { get; private set; }
    }

    public class Firewall
    {
        public const string MacToolPath = "/usr/libexec/ApplicationFirewall/socketfilterfw";
        public const string ToolName = "socketfilterfw";
        public const string GlobalStateArgument = "--getglobalstate";

        private static readonly Regex StatePattern = new Regex(@"State\s*=\s*(\d+)", RegexOptions.IgnoreCase);

        private readonly Func<string, string, CancellationToken, ExecutorResult> executor;

        private Firewall(Func<string, string, CancellationToken, ExecutorResult> executor)
        {
            this.executor = executor;
        }

        public static Firewall Create(Func<string, string, CancellationToken, ExecutorResult> executor)
        {
            if (executor == null)
            {
                throw new ArgumentNullException("executor");
            }
            return new Firewall(executor);
        }

        public static string ToolPath
        {
            get { return File.Exists(MacToolPath) ? MacToolPath : ToolName; }
        }

        public FirewallState GetFirewallState(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = executor(ToolPath, GlobalStateArgument, cancellationToken);
            var state = Parse(result == null ? null : result.Output);
            Log.Debug("Firewall: state {0}", state);
            return state;
        }

        internal static FirewallState Parse(string output)
        {
            if (string.IsNullOrWhiteSpace(output))
            {
                return FirewallState.Unknown;
            }
            var match = StatePattern.Match(output);
            if (match.Success)
            {
                switch (match.Groups[1].Value)
                {
                    case "0":
                        return FirewallState.Off;
                    case "1":
                        return FirewallState.Allowed;
                    case "2":
                        return FirewallState.Blocked;
                    default:
                        return FirewallState.Unknown;
                }
            }
            if (output.IndexOf("disabled", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return FirewallState.Off;
            }
            if (output.IndexOf("enabled", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return FirewallState.Allowed;
            }
            return FirewallState.Unknown;
        }
    }
}
