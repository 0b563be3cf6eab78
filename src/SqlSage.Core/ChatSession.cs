using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SqlSage.Contracts;

namespace SqlSage.Core;

/// <summary>
/// A single in-memory conversation with the SQL Assistant. Holds the running message log and drives
/// the turn loop: stream the model's answer to the UI; when it asks to inspect the schema, run that
/// tool, feed the result back, and let the model continue — until it finishes or the iteration cap hits.
/// One session per open chat panel/pane; it is not persisted and not shared across users.
/// </summary>
public sealed class ChatSession
{
    private readonly ILlmGateway _gateway;
    private readonly ISqlToolHandler? _toolHandler;
    private readonly int _maxToolIterations;
    private readonly List<ChatMessage> _messages = new();

    /// <summary>Per-turn output-token ceiling. Default 4096 suits Anthropic (high-headroom window);
    /// hosts targeting a smaller context window (a local model) should lower it (~2048) so the
    /// prompt + output fits. Mutate before each <see cref="SendAsync"/> call.</summary>
    public int MaxTokens { get; set; } = 4096;

    /// <summary>
    /// A null gateway throws. maxToolIterations is raised to at least 1, and a value of 1 allows
    /// one model call and no tool rounds.
    /// </summary>
    public ChatSession(ILlmGateway gateway, ISqlToolHandler? toolHandler = null, int maxToolIterations = 8)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _toolHandler = toolHandler;
        _maxToolIterations = maxToolIterations < 1 ? 1 : maxToolIterations;
    }

    public string ChannelId => _gateway.ChannelId;

    public IReadOnlyList<ChatMessage> Messages => _messages;

    /// <summary>
    /// If non-null, used as the full system prompt instead of the generic <see cref="SqlSystemPromptBuilder.Build(ConnectionContext?, string?, int?, int?, bool)"/>. Set this when calling <see cref="SendAsync"/>
    /// with a <see cref="TurnRequest.SystemPrompt"/> it won't honour — e.g. the MCP transport, where the
    /// calling agent supplies its own system prompt and only the conversation (and optional user context)
    /// matters. Leave null everywhere else (which falls back to <see cref="SqlSystemPromptBuilder"/>).
    /// </summary>
    public string? SystemPromptOverride { get; set; }

    /// <summary>Model identifier for the gateway's next turn (e.g. "claude-sonnet-4-5", "gpt-5.4-mini").
    /// Mutate per turn like <see cref="MaxTokens"/>. Null = the gateway's default.</summary>
    public string? Model { get; set; }

    /// <summary>When true, the generic system prompt's connection line omits the server host/name — passed
    /// through to <see cref="SqlSystemPromptBuilder.Build(ConnectionContext?, string?, int?, int?, bool)"/>.
    /// <para><b>Important:</b> this affects the system prompt only. The conversation messages sent to the
    /// model each turn (including tool results) are passed on as they are, so this alone does not keep
    /// schema or data away from the model.</para></summary>
    public bool MaskConnection { get; set; }

    /// <summary>First line of the connected instance's SERVERPROPERTY('ProductVersion'), forwarded to the system
    /// prompt builder so the feature caveats there match the instance's version. Set by the host once it's read.</summary>
    public string? ServerVersion { get; set; }

    /// <summary>SERVERPROPERTY('EngineEdition') — forwarded to the system-prompt builder (template selection).</summary>
    public int? EngineEdition { get; set; }

    /// <summary>SERVERPROPERTY('ProductMajorVersion') — forwarded to the system-prompt builder (template selection).</summary>
    public int? ProductMajorVersion { get; set; }

    /// <summary>Clears the message log.</summary>
    public void Reset() => _messages.Clear();

    /// <summary>Replaces the message log with a prior conversation so it continues across a process
    /// restart — load it from the store, then call <see cref="SendAsync"/> to keep going. Do this
    /// only when the session is fresh (empty); restoring over an in-progress conversation would
    /// splice the two together.</summary>
    public void LoadHistory(IEnumerable<ChatMessage> messages)
    {
        // lingering messages from a prior conversation should be removed before loading history
        _messages.Clear();
        // Passing null just leaves the log cleared.
        if (messages is null)
        {
            return;
        }

        foreach (ChatMessage m in messages)
        {
            // Null entries are skipped, so the log never holds null messages.
            if (m is not null)
            {
                _messages.Add(m);
            }
        }
    }

    /// <summary>
    /// Sends a user turn and streams the agent's response to the caller: text deltas
    /// (and tool-request notices) as they arrive, then — after any tool round-trips — one final
    /// <see cref="TurnEvent.Completed"/> (or <see cref="TurnEvent.Failed"/>).
    /// </summary>
    public async IAsyncEnumerable<TurnEvent> SendAsync(
        string userText,
        ConnectionContext? conn,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The user message is added before any gateway call, so it stays in the log even if the
        // turn fails.
        _messages.Add(ChatMessage.User(userText ?? string.Empty));
        // The prompt is built once per SendAsync call, so changes to these properties during a
        // turn apply from the next call.
        string systemPrompt = SystemPromptOverride
            ?? SqlSystemPromptBuilder.Build(conn, ServerVersion, ProductMajorVersion, EngineEdition, MaskConnection);
        // Without a handler this is null and the gateway is offered no tools.
        IReadOnlyList<ToolDefinition>? tools = _toolHandler?.GetToolDefinitions();

        // Each iteration is one model call. After a tool round, the next iteration sends the log
        // again with the results appended.
        for (int iteration = 0; iteration < _maxToolIterations; iteration++)
        {
            // Messages is a snapshot, so entries added during this iteration don't change what the
            // gateway already received.
            var request = new TurnRequest
            {
                SystemPrompt = systemPrompt,
                Messages = _messages.ToArray(),
                Tools = tools,
                Model = Model,
                MaxTokens = MaxTokens,
            };

            // We buffer this turn's output so we can decide — only after seeing complete tool calls — whether the model wants another tool round.
            var turnText = new StringBuilder();
            var pendingTools = new List<TurnEvent.ToolCallRequested>();
            TurnEvent.Completed? finalCompleted = null;
            bool turnFailed = false;

            // Leaving the loop early disposes the enumerator, which ends the gateway's stream and
            // runs its finally blocks.
            await using (var en = _gateway.StartTurnAsync(request, ct)
                .ConfigureAwait(false).GetAsyncEnumerator())
            {
                while (await en.MoveNextAsync())
                {
                    TurnEvent? ev = en.Current;
                    switch (ev)
                    {
                        case TurnEvent.TextDelta d:
                            turnText.Append(d.Text);
                            yield return ev;
                            break;

                        case TurnEvent.ToolCallRequested tcr:
                            // Surfaced, and also remembered so the round trip can be recorded in the log
                            // and the tool run once the turn has finished streaming.
                            pendingTools.Add(tcr);
                            yield return ev;
                            break;

                        case TurnEvent.Usage:
                            yield return ev;
                            break;

                        // Completed is held back, so the caller only sees the one from the
                        // iteration that ends the turn; iterations that lead to a tool round emit
                        // none.
                        case TurnEvent.Completed c:
                            finalCompleted = c;
                            break;

                        case TurnEvent.Failed f:
                            // A Failed event from the gateway ends the whole turn. Any text
                            // streamed before it is still logged below.
                            yield return ev; // terminal
                            turnFailed = true;
                            break;
                    }

                    if (turnFailed)
                    {
                        break;
                    }
                }
            }

            if (turnFailed)
            {
                if (turnText.Length > 0)
                {
                    _messages.Add(ChatMessage.Assistant(turnText.ToString()));
                }

                yield break;
            }

            // A gateway that manages its own tool loop signals it by implementing IManagesToolLoop: we surface
            // its requested tools but never resolve them here, so we must NOT loop on them.
            bool gatewayManagesToolLoop = _gateway is IManagesToolLoop;
            // The final condition keeps tools from running on the last iteration, because no
            // iteration would be left to send their results.
            bool wantTools = pendingTools.Count > 0 && _toolHandler is not null && !gatewayManagesToolLoop
                && iteration + 1 < _maxToolIterations;
            if (!wantTools)
            {
                // The model produced its answer. Record it in the log, complete, and stop.
                if (turnText.Length > 0)
                {
                    _messages.Add(ChatMessage.Assistant(turnText.ToString()));
                }

                if (pendingTools.Count > 0 && _toolHandler is not null && !gatewayManagesToolLoop
                    && iteration + 1 >= _maxToolIterations)
                {
                    // The model is still asking for tools but we've hit the loop cap: stop rather than
                    // emit Completed (which would falsely report a settled answer). Surface the cap as a
                    // Failed so hosts can show the turn didn't settle.
                    // The dangling tool-call request(s) are not persisted into the log (Failed exits
                    // before any of the persistence below runs), so the log stays consistent.
                    // Note: a maxToolIterations of 1 lands here on the FIRST iteration when the model immediately asks for a tool — i.e. the
                    // cap of 1 means "no tool rounds at all."
                    yield return new TurnEvent.Failed(
                        $"Tool loop exceeded {_maxToolIterations} iterations; stopping. The model's pending tool call was not executed.");
                    yield break;
                }

                // A gateway that stops without a Completed event still gives the caller an
                // "end_turn" completion.
                yield return finalCompleted ?? new TurnEvent.Completed("end_turn");
                yield break;
            }

            // Persist this round's text (if any) and the model's tool requests, in order.
            if (turnText.Length > 0)
            {
                // Text is logged before the tool requests, in the order it was streamed.
                _messages.Add(ChatMessage.Assistant(turnText.ToString()));
            }

            // Tools run one at a time in request order. Each request is followed by its result, so
            // every request/result pair sits together in the log.
            foreach (TurnEvent.ToolCallRequested tcr in pendingTools)
            {
                // The tool input is not guaranteed to be valid JSON; EncodeToolCall falls back to an empty object for it.
                _messages.Add(new ChatMessage(ChatRole.Assistant, EncodeToolCall(tcr.ToolName, tcr.JsonInput), tcr.CallId));

                ToolResult result;
                bool cancelledMidTool = false;
                try
                {
                    // The non-null assertion holds because wantTools required a handler.
                    result = await _toolHandler!.InvokeAsync(new ToolInvocation(tcr.CallId, tcr.ToolName, tcr.JsonInput), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Client disconnected / turn cancelled mid-tool: stop cooperatively rather than
                    // letting the cancellation surface as an exception.
                    cancelledMidTool = true;
                    result = null!;
                }
                catch (Exception ex)
                {
                    // Never let one bad tool call kill the turn — feed the error back so the model can recover.
                    result = new ToolResult(tcr.CallId, "{\"error\":" + JsonString(ex.Message) + "}", isError: true);
                }

                // Pairs already finished in this round stay in the log; only the unanswered
                // request is removed.
                if (cancelledMidTool)
                {
                    // The cancelled call has no result: drop its request so the log stays consistent.
                    _messages.RemoveAt(_messages.Count - 1);
                    yield return new TurnEvent.Failed("Turn cancelled during tool execution.");
                    yield break;
                }

                _messages.Add(new ChatMessage(ChatRole.Tool, result.JsonOutput, result.CallId));
            }
        }

        yield return new TurnEvent.Failed($"Tool loop exceeded {_maxToolIterations} iterations; stopping.");
    }

    /// <summary>
    /// Encodes a tool request as JSON with its name and the model's <paramref name="rawInputJson"/> as the
    /// "input" value. Input that is blank or not valid JSON is written as an empty object instead.
    /// </summary>
    private static string EncodeToolCall(string name, string? rawInputJson)
    {
        using var ms = new System.IO.MemoryStream();
        using (var w = new System.Text.Json.Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("name", name ?? string.Empty);
            w.WritePropertyName("input");
            if (string.IsNullOrWhiteSpace(rawInputJson))
            {
                w.WriteStartObject();
                w.WriteEndObject();
            }
            else
            {
                try
                {
                    // Validation is on, so truncated input such as "{\"schema\":" throws and is
                    // written as {}.
                    w.WriteRawValue(rawInputJson!, skipInputValidation: false); // nested JSON object
                }
                catch
                {
                    w.WriteStartObject();
                    w.WriteEndObject();
                }
            }

            w.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Serialize quotes and escapes the text, so bad "x" becomes "bad \"x\"" inside the error
    /// object.
    /// </summary>
    private static string JsonString(string s) => System.Text.Json.JsonSerializer.Serialize(s ?? string.Empty);
}
