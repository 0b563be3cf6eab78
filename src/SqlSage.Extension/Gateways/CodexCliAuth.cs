/*
 * Asks the Codex CLI whether it is signed in by running "login status" and reading its plain-text
 * answer, and passes sign-in and the install page to CliCommand.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SqlSage.Extension.Gateways
{
    /// <summary>Codex's sign-in: <c>codex login status</c> ("Logged in ..." and exit code 0 when signed in),
    /// <c>codex login</c> in a console window, and the install page.</summary>
    public static class CodexCliAuth
    {
        private const string InstallUrl = "https://github.com/openai/codex";
        private const string LoggedInPrefix = "Logged in ";

        public sealed class Status
        {
            public bool LoggedIn { get; set; }
            public string Account { get; set; }
            public bool ProbeFailed { get; set; }
        }

        public static async Task<Status> ProbeAsync(string exePath, CancellationToken ct)
        {
            var run = await CliCommand.RunAsync(exePath, "login status", ct).ConfigureAwait(false);
            if (run == null) return new Status { ProbeFailed = true };
            string output = run.Value.Output.Trim();
            // The prefix is searched anywhere in the trimmed output, ignoring case; without it, or
            // with a non-zero exit code, the result is "not signed in" rather than a failed probe.
            int at = output.IndexOf(LoggedInPrefix, StringComparison.OrdinalIgnoreCase);
            if (run.Value.ExitCode != 0 || at < 0) return new Status { LoggedIn = false };
            // "Logged in as someone@example.com" / "Logged in using ChatGPT"
            string rest = output.Substring(at + LoggedInPrefix.Length).Split('\n')[0].Trim();
            // Only the rest of the first matching line counts, and each leading word is stripped
            // in turn, so the first example above gives just the address and the second gives
            // ChatGPT; an empty remainder leaves Account null.
            foreach (string word in new[] { "as ", "using " })
                if (rest.StartsWith(word, StringComparison.OrdinalIgnoreCase)) rest = rest.Substring(word.Length);
            return new Status { LoggedIn = true, Account = rest.Length > 0 ? rest : null };
        }

        public static void LaunchSignIn(string exePath) => CliCommand.LaunchInConsole(exePath, "login");

        public static void OpenInstallPage() => CliCommand.OpenUrl(InstallUrl);
    }
}
