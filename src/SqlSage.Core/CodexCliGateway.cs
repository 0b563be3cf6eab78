/*
 * Runs the codex command-line tool as a child process for each conversation turn and turns its
 * JSON-lines output into a stream of TurnEvent values. StartTurnAsync builds the prompt with
 * BuildPrompt and the command line with BuildStartInfo, starts the process and writes the prompt
 * to stdin. It then reads stdout line by line, handing each line to TryParseLine and its helpers.
 * When a tool handler is configured, a fresh McpToolServer is started for each turn, and its URL
 * and bearer token reach the CLI through a -c override and an environment variable. The process
 * and the server are torn down before the final synthetic event is emitted.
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
    /// Drives the OpenAI Codex CLI (<c>codex</c>) as a headless provider.
    ///
    /// One <see cref="StartTurnAsync"/> call spawns <c>codex exec --json …</c> with the whole
    /// conversation rendered into the prompt. Codex's structured JSONL events become
    /// <see cref="TurnEvent"/>s — agent text, MCP tool calls, token counts and completion.
    ///
    /// The prompt is always piped through stdin, not argv, to avoid quoting hazards with real prompts.
    /// </summary>
    public sealed class CodexCliGateway : ILlmGateway, IManagesToolLoop, ISupportsModelListing
    {
        /// <summary>
        /// Resolved once, at construction; IsAvailable checks again on every turn whether the file
        /// still exists.
        /// </summary>
        private readonly string _executablePath;
        private readonly string? _defaultModel;
        /// <summary>
        /// Null means no model_reasoning_effort override is passed to the CLI.
        /// </summary>
        private readonly string? _reasoningEffort;
        /// <summary>
        /// When set, each turn hosts its own McpToolServer backed by this handler.
        /// </summary>
        private readonly ISqlToolHandler? _toolHandler;
        /// <summary>
        /// Receives MCP trace lines and, when SQLSAGE_CODEX_RAW is "1", every raw stdout line as
        /// well.
        /// </summary>
        private readonly Action<string>? _mcpTrace;

        public string ChannelId => "cli-codex";

        /// <summary>Whether Codex can demand real SQLSage actions (read-only schema + proposes EXECs).</summary>
        public bool ToolsEnabled => _toolHandler != null;

        public CodexCliGateway(string? executablePath = null, string? defaultModel = null,
            string? reasoningEffort = "low", ISqlToolHandler? toolHandler = null, Action<string>? mcpTrace = null)
        {
            // A null path triggers the PATH and npm-directory scan in ResolveCodexExecutable.
            _executablePath = executablePath ?? ResolveCodexExecutable();
            _defaultModel = defaultModel;
            // Blank or whitespace input is normalised to null, so BuildStartInfo adds no reasoning
            // override for it.
            _reasoningEffort = string.IsNullOrWhiteSpace(reasoningEffort) ? null : reasoningEffort;
            _toolHandler = toolHandler;
            _mcpTrace = mcpTrace;
        }

        /// <summary>Resolved path to the codex binary, or null if it could not be found.</summary>
        public string? ExecutablePath => _executablePath;

        /// <summary>True when the resolved codex binary exists.</summary>
        public bool IsAvailable => !string.IsNullOrEmpty(_executablePath) && File.Exists(_executablePath);

        /// <summary>Environment variable that hands the MCP server's bearer token to the CLI.</summary>
        private const string BearerTokenEnvVar = "SQLSAGE_MCP_TOKEN";

        /// <summary>
        /// Returns the fixed curated list without starting the CLI.
        /// </summary>
        public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<ModelInfo>>(CuratedModels.Codex);

        /// <summary>
        /// Streams the events of one turn; callers should treat the last Completed or Failed as the
        /// end. Cancelling ct kills the child, which ends the blocked stdout read.
        /// </summary>
        public async IAsyncEnumerable<TurnEvent> StartTurnAsync(
            TurnRequest request, [EnumeratorCancellation] CancellationToken ct)
        {
            // The availability check comes first, so no MCP server or process is created when the
            // binary is missing.
            if (!IsAvailable)
            {
                yield return new TurnEvent.Failed("OpenAI Codex CLI not found. Install it (npm i -g @openai/codex) and ensure 'codex' is on PATH.");
                yield break;
            }

            var prompt = BuildPrompt(request);
            // An empty per-request model falls back to the constructor default; if both are empty,
            // no -m flag is passed.
            var model = string.IsNullOrEmpty(request?.Model) ? _defaultModel : request!.Model;
            // Raw logging needs both a trace sink and the variable set to exactly "1".
            var rawLog = _mcpTrace != null && string.Equals(
                Environment.GetEnvironmentVariable("SQLSAGE_CODEX_RAW"), "1", StringComparison.Ordinal);

            Process? proc = null;
            McpToolServer? mcp = null;
            var stderr = new StringBuilder();
            var registration = default(CancellationTokenRegistration);
            // Set once a Completed or Failed has been yielded; it decides whether a synthetic
            // final event is needed after cleanup.
            var sawTerminal = false;
            // Stays -1 if the process cannot be observed as exited.
            var exitCode = -1;
            // The server starts before the start info is built, because its Url and Token go into
            // the arguments and environment.
            if (_toolHandler != null)
            {
                mcp = new McpToolServer(_toolHandler, _mcpTrace);
                mcp.Start();
            }

            try
            {
                var startInfo = BuildStartInfo(_executablePath, model, _reasoningEffort, mcp);
                proc = new Process { StartInfo = startInfo, EnableRaisingEvents = false };
                // The failure is captured and reported after the catch, because C# does not allow
                // yield return inside a catch clause.
                string? startError = null;
                try
                {
                    proc.Start();
                }
                catch (Exception ex)
                {
                    startError = ex.Message;
                }
                if (startError != null)
                {
                    yield return new TurnEvent.Failed($"Failed to start Codex CLI: {startError}");
                    yield break;
                }

                // Registered only after a successful start, so the kill callback always targets a
                // live process handle.
                registration = ct.Register(() => TryKill(proc));

                // The prompt is written on a separate task so the stdout loop below can start
                // reading right away and the two pipes are serviced concurrently.
                var writeTask = Task.Run(async () =>
                {
                    try
                    {
                        // No BOM is emitted, so the child's first stdin bytes are prompt text.
                        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                            .GetBytes(prompt ?? string.Empty);
                        var stream = proc!.StandardInput.BaseStream;
                        await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                        await stream.FlushAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        // Child exited before reading stdin — fine.
                    }
                    finally
                    {
                        try
                        {
                            // Closing stdin marks the end of the prompt for the CLI; this runs
                            // even if the write failed.
                            proc!.StandardInput.Close();
                        }
                        catch
                        {
                            // Already closed.
                        }
                    }
                });

                // Stderr is drained in the background so its pipe cannot fill and stall the child;
                // the text is kept for the exit-failure message.
                var drainErrTask = Task.Run(async () =>
                {
                    try
                    {
                        string? line;
                        while ((line = await proc!.StandardError.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            stderr.AppendLine(line);
                        }
                    }
                    catch
                    {
                        // Stream ended at shutdown.
                    }
                });

                var reader = proc.StandardOutput;
                var batch = new List<TurnEvent>(4);
                while (true)
                {
                    string? line;
                    try
                    {
                        // After a kill, the read can throw or return null; either path leaves the
                        // loop.
                        line = await reader.ReadLineAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    if (line == null)
                    {
                        break;
                    }
                    // Blank lines carry no event and are not logged.
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    if (rawLog)
                    {
                        _mcpTrace!("[codex-raw] " + line);
                    }
                    // The list is reused per line, because one line can produce several events,
                    // e.g. Usage followed by Completed for turn.completed.
                    batch.Clear();
                    var terminal = TryParseLine(line, batch);
                    foreach (var evt in batch)
                    {
                        if (evt is TurnEvent.Completed || evt is TurnEvent.Failed)
                        {
                            sawTerminal = true;
                        }
                        yield return evt;
                    }
                    // The loop stops on a terminal event without waiting for stdout EOF; the
                    // cleanup below kills the process if it lingers.
                    if (terminal)
                    {
                        break;
                    }
                }

                // Helper task failures are ignored here; they only affect stdin and stderr
                // bookkeeping.
                try { await writeTask.ConfigureAwait(false); } catch { }
                try { await drainErrTask.ConfigureAwait(false); } catch { }
                // The wait is capped at 2000 ms; if the process is still running, SafeExitCode
                // yields -1 and the finally block kills it.
                try { proc.WaitForExit(2000); } catch { }
                exitCode = SafeExitCode(proc);
            }
            finally
            {
                // The registration is disposed first, so the cancel callback cannot run against a
                // disposed Process; the MCP server is stopped only after the child is gone.
                registration.Dispose();
                TryKill(proc);
                proc?.Dispose();
                mcp?.Dispose();
            }

            // If no terminal event arrived: cancellation yields "Turn cancelled."; otherwise a
            // non-zero exit or any stderr text yields Failed, e.g. exit 1 with stderr "bad flag"
            // gives "Codex CLI exited with code 1: bad flag". Exit 0 with empty stderr is reported
            // as Completed("end_turn").
            if (ct.IsCancellationRequested && !sawTerminal)
            {
                yield return new TurnEvent.Failed("Turn cancelled.");
            }
            else if (!sawTerminal)
            {
                var tail = stderr.ToString().Trim();
                if (exitCode != 0 || tail.Length > 0)
                {
                    yield return new TurnEvent.Failed(
                        $"Codex CLI exited with code {exitCode}" +
                        (tail.Length > 0 ? ": " + tail : " without producing a result."));
                }
                else
                {
                    yield return new TurnEvent.Completed("end_turn");
                }
            }
        }

        /// <summary>
        /// Parses one Codex JSONL event into zero or more <see cref="TurnEvent"/>s appended to
        /// <paramref name="sink"/>. Returns true if <paramref name="line"/> was one of the terminal
        /// events (<c>turn.completed</c>/<c>turn.failed</c> or a top-level <c>error</c>).
        ///
        /// Event schema:
        ///   {"type":"item.completed","item":{"type":"agent_message","text":"..."}}
        ///   {"type":"turn.completed","usage":{"input_tokens":N,"output_tokens":M,"cached_input_tokens":K}}
        ///   {"type":"turn.failed","error":{"message":"..."}}
        ///   {"type":"error","message":"..."}
        /// </summary>
        private static bool TryParseLine(string line, List<TurnEvent> sink)
        {
            // Lines that are not JSON, not an object, or have an unknown or non-string type
            // produce nothing and are not terminal.
            JsonDocument? doc;
            try
            {
                doc = JsonDocument.Parse(line);
            }
            catch
            {
                return false;
            }

            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }
                var type = GetString(root, "type");
                switch (type)
                {
                    // Item events never end the turn; several may arrive before turn.completed.
                    case "item.completed":
                        ParseItemCompleted(root, sink);
                        return false;

                    case "turn.completed":
                        ParseTurnCompleted(root, sink);
                        return true;

                    case "turn.failed":
                    {
                        // The message comes from error.message, cleaned of any nested JSON; the
                        // fixed text is used when it is absent or blank.
                        var error = ExtractError(root, "error") ?? "Codex turn failed.";
                        sink.Add(new TurnEvent.Failed(error));
                        return true;
                    }

                    case "error":
                    {
                        // Top-level error events are terminal as well, so the read loop stops at
                        // the first one.
                        var message = CleanErrorMessage(GetString(root, "message")) ?? "Codex reported an error.";
                        sink.Add(new TurnEvent.Failed(message));
                        return true;
                    }
                }
                return false;
            }
        }

        private static void ParseItemCompleted(JsonElement root, List<TurnEvent> sink)
        {
            // Item types other than agent_message and mcp_tool_call are dropped.
            if (!root.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            var itemType = GetString(item, "type");
            if (itemType == "agent_message")
            {
                var text = GetString(item, "text");
                if (!string.IsNullOrEmpty(text))
                {
                    // Each agent message is forwarded whole as a single TextDelta; empty text is
                    // skipped.
                    sink.Add(new TurnEvent.TextDelta(text));
                }
            }
            else if (itemType == "mcp_tool_call")
            {
                var server = GetString(item, "server");
                // A call with no server field is still accepted; only a different, named server is
                // filtered out.
                if (server != null && server != "sqlsage")
                {
                    return; // Ignore tools of other MCP servers.
                }
                var tool = GetString(item, "tool");
                // A call without a tool name cannot be dispatched, so it is dropped.
                if (string.IsNullOrEmpty(tool))
                {
                    return;
                }
                var id = GetString(item, "id");
                // Missing or null arguments become "{}"; any other JSON value is forwarded
                // verbatim as raw text, e.g. {"schema":"dbo"}.
                var json = "{}";
                if (item.TryGetProperty("arguments", out var args)
                    && args.ValueKind != JsonValueKind.Null
                    && args.ValueKind != JsonValueKind.Undefined)
                {
                    json = args.GetRawText();
                }
                sink.Add(new TurnEvent.ToolCallRequested(id, tool, json));
            }
        }

        private static void ParseTurnCompleted(JsonElement root, List<TurnEvent> sink)
        {
            // Usage is emitted only when present as an object; missing counts read as 0 through
            // GetInt.
            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                sink.Add(new TurnEvent.Usage(
                    GetInt(usage, "input_tokens"),
                    GetInt(usage, "output_tokens"),
                    GetInt(usage, "cached_input_tokens")));
            }
            sink.Add(new TurnEvent.Completed("end_turn"));
        }

        /// <summary>
        /// Renders the conversation into a single Codex prompt string. A single-user-message
        /// conversation is forwarded verbatim; multi-turn histories are rendered with role
        /// prefixes for context.
        /// </summary>
        private static string BuildPrompt(TurnRequest? request)
        {
            // Example: a system prompt S with messages [User "hi", Assistant "hello", User "list
            // tables"] renders S, a blank line, the continuation instruction, then "User: hi",
            // "Assistant: hello" and "User: list tables", each followed by a blank line.
            var b = new StringBuilder(512);
            if (request != null && !string.IsNullOrEmpty(request.SystemPrompt))
            {
                b.Append(request.SystemPrompt).Append("\n\n");
            }
            var msgs = request?.Messages;
            if (msgs == null || msgs.Count == 0)
            {
                // With no messages, the prompt is only the system prompt, or empty when there is
                // none.
                return b.ToString();
            }
            if (msgs.Count == 1 && msgs[0].Role == ChatRole.User)
            {
                b.Append(msgs[0].Text);
                return b.ToString();
            }
            // Role prefixes flatten the history into one stdin prompt, since each turn is a single
            // exec run.
            b.Append("Continue this conversation. Reply only as the assistant to the final user message.\n\n");
            foreach (var m in msgs)
            {
                switch (m.Role)
                {
                    // System-role messages are skipped here; only request.SystemPrompt is placed
                    // at the top.
                    case ChatRole.System: continue;
                    case ChatRole.User: b.Append("User: "); break;
                    case ChatRole.Assistant: b.Append("Assistant: "); break;
                    case ChatRole.Tool: b.Append("Tool result: "); break;
                }
                b.Append(m.Text).Append("\n\n");
            }
            return b.ToString();
        }

        /// <summary>
        /// Builds the process start info. Always passes <c>exec --json</c> and pipes the prompt
        /// via stdin (no positional prompt argument). The CLI runs with a <c>read-only</c> sandbox,
        /// unless an MCP server is attached and the approval mode (<c>SQLSAGE_CODEX_APPROVAL</c>,
        /// default <c>never</c>) is set to <c>bypass</c>; then <c>--dangerously-bypass-approvals-and-sandbox</c>
        /// is passed instead.
        /// </summary>
        private static ProcessStartInfo BuildStartInfo(string exe, string? model, string? reasoningEffort, McpToolServer? mcp)
        {
            // --skip-git-repo-check lets exec run whatever the working directory is.
            var args = new List<string> { "exec", "--json", "--skip-git-repo-check" };
            var approval = ResolveCodexApproval();

            // With an MCP server and approval "bypass" the sandbox flag is replaced by the bypass flag below.
            var bypassSandbox = mcp != null && approval == "bypass";

            // Without an MCP server, the read-only sandbox is always applied, whatever the
            // approval setting.
            if (!bypassSandbox)
            {
                args.Add("--sandbox");
                args.Add("read-only");
            }
            if (!string.IsNullOrEmpty(model))
            {
                args.Add("-m");
                args.Add(model!);
            }
            // Per-run -c overrides never touch the user's ~/.codex/config.toml.
            if (!string.IsNullOrEmpty(reasoningEffort))
            {
                args.Add("-c");
                // The value is wrapped in double quotes so the override parses as a TOML string,
                // e.g. model_reasoning_effort="low".
                args.Add("model_reasoning_effort=\"" + reasoningEffort + "\"");
            }

            if (mcp != null)
            {
                args.Add("-c");
                args.Add(BuildMcpServersOverride(mcp.Url));

                if (approval == "bypass")
                {
                    args.Add("--dangerously-bypass-approvals-and-sandbox");
                }
                else
                {
                    args.Add("-c");
                    // With the default setting this passes approval_policy="never"; any other
                    // value is forwarded unchecked.
                    args.Add("approval_policy=\"" + approval + "\"");
                }

                // Optional extra -c override from the environment.
                var extra = Environment.GetEnvironmentVariable("SQLSAGE_CODEX_EXTRA_C");
                // The extra override is read only when an MCP server is attached.
                if (!string.IsNullOrWhiteSpace(extra))
                {
                    args.Add("-c");
                    args.Add(extra!);
                }
            }

            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            if (mcp != null)
            {
                // The token travels through the child's environment rather than argv; the override
                // names this variable as bearer_token_env_var.
                startInfo.Environment[BearerTokenEnvVar] = mcp.Token;
            }

            // Batch and PowerShell wrappers cannot be started directly with UseShellExecute false,
            // so they are routed through their interpreters.
            var isCmd = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                        || exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
            var isPs1 = exe.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase);
            if (isCmd)
            {
                // Batch wrappers run through cmd.exe /s /c "...": cmd strips only the outer pair of quotes.
                startInfo.FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
                var wrapped = new List<string> { exe };
                wrapped.AddRange(args);
                // Example: a wrapper at C:\Program Files\npm\codex.cmd yields /s /c ""C:\Program
                // Files\npm\codex.cmd" exec --json ...". cmd removes only the outer pair of
                // quotes, so the quoted path survives.
                startInfo.Arguments = "/s /c \"" + JoinArgs(wrapped) + "\"";
            }
            else if (isPs1)
            {
                startInfo.FileName = "powershell.exe";
                // The script runs with -File, which passes the following arguments to it; the
                // profile is skipped and the execution policy is bypassed for this one invocation.
                var wrapped = new List<string> { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", exe };
                wrapped.AddRange(args);
                startInfo.Arguments = JoinArgs(wrapped);
            }
            else
            {
                startInfo.FileName = exe;
                startInfo.Arguments = JoinArgs(args);
            }
            return startInfo;
        }

        private static string ResolveCodexApproval()
        {
            var env = Environment.GetEnvironmentVariable("SQLSAGE_CODEX_APPROVAL");
            // Unset or blank gives "never"; otherwise the trimmed value is used as given, and
            // "bypass" has special handling in BuildStartInfo.
            return string.IsNullOrWhiteSpace(env) ? "never" : env!.Trim();
        }

        private static string BuildMcpServersOverride(string url)
        {
            // Inline TOML table for a single -c override, kept on one line.
            return "mcp_servers={ sqlsage = { url = \"" + url + "\", bearer_token_env_var = \"" + BearerTokenEnvVar + "\" } }";
        }

        /// <summary>
        /// Resolves a runnable codex executable. On Windows npm installs <c>codex.cmd</c>
        /// in PATH and <c>UseShellExecute = false</c> doesn't resolve PATHEXT, so we scan
        /// PATH and common npm global dirs for codex.{cmd,exe,bat,ps1}. Returns null on miss.
        /// </summary>
        private static string? ResolveCodexExecutable()
        {
            // Candidates are checked in order: every PATH directory in turn with .cmd, .exe, .bat
            // and .ps1, then %APPDATA%\npm with the same extensions; the first existing file wins.
            var candidates = new List<string>();
            var exts = new[] { ".cmd", ".exe", ".bat", ".ps1" };
            var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (var dir in pathEnv.Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir))
                {
                    continue;
                }
                foreach (var ext in exts)
                {
                    try
                    {
                        // Path.Combine can throw on a malformed PATH entry; that entry is skipped.
                        candidates.Add(Path.Combine(dir.Trim(), "codex" + ext));
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrEmpty(appData))
            {
                foreach (var ext in exts)
                {
                    candidates.Add(Path.Combine(appData, "npm", "codex" + ext));
                }
            }

            foreach (var candidate in candidates)
            {
                try
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch
                {
                    // Ignore path errors.
                }
            }
            return null;
        }

        private static void TryKill(Process? p)
        {
            try
            {
                // Called both from the cancellation callback and from the finally block, so it
                // must tolerate an already exited or disposed process.
                if (p != null && !p.HasExited)
                {
                    p.Kill();
                }
            }
            catch
            {
                // Already exited or no permission.
            }
        }

        private static int SafeExitCode(Process? p)
        {
            try
            {
                // -1 means the process was missing or still running when checked.
                return p != null && p.HasExited ? p.ExitCode : -1;
            }
            catch
            {
                return -1;
            }
        }

        private static string? GetString(JsonElement obj, string name)
        {
            // Returns null for a missing property or a non-string value, e.g. "type":5; the switch
            // in TryParseLine then matches nothing.
            return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
        }

        private static int GetInt(JsonElement obj, string name)
        {
            // Returns 0 when the value is missing, not a number, or does not fit Int32, e.g. 1.5
            // or 3000000000.
            return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                   && v.TryGetInt32(out var n)
                ? n
                : 0;
        }

        private static string? ExtractError(JsonElement root, string parentName)
        {
            // Returns null unless root[parentName] is an object; its message goes through
            // CleanErrorMessage.
            if (root.TryGetProperty(parentName, out var parent) && parent.ValueKind == JsonValueKind.Object)
            {
                var message = GetString(parent, "message");
                return CleanErrorMessage(message);
            }
            return null;
        }

        private static string? CleanErrorMessage(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            var trimmed = raw!.Trim();
            // A message that is itself serialized JSON is unwrapped: error.message is preferred,
            // then a top-level message. For example, {"error":{"message":"quota exceeded"}}
            // becomes "quota exceeded".
            if (trimmed.Length > 0 && (trimmed[0] == '{' || trimmed[0] == '['))
            {
                try
                {
                    using var inner = JsonDocument.Parse(trimmed);
                    var innerRoot = inner.RootElement;
                    if (innerRoot.ValueKind == JsonValueKind.Object)
                    {
                        if (innerRoot.TryGetProperty("error", out var innerError) && innerError.ValueKind == JsonValueKind.Object)
                        {
                            var msg = GetString(innerError, "message");
                            if (!string.IsNullOrEmpty(msg))
                            {
                                return msg;
                            }
                        }
                        var direct = GetString(innerRoot, "message");
                        if (!string.IsNullOrEmpty(direct))
                        {
                            return direct;
                        }
                    }
                }
                catch
                {
                    // Not valid JSON — fall through to raw message.
                }
            }
            // The original, untrimmed text is returned when no nested message was found.
            return raw;
        }

        /// <summary>Joins arguments into a single command line with Windows-correct quoting.</summary>
        private static string JoinArgs(IEnumerable<string> args)
        {
            var sb = new StringBuilder();
            foreach (var arg in args)
            {
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                // A null argument is treated as empty, which AppendQuoted writes as "".
                AppendQuoted(sb, arg ?? string.Empty);
            }
            return sb.ToString();
        }

        private static void AppendQuoted(StringBuilder sb, string arg)
        {
            // Plain arguments are written unchanged; an empty argument falls through and is
            // written as "" so it still counts as an argument.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                sb.Append(arg);
                return;
            }
            sb.Append('"');
            for (var i = 0; i < arg.Length; i++)
            {
                var backslashes = 0;
                // Backslashes are counted first, because their meaning depends on what follows
                // them.
                while (i < arg.Length && arg[i] == '\\')
                {
                    backslashes++;
                    i++;
                }
                if (i == arg.Length)
                {
                    // Trailing backslashes are doubled so they do not escape the closing quote,
                    // e.g. C:\my dir\ becomes "C:\my dir\\".
                    sb.Append('\\', backslashes * 2);
                    break;
                }
                if (arg[i] == '"')
                {
                    // Backslashes before a quote are doubled plus one to escape the quote, e.g.
                    // a\"b becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes before any other character are literal and are copied unchanged.
                    sb.Append('\\', backslashes);
                    sb.Append(arg[i]);
                }
            }
            sb.Append('"');
        }
    }
}
