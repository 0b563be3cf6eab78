/*
 * Asks the Claude CLI whether it is signed in by running "auth status" through CliCommand and
 * reading the JSON it prints. ProbeAsync reports one of three states: signed in (with an email
 * when one is given), not signed in, or ProbeFailed when the command could not run in time or its
 * output can't be read. Sign-in and the install page are also handed to CliCommand.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SqlSage.Extension.Gateways
{
    /// <summary>Claude Code's sign-in: <c>claude auth status</c> (JSON with loggedIn and email),
    /// <c>claude auth login</c> in a console window, and the install page.</summary>
    public static class ClaudeCliAuth
    {
        private const string InstallUrl = "https://docs.anthropic.com/en/docs/claude-code/setup";

        /// <summary>
        /// ProbeFailed is set only when no answer could be read, and LoggedIn stays false then.
        /// </summary>
        public sealed class Status
        {
            public bool LoggedIn { get; set; }
            public string Email { get; set; }
            public bool ProbeFailed { get; set; }
        }

        public static async Task<Status> ProbeAsync(string exePath, CancellationToken ct)
        {
            var run = await CliCommand.RunAsync(exePath, "auth status", ct).ConfigureAwait(false);
            if (run == null) return new Status { ProbeFailed = true };
            try
            {
                string output = run.Value.Output;
                // Text printed before the first brace is skipped so Parse starts at the JSON
                // object; with no brace the whole output is tried, and a parse failure lands in
                // the catch below.
                int start = output.IndexOf('{');
                using (JsonDocument doc = JsonDocument.Parse(start >= 0 ? output.Substring(start) : output))
                {
                    JsonElement root = doc.RootElement;
                    bool loggedIn = root.TryGetProperty("loggedIn", out JsonElement l) && l.ValueKind == JsonValueKind.True;
                    string email = root.TryGetProperty("email", out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                    // Signed in needs both loggedIn true and exit code 0: loggedIn true with exit
                    // code 1 gives LoggedIn false.
                    return new Status { LoggedIn = loggedIn && run.Value.ExitCode == 0, Email = email };
                }
            }
            catch (JsonException)
            {
                return new Status { ProbeFailed = true }; // an answer this probe cannot read
            }
        }

        public static void LaunchSignIn(string exePath) => CliCommand.LaunchInConsole(exePath, "auth login");

        public static void OpenInstallPage() => CliCommand.OpenUrl(InstallUrl);
    }
}
