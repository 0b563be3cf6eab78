/*
 * Connects the app to Anthropic's Messages API for two operations: listing models and running one
 * streamed chat turn. StartTurnAsync serialises a TurnRequest through BuildRequestJson and the
 * Write* helpers into a streaming POST. It then reads the server-sent-event body line by line and
 * hands each data payload to ParseSseData. That method turns each payload into TurnEvents and
 * keeps token counts, stop reason and in-progress tool-call input in a per-turn SseState. Model
 * listing goes through a per-instance ModelListCache with CuratedModels.ByokAnthropic as fallback,
 * while one static HttpClient serves every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using SqlSage.Contracts;


namespace SqlSage.Core
{
    /// <summary>
    /// Implements both the chat gateway and the model-listing contract; the API key and default
    /// model are fixed at construction.
    /// </summary>
    public sealed class ByokAnthropicGateway : ILlmGateway, ISupportsModelListing
    {
        // Our own key + request flow: POST /v1/messages streams back text deltas and tool_use blocks over SSE.
        private static string BaseUrl => Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") ?? "https://api.anthropic.com";
        /// <summary>
        /// Built from BaseUrl on every access, so ANTHROPIC_BASE_URL is re-read for each turn
        /// rather than cached.
        /// </summary>
        private static string Endpoint => BaseUrl + "/v1/messages";
        /// <summary>
        /// Only this first page of up to 100 models is requested; no further pages are followed.
        /// </summary>
        private static string ModelsEndpoint => BaseUrl + "/v1/models?limit=100";
        /// <summary>
        /// Sent as the anthropic-version header on both the model-list and the messages requests.
        /// </summary>
        private const string AnthropicVersion = "2023-06-01";
        private const string DefaultModel = "claude-sonnet-4-5";
        /// <summary>
        /// The timeout is disabled, so a request ends only by completing, failing, or through the
        /// cancellation token given to SendAsync.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Null or empty when neither the argument nor ANTHROPIC_API_KEY supplies a key;
        /// IsAvailable and both request paths check this.
        /// </summary>
        private readonly string _apiKey;
        private readonly string _defaultModel;
        private readonly ModelListCache _modelCache;

        /// <summary>
        /// The environment variable is read once here, so setting ANTHROPIC_API_KEY after
        /// construction has no effect on this instance.
        /// </summary>
        public ByokAnthropicGateway(string apiKey = null, string defaultModel = DefaultModel)
        {
            _apiKey = string.IsNullOrEmpty(apiKey)
                ? Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY")
                : apiKey;
            // An empty string passed explicitly also falls back to the built-in default model.
            _defaultModel = string.IsNullOrEmpty(defaultModel) ? DefaultModel : defaultModel;
            _modelCache = new ModelListCache();
        }

        public string ChannelId => "byok-anthropic";

        /// <summary>
        /// Both request paths check this first and avoid any network call when it is false.
        /// </summary>
        public bool IsAvailable => !string.IsNullOrEmpty(_apiKey);

        /// <summary>
        /// Asks Anthropic for its models (<c>GET /v1/models</c>, up to 100 per page), so new
        /// releases appear without rebuilding. Missing/invalid key → <c>null</c> → caller falls back to
        /// <see cref="CuratedModels.ByokAnthropic"/>.
        /// </summary>
        public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct)
            => _modelCache.GetOrFetchAsync(FetchModelsLiveAsync, CuratedModels.ByokAnthropic, ct);

        /// <summary>
        /// Returns null without a network call when there is no key, and null for any non-success
        /// status; exceptions from SendAsync are not caught here.
        /// </summary>
        private async Task<IReadOnlyList<ModelInfo>> FetchModelsLiveAsync(CancellationToken ct)
        {
            if (!IsAvailable) return null;
            using var req = new HttpRequestMessage(HttpMethod.Get, ModelsEndpoint);
            req.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
            req.Headers.TryAddWithoutValidation("anthropic-version", AnthropicVersion);
            // Unlike the turn path, this buffers the whole body before returning, since the model
            // list is small and read in one piece.
            using (HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) return null;
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                return ParseModelsResponse(body);
            }
        }

        /// <summary>
        /// Parses the Anthropic <c>/v1/models</c> body — <c>{"data":[{"id":"claude-sonnet-4-5",
        /// "display_name":"Claude Sonnet 4.5",...}, ...]}</c>. Keeps only entries whose id starts with
        /// "claude" (defensive — the API only returns chat models anyway, but this guards against
        /// future embedding/utility models in the same endpoint). Null/empty/unparseable input →
        /// <c>null</c>, so an unexpected body falls back to <see cref="CuratedModels.ByokAnthropic"/>.
        /// </summary>
        public static IReadOnlyList<ModelInfo> ParseModelsResponse(string json)
        {
            // Whitespace-only input is treated like empty and returns null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            JsonDocument doc;
            // Malformed JSON returns null instead of throwing, matching the documented fallback
            // behaviour.
            try { doc = JsonDocument.Parse(json); }
            catch { return null; }
            using (doc)
            {
                JsonElement root = doc.RootElement;
                // The root must be an object holding a "data" array; any other shape returns null
                // rather than an empty list.
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("data", out JsonElement data) ||
                    data.ValueKind != JsonValueKind.Array)
                    return null;

                // An empty list can still be returned when the array holds no usable entries,
                // which callers can tell apart from null.
                var result = new List<ModelInfo>();
                foreach (JsonElement item in data.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue; // one bad entry shouldn't drop the rest
                    string id = GetString(item, "id");
                    if (string.IsNullOrEmpty(id)) continue;
                    // The comparison ignores case, so an id such as "Claude-x" is kept; "model-a"
                    // is skipped.
                    if (!id.StartsWith("claude", StringComparison.OrdinalIgnoreCase)) continue; // chat models only
                    string display = GetString(item, "display_name");
                    // Example: {"id":"claude-a"} with no display_name becomes
                    // ModelInfo("claude-a","claude-a").
                    result.Add(new ModelInfo(id, string.IsNullOrEmpty(display) ? id : display));
                }
                return result;
            }
        }

        /// <summary>
        /// Every outcome is reported as events: send failures, cancellation, non-success statuses,
        /// stream errors and truncated streams each end with TurnEvent.Failed.
        /// </summary>
        public async IAsyncEnumerable<TurnEvent> StartTurnAsync(
            TurnRequest request,
            [EnumeratorCancellation] CancellationToken ct)
        {
            // No key means the turn fails immediately with one event and no request is sent.
            if (!IsAvailable)
            {
                yield return new TurnEvent.Failed("No Anthropic API key (set ANTHROPIC_API_KEY or pass one).");
                yield break;
            }

            // Build the request body up front (pure, synchronous), then send + stream.
            string requestJson = BuildRequestJson(request, _defaultModel);

            // These are declared outside the try so the finally block can dispose whatever was
            // actually created.
            HttpResponseMessage resp = null;
            Stream stream = null;
            StreamReader reader = null;
            CancellationTokenRegistration reg = default;
            try
            {
                var httpReq = new HttpRequestMessage(HttpMethod.Post, Endpoint);
                httpReq.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
                httpReq.Headers.TryAddWithoutValidation("anthropic-version", AnthropicVersion);
                httpReq.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                // C# forbids yield return inside a try that has a catch clause, so send errors are
                // recorded in these flags and yielded after the try/catch.
                bool sendFailed = false;
                string sendError = null;
                try
                {
                    // ResponseHeadersRead returns as soon as headers arrive, leaving the body to
                    // be read incrementally as events stream in.
                    resp = await Http.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellations caused by this token count as "Turn cancelled"; any other
                    // exception becomes an HTTP failure message below.
                    sendFailed = true;
                }
                catch (Exception ex)
                {
                    sendError = ex.Message;
                }
                if (sendFailed)
                {
                    yield return new TurnEvent.Failed("Turn cancelled.");
                    yield break;
                }
                if (sendError != null)
                {
                    yield return new TurnEvent.Failed($"HTTP request to Anthropic failed: {sendError}");
                    yield break;
                }

                // The error body is read defensively and cut to 500 characters; a 1200-character
                // body yields its first 500 plus an ellipsis.
                if (!resp.IsSuccessStatusCode)
                {
                    string body = await SafeReadBody(resp).ConfigureAwait(false);
                    yield return new TurnEvent.Failed($"Anthropic API error {(int)resp.StatusCode}: {Truncate(body, 500)}");
                    yield break;
                }

                // Abort the blocking body read if the caller cancels.
                reg = ct.Register(() => { try { resp.Dispose(); } catch { } });

                // The registration above must exist before this read starts, so a cancel during
                // any later read disposes the response and unblocks it.
                stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                reader = new StreamReader(stream, Encoding.UTF8);

                // --- SSE state ---
                var state = new SseState();
                // Reused for every frame and cleared before each parse, so events from one frame
                // are never yielded twice.
                var batch = new List<TurnEvent>(4);
                bool finished = false;

                while (!finished)
                {
                    string line;
                    try
                    {
                        // ReadLineAsync takes no token; cancellation reaches it only through the
                        // response disposal registered above, which makes this read throw.
                        line = await reader.ReadLineAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        // Exceptions while not cancelled are not caught here and propagate to the
                        // consumer of the enumerator.
                        break; // cancelled mid-read: end the stream
                    }
                    // Null means the server closed the body; if no terminal event was seen, the
                    // check after the loop reports it.
                    if (line is null) break;

                    // Only data lines matter; "event:" lines, comments and blank separators are
                    // skipped because each JSON payload carries its own "type".
                    if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                    // Example: "data: {\"type\":\"ping\"}" becomes "{\"type\":\"ping\"}" after
                    // removing the five-character prefix and trimming.
                    string data = line.Substring(5).Trim();
                    if (data.Length == 0 || data == "[DONE]") continue;

                    batch.Clear();
                    // Becomes true only on message_stop or error, and the loop exits after that
                    // frame's events are yielded.
                    finished = ParseSseData(data, state, batch);
                    foreach (TurnEvent ev in batch)
                        yield return ev;
                }

                // Reaching here unfinished means either cancellation or a body that closed before
                // message_stop.
                if (!finished)
                    yield return new TurnEvent.Failed(ct.IsCancellationRequested ? "Turn cancelled." : "The Anthropic stream ended before the message was complete.");
            }
            finally
            {
                // Disposing a default registration is a no-op, so this is correct even when the
                // request failed before registering.
                reg.Dispose();
                reader?.Dispose();
                stream?.Dispose();
                resp?.Dispose();
            }
        }

        // ---------------------------------------------------------------
        // SSE data parsing. Each "data:" JSON object maps to 0..N TurnEvents.
        // Returns true when the stream is complete (message_stop / error).
        // ---------------------------------------------------------------
        private static bool ParseSseData(string data, SseState state, List<TurnEvent> sink)
        {
            // A payload that is not valid JSON is dropped and does not end the stream.
            JsonDocument doc;
            try { doc = JsonDocument.Parse(data); }
            catch { return false; } // not our JSON — ignore the frame entirely.

            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return false;
                // A missing or non-string "type" gives null, which falls to the default branch and
                // is ignored.
                string type = GetString(root, "type");
                switch (type)
                {
                    // Input and cache-read token counts arrive once, at message start; missing
                    // fields become 0 through GetInt.
                    case "message_start":
                        if (root.TryGetProperty("message", out JsonElement msg) &&
                            msg.TryGetProperty("usage", out JsonElement u0))
                        {
                            state.InputTokens = GetInt(u0, "input_tokens");
                            state.CacheReadTokens = GetInt(u0, "cache_read_input_tokens");
                        }
                        return false;

                    // Only tool_use blocks need tracking; text blocks are handled entirely by
                    // their deltas.
                    case "content_block_start":
                        if (root.TryGetProperty("content_block", out JsonElement blk) &&
                            GetString(blk, "type") == "tool_use")
                        {
                            state.InToolUse = true;
                            state.ToolCallId = GetString(blk, "id");
                            state.ToolName = GetString(blk, "name");
                            // Clearing here guarantees a new tool call never inherits fragments
                            // from an earlier one.
                            state.ToolInputJson.Clear();
                        }
                        return false;

                    // Text deltas are emitted at once, while tool input arrives as JSON fragments
                    // that are only complete at the block's stop.
                    case "content_block_delta":
                        if (root.TryGetProperty("delta", out JsonElement delta))
                        {
                            string dType = GetString(delta, "type");
                            if (dType == "text_delta")
                            {
                                string text = GetString(delta, "text");
                                if (!string.IsNullOrEmpty(text))
                                    sink.Add(new TurnEvent.TextDelta(text));
                            }
                            else if (dType == "input_json_delta")
                            {
                                string partial = GetString(delta, "partial_json");
                                // Example: fragments "{\"sql\":" and "\"SELECT 1\"}" accumulate to
                                // {"sql":"SELECT 1"}.
                                if (partial != null) state.ToolInputJson.Append(partial);
                            }
                        }
                        return false;

                    // Stops of text blocks do nothing; only an open tool_use block produces an
                    // event here.
                    case "content_block_stop":
                        if (state.InToolUse)
                        {
                            // A tool call whose input delta never arrived is reported with an
                            // empty object rather than an empty string.
                            string inputJson = state.ToolInputJson.Length > 0 ? state.ToolInputJson.ToString() : "{}";
                            sink.Add(new TurnEvent.ToolCallRequested(state.ToolCallId, state.ToolName, inputJson));
                            // All tool state is reset so the next content block starts clean.
                            state.InToolUse = false;
                            state.ToolCallId = null;
                            state.ToolName = null;
                            state.ToolInputJson.Clear();
                        }
                        return false;

                    // A non-string stop_reason is ignored, and each usage block overwrites
                    // OutputTokens, so the last reported count wins.
                    case "message_delta":
                        if (root.TryGetProperty("delta", out JsonElement md) &&
                            GetString(md, "stop_reason") is string sr)
                        {
                            state.StopReason = sr;
                        }
                        if (root.TryGetProperty("usage", out JsonElement u1))
                            state.OutputTokens = GetInt(u1, "output_tokens");
                        return false;

                    // Usage is always emitted before Completed, and a missing stop reason is
                    // reported as "end_turn".
                    case "message_stop":
                        sink.Add(new TurnEvent.Usage(state.InputTokens, state.OutputTokens, state.CacheReadTokens));
                        sink.Add(new TurnEvent.Completed(state.StopReason ?? "end_turn"));
                        return true;

                    // The message comes from error.message, else the raw error JSON, else a
                    // generic text; either way the stream ends.
                    case "error":
                        string errMsg = root.TryGetProperty("error", out JsonElement err)
                            ? (GetString(err, "message") ?? err.ToString())
                            : "stream error";
                        sink.Add(new TurnEvent.Failed(errMsg));
                        return true;

                    // Event types such as "ping" land here and are ignored without ending the
                    // stream.
                    default:
                        return false; // unknown event type — forward-compatible.
                }
            }
        }

        // ---------------------------------------------------------------
        // Request JSON construction.
        //  - model, max_tokens (default 4096), stream:true,
        //  - system -> "system" string (if present)
        //  - tools -> [{name, description, input_schema}]
        //  - messages -> mapped by role (see WriteMessages)
        // ---------------------------------------------------------------
        private static string BuildRequestJson(TurnRequest request, string defaultModel)
        {
            var ms = new MemoryStream();
            using var w = new Utf8JsonWriter(ms);

            w.WriteStartObject();
            // A null request is tolerated throughout, producing a request with the default model
            // and an empty messages array.
            w.WriteString("model", string.IsNullOrEmpty(request?.Model) ? defaultModel : request.Model);
            // Zero, negative or missing MaxTokens falls back to 4096.
            w.WriteNumber("max_tokens", request != null && request.MaxTokens > 0 ? request.MaxTokens : 4096);
            w.WriteBoolean("stream", true);

            if (request != null && !string.IsNullOrEmpty(request.SystemPrompt))
                w.WriteString("system", request.SystemPrompt);

            // Tools are omitted entirely when there are none, while messages is always written,
            // even as an empty array.
            WriteTools(w, request?.Tools);
            WriteMessages(w, request?.Messages);

            w.WriteEndObject();
            // Utf8JsonWriter buffers internally, so it must be flushed before the stream's bytes
            // are read.
            w.Flush();
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static void WriteTools(Utf8JsonWriter w, IReadOnlyList<ToolDefinition> tools)
        {
            // Null or empty tool lists write no "tools" property at all.
            if (tools == null || tools.Count == 0) return;
            w.WritePropertyName("tools");
            w.WriteStartArray();
            foreach (ToolDefinition t in tools)
            {
                w.WriteStartObject();
                w.WriteString("name", t.Name);
                if (!string.IsNullOrEmpty(t.Description))
                    w.WriteString("description", t.Description);
                w.WritePropertyName("input_schema");
                // A blank or invalid schema is replaced by {} so the request stays valid JSON.
                WriteRawJsonOrEmptyObject(w, t.JsonSchema);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        /// <summary>
        /// Maps ChatMessages to the Anthropic messages[] shape.
        /// - User/Assistant with plain text (ToolCallId empty) -> {role, content:"<text>"}.
        /// - Assistant with ToolCallId (a proposed tool call we replay in history) -> {role:"assistant",
        ///   content:[{type:"tool_use", id, name, input}]}. The tool name/input are recovered from the
        ///   JSON the client supplies in Text; if they can't be parsed we still emit a structurally
        ///   valid tool_use block with whatever id/name we have.
        /// - Tool (ToolCallId present) -> {role:"user", content:[{type:"tool_result", tool_use_id, content}]}.
        /// </summary>
        private static void WriteMessages(Utf8JsonWriter w, IReadOnlyList<ChatMessage> messages)
        {
            w.WritePropertyName("messages");
            w.WriteStartArray();
            if (messages != null)
            {
                foreach (ChatMessage m in messages)
                {
                    switch (m.Role)
                    {
                        // System-role messages produce no output, so the prompt is sent only
                        // through the top-level "system" field.
                        case ChatRole.System:
                            // The system prompt is already carried in TurnRequest.SystemPrompt;
                            // a stray System-role message in history is skipped.
                            break;

                        case ChatRole.User:
                            WriteTextMessage(w, "user", m.Text);
                            break;

                        case ChatRole.Assistant:
                            // An assistant message with a ToolCallId is replayed as a structured
                            // tool_use block; otherwise it is plain text.
                            if (!string.IsNullOrEmpty(m.ToolCallId))
                                WriteAssistantToolUse(w, m);
                            else
                                WriteTextMessage(w, "assistant", m.Text);
                            break;

                        // Tool results are sent under the user role, as the tool_result block
                        // below shows.
                        case ChatRole.Tool:
                            WriteToolResult(w, m);
                            break;
                    }
                }
            }
            w.WriteEndArray();
        }

        private static void WriteTextMessage(Utf8JsonWriter w, string role, string text)
        {
            w.WriteStartObject();
            w.WriteString("role", role);
            // Null text is sent as an empty string rather than a JSON null.
            w.WriteString("content", text ?? string.Empty);
            w.WriteEndObject();
        }

        private static void WriteAssistantToolUse(Utf8JsonWriter w, ChatMessage m)
        {
            // These defaults survive when Text is not JSON, not an object, or lacks name or input.
            string name = null;
            string inputRaw = "{}";
            try
            {
                // Text is expected to look like {"name":"run_query","input":{...}}; empty Text
                // parses as {} and leaves the defaults.
                using var parsed = JsonDocument.Parse(string.IsNullOrEmpty(m.Text) ? "{}" : m.Text);
                if (parsed.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (parsed.RootElement.TryGetProperty("name", out JsonElement nm) &&
                        nm.ValueKind == JsonValueKind.String)
                        name = nm.GetString();
                    if (parsed.RootElement.TryGetProperty("input", out JsonElement inp))
                        inputRaw = inp.GetRawText();
                }
            }
            catch
            {
                // Leave defaults.
            }

            w.WriteStartObject();
            w.WriteString("role", "assistant");
            w.WritePropertyName("content");
            w.WriteStartArray();
            w.WriteStartObject();
            w.WriteString("type", "tool_use");
            w.WriteString("id", m.ToolCallId);
            // A missing name still yields a tool_use block, labelled "unknown_tool".
            w.WriteString("name", name ?? "unknown_tool");
            w.WritePropertyName("input");
            WriteRawJsonOrEmptyObject(w, inputRaw);
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteEndObject();
        }

        private static void WriteToolResult(Utf8JsonWriter w, ChatMessage m)
        {
            w.WriteStartObject();
            w.WriteString("role", "user");
            w.WritePropertyName("content");
            w.WriteStartArray();
            w.WriteStartObject();
            w.WriteString("type", "tool_result");
            // Null id and text become empty strings so the block keeps its shape.
            w.WriteString("tool_use_id", m.ToolCallId ?? string.Empty);
            w.WriteString("content", m.Text ?? string.Empty);
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteEndObject();
        }

        private static void WriteRawJsonOrEmptyObject(Utf8JsonWriter w, string rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                w.WriteStartObject();
                w.WriteEndObject();
                return;
            }

            try
            {
                // WriteRawValue validates its input by default and throws on malformed JSON, so
                // "{not json" ends up written as {}.
                w.WriteRawValue(rawJson);
            }
            catch
            {
                w.WriteStartObject();
                w.WriteEndObject();
            }
        }

        // ---------------------------------------------------------------
        // Small helpers
        // ---------------------------------------------------------------
        private static async Task<string> SafeReadBody(HttpResponseMessage resp)
        {
            // A failure reading the error body gives an empty string, so the error event is still
            // produced with the status code.
            try { return await resp.Content.ReadAsStringAsync().ConfigureAwait(false); }
            catch { return string.Empty; }
        }

        private static string Truncate(string s, int max)
        {
            // Null becomes an empty string; strings at or under the limit are returned unchanged.
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? string.Empty;
            return s.Substring(0, max) + "…";
        }

        /// <summary>
        /// Returns null when obj is not an object, the property is missing, or its value is not a
        /// JSON string, including JSON null.
        /// </summary>
        private static string GetString(JsonElement obj, string name)
        {
            return obj.ValueKind == JsonValueKind.Object &&
                   obj.TryGetProperty(name, out JsonElement v) &&
                   v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
        }

        /// <summary>
        /// Returns 0 for missing or non-numeric values and for numbers that do not fit in an int,
        /// such as 3.5.
        /// </summary>
        private static int GetInt(JsonElement obj, string name)
        {
            return obj.ValueKind == JsonValueKind.Object &&
                   obj.TryGetProperty(name, out JsonElement v) &&
                   v.ValueKind == JsonValueKind.Number &&
                   v.TryGetInt32(out int n)
                ? n
                : 0;
        }

        /// <summary>Mutable parsing state for the SSE stream (kept on the heap, not the iterator).</summary>
        private sealed class SseState
        {
            /// <summary>
            /// Token counts stay 0 unless message_start or message_delta supplies them.
            /// </summary>
            public int InputTokens;
            public int OutputTokens;
            public int CacheReadTokens;
            public string StopReason;

            /// <summary>
            /// True from a tool_use block's start until its content_block_stop, and the three tool
            /// fields below are meaningful only then.
            /// </summary>
            public bool InToolUse;
            public string ToolCallId;
            public string ToolName;
            /// <summary>
            /// Readonly and reused: cleared at each tool block start and stop instead of
            /// reallocated.
            /// </summary>
            public readonly StringBuilder ToolInputJson = new StringBuilder();
        }
    }
}
