/*
 * Starts a CLI either as a hidden probe whose output is captured, or as a visible console window
 * the user works in, and opens web pages through the shell. StartInfo picks the launcher:
 * PowerShell for .ps1 scripts, the command interpreter for .cmd and .bat shims and for every
 * console launch, and the executable itself otherwise. Every failure to start, every timeout and
 * every cancellation in RunAsync comes back as null rather than as an exception.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SqlSage.Extension.Gateways
{
    /// <summary>Runs a CLI's short commands (status probes) and opens its login in a console window.
    /// npm installs batch or PowerShell shims, which run through cmd.exe or powershell.exe.</summary>
    internal static class CliCommand
    {
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);

        /// <summary>Runs the command and returns its exit code and output (stdout then stderr), or null when
        /// it could not be started or did not finish in time.</summary>
        public static async Task<(int ExitCode, string Output)?> RunAsync(string exePath, string arguments, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(exePath)) return null;
            var psi = StartInfo(exePath, arguments, console: false);
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            try
            {
                using (var proc = Process.Start(psi))
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The linked source fires on either the 20-second timeout or the caller's
                    // cancellation; both end up as a null result.
                    timeout.CancelAfter(ProbeTimeout);
                    // Both streams are drained at once, before waiting for exit, so a child that
                    // fills one pipe's buffer can't stall while only the other is read.
                    Task<string> stdout = proc.StandardOutput.ReadToEndAsync();
                    Task<string> stderr = proc.StandardError.ReadToEndAsync();
                    var exited = new TaskCompletionSource<bool>();
                    using (timeout.Token.Register(() => exited.TrySetResult(false)))
                    {
                        // WaitForExit blocks, so it runs on a pool thread and races the
                        // cancellation callback; whichever calls TrySetResult first decides the
                        // outcome.
                        _ = Task.Run(() => { proc.WaitForExit(); exited.TrySetResult(true); });
                        if (!await exited.Task.ConfigureAwait(false))
                        {
                            try { proc.Kill(); } catch { }
                            return null;
                        }
                    }
                    // Output is stdout followed directly by stderr, with no separator.
                    return (proc.ExitCode, await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Opens a console window that runs the CLI's login and stays open.</summary>
        public static void LaunchInConsole(string exePath, string arguments)
        {
            if (string.IsNullOrEmpty(exePath)) return;
            var psi = StartInfo(exePath, arguments, console: true);
            try { Process.Start(psi); } catch (Exception) { /* nothing to open */ }
        }

        public static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception) { }
        }

        private static ProcessStartInfo StartInfo(string exe, string arguments, bool console)
        {
            string comSpec = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
            // Console launches add -NoExit so the window stays after the login ends; probes use
            // -NonInteractive so the script can't wait for input.
            if (exe.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
                return Info("powershell.exe", (console ? "-NoExit " : "-NonInteractive ") + "-NoProfile -ExecutionPolicy Bypass -File \"" + exe + "\" " + arguments, console);
            // Example: x.cmd probed with "auth status" becomes cmd /c ""x.cmd" auth status"; cmd
            // removes the outer pair of quotes and runs the quoted path with its arguments, and /k
            // for console launches keeps the window open.
            if (console || exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
                return Info(comSpec, (console ? "/k " : "/c ") + "\"\"" + exe + "\" " + arguments + "\"", console);
            return Info(exe, arguments, console);
        }

        /// <summary>
        /// Shell execution is used only for console launches, which need their own window; probes
        /// must not use it because stream redirection requires UseShellExecute false, and
        /// CreateNoWindow hides them.
        /// </summary>
        private static ProcessStartInfo Info(string file, string arguments, bool console) =>
            new ProcessStartInfo(file, arguments) { UseShellExecute = console, CreateNoWindow = !console };
    }
}
