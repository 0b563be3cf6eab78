/*
 * Runs an external command-line model client as a child process for each turn and turns its
 * newline-delimited JSON output into an async stream of turn events. StartTurnAsync flattens the
 * request into one prompt, optionally starts an in-process MCP tool server whose config goes on
 * the command line, launches the process and reads stdout line by line through TryParseLine and
 * its parsers, while stderr drains on a background task. A terminal result line ends the read
 * loop; if no Completed or Failed event was seen, one is synthesized from cancellation, exit code
 * and stderr. The quoting helpers build the command line directly for a native executable or
 * through cmd.exe for .cmd/.bat shims, which get the prompt on stdin instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SqlSage.Contracts;

namespace SqlSage.Core
{
    /// <summary>
    /// Instance state is only the resolved path, tool handler and trace callback; each
    /// StartTurnAsync call creates and disposes its own process and tool server.
    /// </summary>
    public sealed class CliDelegationGateway : ILlmGateway, IManagesToolLoop, ISupportsModelListing
    {
        private readonly string _executablePath;
        private readonly ISqlToolHandler _toolHandler;
        private readonly Action<string> _mcpTrace;

        public string ChannelId => "cli-delegation";

        public CliDelegationGateway(string executablePath = null, ISqlToolHandler toolHandler = null, Action<string> mcpTrace = null)
        {
            // Resolution happens once, here; a null result leaves IsAvailable false, so every turn
            // fails at once with the not-found message.
            _executablePath = executablePath ?? ResolveClaudeExecutable();
            _toolHandler = toolHandler;
            _mcpTrace = mcpTrace;
        }

        public bool ToolsEnabled => _toolHandler != null;

        public string ExecutablePath => _executablePath;

        /// <summary>
        /// The file is checked on every access, so an executable removed after construction also
        /// makes turns fail early.
        /// </summary>
        public bool IsAvailable => !string.IsNullOrEmpty(_executablePath) && File.Exists(_executablePath);

        /// <summary>
        /// Returns a fixed list without launching the process.
        /// </summary>
        public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<ModelInfo>>(CuratedModels.ClaudeCli);

        public async IAsyncEnumerable<TurnEvent> StartTurnAsync(
            TurnRequest request,
            [EnumeratorCancellation] CancellationToken ct)
        {
            if (!IsAvailable)
            {
                yield return new TurnEvent.Failed("Claude Code CLI not found. Install it and ensure 'claude' is on PATH.");
                yield break;
            }

            var prompt = BuildPrompt(request);
            Process proc = null;
            McpToolServer mcp = null;
            var stderr = new StringBuilder();
            // Left default until Register runs; disposing a default registration does nothing, so
            // the finally block works even when the start fails.
            CancellationTokenRegistration reg = default;
            // Set once a Completed or Failed event has been yielded; it decides whether fallback
            // events are emitted after the process is gone.
            var completedSeen = false;
            // Stays -1 when the process never started or had not exited by the time it was
            // checked.
            var exitCode = -1;

            // The tool server must be running before the start info is built, because its config
            // JSON and tool names become process arguments.
            if (_toolHandler != null)
            {
                mcp = new McpToolServer(_toolHandler, _mcpTrace);
                mcp.Start();
            }

            try
            {
                var startInfo = BuildStartInfo(_executablePath, prompt, request?.Model, mcp);
                proc = new Process { StartInfo = startInfo, EnableRaisingEvents = false };

                string startError = null;
                // The error is captured and yielded afterwards because C# does not allow yield
                // return inside a catch clause.
                try { proc.Start(); }
                catch (Exception ex) { startError = ex.Message; }
                if (startError != null)
                {
                    yield return new TurnEvent.Failed("Failed to start Claude CLI: " + startError);
                    yield break;
                }

                // Cancellation kills the process, which ends or faults the pending stdout read and
                // so leaves the loop below.
                reg = ct.Register(() => TryKill(proc));

                // Batch shims take the prompt on stdin: cmd.exe cannot carry arbitrary text as an argument.
                if (startInfo.RedirectStandardInput)
                {
                    // UTF-8 without a byte-order mark keeps stray bytes off the start of the
                    // prompt; writing on a separate task lets stdout reading start at once, and
                    // closing stdin marks the end of input.
                    var promptBytes = new UTF8Encoding(false).GetBytes(prompt ?? string.Empty);
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var stdin = proc.StandardInput;
                            await stdin.BaseStream.WriteAsync(promptBytes, 0, promptBytes.Length).ConfigureAwait(false);
                            await stdin.BaseStream.FlushAsync().ConfigureAwait(false);
                            stdin.Close();
                        }
                        catch { /* pipe closed / process killed */ }
                    });
                }

                // Drain stderr concurrently so the child never blocks on a full pipe.
                var stderrTask = Task.Run(async () =>
                {
                    try
                    {
                        string line;
                        // Lines go into the shared builder; it is read only after stderrTask has
                        // been awaited below, so that order must be kept.
                        while ((line = await proc.StandardError.ReadLineAsync().ConfigureAwait(false)) != null)
                            stderr.AppendLine(line);
                    }
                    catch { /* pipe closed / process killed */ }
                });

                var reader = proc.StandardOutput;
                var batch = new List<TurnEvent>(4);
                while (true)
                {
                    string line;
                    try
                    {
                        // Only exceptions raised while cancellation is requested end the loop
                        // quietly; any other read failure propagates to the consumer, with cleanup
                        // still done in finally.
                        line = await reader.ReadLineAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    if (line == null) break; // EOF: child exited / output closed.
                    if (line.Length == 0) continue;

                    // Events are gathered into a reused list and yielded here, since the parse
                    // helpers cannot yield themselves.
                    batch.Clear();
                    var done = TryParseLine(line, batch);
                    foreach (var ev in batch)
                    {
                        if (ev is TurnEvent.Completed || ev is TurnEvent.Failed) completedSeen = true;
                        yield return ev;
                    }
                    // Reading stops after the result line even if the process is still writing;
                    // the finally block then kills it.
                    if (done) break; // terminal aggregate consumed.
                }

                try { await stderrTask.ConfigureAwait(false); } catch { }
                // A short bounded wait so an exit code is usually available; if the process is
                // still running, SafeExitCode reports -1.
                try { proc.WaitForExit(2000); } catch { }
                exitCode = SafeExitCode(proc);
            }
            finally
            {
                reg.Dispose();
                // Runs on every path, including normal completion and early disposal of the
                // enumerator by the consumer, so no child process outlives the turn.
                TryKill(proc);          // best-effort hard guarantee
                proc?.Dispose();
                mcp?.Dispose();
            }

            // A terminal event already seen wins over cancellation, so a finished turn is not
            // reported as cancelled.
            if (ct.IsCancellationRequested && !completedSeen)
            {
                yield return new TurnEvent.Failed("Turn cancelled.");
                yield break;
            }

            if (!completedSeen)
            {
                var err = stderr.ToString().Trim();
                // For example, exit code 0 with empty stderr yields Completed("end_turn"); exit
                // code 1 with stderr "boom" yields "exited with code 1: boom"; -1 from a process
                // that did not exit, with no stderr, ends "without producing a result."
                if (exitCode != 0 || err.Length > 0)
                    yield return new TurnEvent.Failed("Claude CLI exited with code " + exitCode + (err.Length > 0 ? ": " + err : " without producing a result."));
                else
                    yield return new TurnEvent.Completed("end_turn");
            }
        }

        // One NDJSON line → zero or more events. Returns true when the terminal `result` was consumed.
        private static bool TryParseLine(string line, List<TurnEvent> sink)
        {
            JsonDocument doc;
            // Lines that are not JSON are skipped and return false, so stray output never ends the
            // turn.
            try { doc = JsonDocument.Parse(line); }
            catch { return false; }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return false;

                // A missing or non-string type gives null and falls to the default case.
                var type = GetString(root, "type");
                switch (type)
                {
                    case "stream_event":
                        if (root.TryGetProperty("event", out var ev))
                            ParseStreamEvent(ev, sink);
                        return false;

                    case "result":
                        ParseResult(root, sink);
                        return true;

                    // Surface model-requested MCP tool calls, while the text deltas continue to deliver the assistant's reply.
                    case "assistant":
                        ParseAssistantToolUses(root, sink);
                        return false;

                    default:
                        return false;
                }
            }
        }

        // stream_event wrapper → inner Anthropic Messages API event. Only text deltas are used.
        private static void ParseStreamEvent(JsonElement ev, List<TurnEvent> sink)
        {
            // Block start and stop and other event types produce nothing; only non-empty text
            // deltas are forwarded.
            var evType = GetString(ev, "type");
            if (evType == "content_block_delta"
                && ev.TryGetProperty("delta", out var delta)
                && GetString(delta, "type") == "text_delta")
            {
                var text = GetString(delta, "text");
                if (!string.IsNullOrEmpty(text))
                    sink.Add(new TurnEvent.TextDelta(text));
            }
        }

        // Terminal `result` aggregate → Usage then Completed, or Failed on error.
        private static void ParseResult(JsonElement root, List<TurnEvent> sink)
        {
            // Only a JSON true counts as an error; a string such as "true" does not.
            bool isError = root.TryGetProperty("is_error", out var isErrEl) && isErrEl.ValueKind == JsonValueKind.True;
            var subtype = GetString(root, "subtype");

            // An absent subtype counts as success; any other subtype fails, using the result text,
            // then the error text, then a message naming the subtype.
            if (isError || (subtype != null && subtype != "success"))
            {
                var reason = GetString(root, "result") ?? GetString(root, "error") ?? "Claude CLI reported failure (" + (subtype ?? "unknown") + ").";
                sink.Add(new TurnEvent.Failed(reason));
                return;
            }

            // Usage is added before Completed so consumers see it before the turn ends; missing
            // counters become 0.
            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                sink.Add(new TurnEvent.Usage(
                    GetInt(usage, "input_tokens"),
                    GetInt(usage, "output_tokens"),
                    GetInt(usage, "cache_read_input_tokens")));
            }

            sink.Add(new TurnEvent.Completed(GetString(root, "stop_reason") ?? "end_turn"));
        }

        // The CLI is single-shot: flatten the transcript + system prompt into one -p argument.
        private static string BuildPrompt(TurnRequest request)
        {
            // The system prompt leads, separated from what follows by a blank line.
            var sb = new StringBuilder(512);
            if (request != null && !string.IsNullOrEmpty(request.SystemPrompt))
                sb.Append(request.SystemPrompt).Append("\n\n");

            var messages = request?.Messages;
            if (messages == null || messages.Count == 0)
                return sb.ToString();

            // A lone user message is sent verbatim, without role labels.
            if (messages.Count == 1 && messages[0].Role == ChatRole.User)
            {
                sb.Append(messages[0].Text);
                return sb.ToString();
            }

            // Example: User "hi", Assistant "hello", User "more" becomes the instruction, then
            // "User: hi", "Assistant: hello", "User: more", each followed by a blank line.
            // System-role messages are skipped; a role outside the switch is appended without a
            // label.
            sb.Append("Continue this conversation. Reply only as the assistant to the final user message.\n\n");
            foreach (var msg in messages)
            {
                switch (msg.Role)
                {
                    case ChatRole.System: continue;
                    case ChatRole.User: sb.Append("User: "); break;
                    case ChatRole.Assistant: sb.Append("Assistant: "); break;
                    case ChatRole.Tool: sb.Append("Tool result: "); break;
                }
                sb.Append(msg.Text).Append("\n\n");
            }
            return sb.ToString();
        }

        private static ProcessStartInfo BuildStartInfo(string exe, string prompt, string model, McpToolServer mcp)
        {
            // Avoid the extra cmd.exe wrapper when this is a native .exe: wrap a batch shim only when we must.
            var isBatchShim = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
                              exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);

            var argList = new List<string> { "-p" };
            // Shims get the prompt on stdin instead, so it never passes through cmd.exe.
            if (!isBatchShim) argList.Add(prompt);
            argList.Add("--output-format"); argList.Add("stream-json");
            argList.Add("--verbose");
            argList.Add("--include-partial-messages");
            // Omitted when empty, leaving model choice to the CLI.
            if (!string.IsNullOrEmpty(model)) { argList.Add("--model"); argList.Add(model); }
            // Expose the in-process MCP tool loop to the CLI. Absent when no handler.
            if (mcp != null)
            {
                argList.Add("--mcp-config"); argList.Add(mcp.BuildMcpConfigJson());
                argList.Add("--strict-mcp-config");
                var tools = mcp.AllowedToolNames();
                // The tool list is passed only when non-empty, joined with commas into one
                // argument.
                if (tools.Count > 0) { argList.Add("--allowedTools"); argList.Add(string.Join(",", tools)); }
            }

            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = isBatchShim,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            if (isBatchShim)
            {
                // Falls back to cmd.exe when ComSpec is unset.
                psi.FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
                var cmdArgs = new List<string> { exe };
                cmdArgs.AddRange(argList);
                // /d skips AutoRun commands, /v:OFF keeps ! literal, and /s /c makes cmd strip
                // only the outermost quote pair, leaving the inner quoted arguments intact.
                psi.Arguments = "/d /e:ON /v:OFF /s /c \"" + JoinBatchArgs(cmdArgs) + "\"";
            }
            else
            {
                psi.FileName = exe;
                psi.Arguments = JoinArgs(argList);
            }
            return psi;
        }

        private static string ResolveClaudeExecutable()
        {
            var candidates = new List<string>();

            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            string[] exts = { ".exe", ".cmd", ".bat" };
            // Each PATH directory is tried with .exe, .cmd and .bat in that order, then two
            // per-user install folders; the first existing file wins.
            foreach (var dir in path.Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                foreach (var ext in exts)
                {
                    // Path.Combine can throw on invalid characters in a PATH entry; such entries
                    // are skipped.
                    try { candidates.Add(Path.Combine(dir.Trim(), "claude" + ext)); } catch { }
                }
            }

            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localApp))
            {
                candidates.Add(Path.Combine(localApp, "Microsoft", "WinGet", "Links", "claude.exe"));
                candidates.Add(Path.Combine(localApp, "Programs", "claude", "claude.exe"));
            }

            foreach (var c in candidates)
            {
                try { if (File.Exists(c)) return c; } catch { }
            }
            return null;
        }

        private static void TryKill(Process p)
        {
            // Exceptions are swallowed because the process may exit between the check and Kill, or
            // may never have started.
            try { if (p != null && !p.HasExited) p.Kill(); } catch { }
        }

        private static int SafeExitCode(Process p)
        {
            // -1 while the process is still running or its state cannot be read; the fallback
            // check treats it as a failure.
            try { return (p != null && p.HasExited) ? p.ExitCode : -1; } catch { return -1; }
        }

        private static string GetString(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object) return null;
            return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        private static int GetInt(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object) return 0;
            // Non-integers and values outside the int range become 0.
            return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
        }

        // Surface `mcp__sqlsage__<tool>` tool-use blocks from an `assistant` line as ToolCallRequested events,
        // passing the raw input JSON through. Non-MCP tools are ignored.
        private static void ParseAssistantToolUses(JsonElement root, List<TurnEvent> sink)
        {
            if (!root.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object) return; // tolerate shape changes
            if (!msg.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) return;
            foreach (var block in content.EnumerateArray())
            {
                if (block.ValueKind != JsonValueKind.Object) continue;
                if (GetString(block, "type") != "tool_use") continue;
                var name = GetString(block, "name");                       // e.g. "mcp__sqlsage__list_tables"
                // Only mcp__ names are surfaced; the id may be null when the block lacks one.
                if (name == null || !name.StartsWith("mcp__", StringComparison.Ordinal)) continue;
                var callId = GetString(block, "id");
                var toolName = StripMcpPrefix(name);
                var inputJson = "{}";
                // The input is passed through as raw JSON, or "{}" when absent.
                if (block.TryGetProperty("input", out var input) && input.ValueKind != JsonValueKind.Undefined) inputJson = input.GetRawText();
                sink.Add(new TurnEvent.ToolCallRequested(callId, toolName, inputJson));
            }
        }

        // `mcp__sqlsage__get_schema` → `get_schema` (regardless of the server's configured key name).
        private static string StripMcpPrefix(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return toolName;
            if (!toolName.StartsWith("mcp__", StringComparison.Ordinal)) return toolName;
            // Example: "mcp__sqlsage__get_schema" has its next "__" at index 12, so the substring
            // from 14 is "get_schema"; with no second "__", as in "mcp__x", the name is returned
            // unchanged.
            var idx = toolName.IndexOf("__", "mcp__".Length, StringComparison.Ordinal);
            return idx >= 0 ? toolName.Substring(idx + 2) : toolName;
        }

        // --- Windows command-line quoting (CommandLineToArgvW-compatible) ---

        private static string JoinArgs(IEnumerable<string> args)
        {
            var sb = new StringBuilder();
            foreach (var a in args)
            {
                // Arguments are separated by single spaces; each is quoted only when needed.
                if (sb.Length > 0) sb.Append(' ');
                AppendQuoted(sb, a ?? string.Empty);
            }
            return sb.ToString();
        }

        // cmd.exe re-parses the line: quotes are doubled so its quote state matches the callee's,
        // and % is split so no variable expands.
        private static string JoinBatchArgs(IEnumerable<string> args)
        {
            var sb = new StringBuilder();
            foreach (var a in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                // Every argument is quoted, even plain ones.
                sb.Append('"');
                var backslashes = 0;
                foreach (var ch in a ?? string.Empty)
                {
                    if (ch == '\\') { backslashes++; sb.Append(ch); continue; }
                    // The backslash run was already written once, so writing it again doubles it,
                    // and the quote becomes two quotes: a\"b is written as "a\\""b".
                    if (ch == '"') { sb.Append('\\', backslashes); sb.Append("\"\""); }
                    else if (ch == '%') sb.Append("%%cd:~,%");
                    else if (ch == '\r' || ch == '\n') sb.Append(' ');
                    else sb.Append(ch);
                    backslashes = 0;
                }
                // Trailing backslashes are doubled so the closing quote is not escaped.
                sb.Append('\\', backslashes);
                sb.Append('"');
            }
            return sb.ToString();
        }

        private static void AppendQuoted(StringBuilder sb, string arg)
        {
            // Empty arguments fall through to quoting, so they become "" and are not dropped.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                sb.Append(arg);
                return;
            }

            sb.Append('"');
            for (int i = 0; i < arg.Length; i++)
            {
                int backslashes = 0;
                while (i < arg.Length && arg[i] == '\\') { backslashes++; i++; }

                // Backslashes at the end are doubled so the closing quote stays a delimiter: C:\my
                // dir\ becomes "C:\my dir\\".
                if (i == arg.Length)
                {
                    sb.Append('\\', backslashes * 2);
                    break;
                }
                if (arg[i] == '"')
                {
                    // Backslashes before a quote are doubled plus one to escape it: a\"b becomes
                    // "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes not before a quote are literal and copied unchanged.
                    sb.Append('\\', backslashes);
                    sb.Append(arg[i]);
                }
            }
            sb.Append('"');
        }
    }
}
