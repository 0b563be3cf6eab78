/*
 * Serves SQL tools to an external agent process over HTTP on the loopback interface, speaking
 * JSON-RPC. The constructor draws a random token. Start picks a free port, starts the HttpListener
 * and launches an accept loop; only after that is Url set, so BuildMcpConfigJson can put the Url
 * and token in the config an agent reads. Each request runs on its own task: HandleAsync checks
 * the bearer header and POST method, DispatchAsync parses the message and routes initialize, ping,
 * tools/list and tools/call, and Result, Error and Envelope write the reply. Tool calls go to the
 * ISqlToolHandler with the server's cancellation token, which Dispose cancels before closing the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SqlSage.Contracts;

namespace SqlSage.Core
{
    /// <summary>
    /// In-process MCP server (streamable HTTP, JSON responses) on loopback that exposes an
    /// <see cref="ISqlToolHandler"/>'s tools to a CLI agent. Every request must carry the
    /// bearer <see cref="Token"/>. One server per CLI turn; dispose it when the turn ends.
    /// </summary>
    public sealed class McpToolServer : IDisposable
    {
        /// <summary>The key the server is registered under in the CLI's configuration.</summary>
        public const string ServerKey = "sqlsage";
        /// <summary>
        /// Returned from initialize only when the client's request carries no string
        /// protocolVersion; otherwise the client's own value is echoed back.
        /// </summary>
        private const string ProtocolVersion = "2025-06-18";

        private readonly ISqlToolHandler _handler;
        private readonly Action<string> _trace;
        /// <summary>
        /// Not listening until Start; closing it in Dispose makes the pending GetContextAsync
        /// throw, which ends the accept loop.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Cancelled in Dispose: it stops the accept loop from waiting again, and it is the token
        /// handed to every tool invocation.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Throws on a null handler. The trace is optional: every trace call is null-conditional,
        /// so passing none only silences the request log.
        /// </summary>
        public McpToolServer(ISqlToolHandler handler, Action<string> trace = null)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            _trace = trace;
            // 32 bytes from a cryptographic generator become a 64-character lowercase hex token:
            // BitConverter gives dash-separated uppercase pairs, and removing the dashes and
            // lowering the case gives one hex string. The token is fixed for the server's
            // lifetime.
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            Token = BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>The endpoint the CLI posts JSON-RPC to; set by <see cref="Start"/>.</summary>
        public string Url { get; private set; }

        /// <summary>Bearer token the CLI must send in its Authorization header.</summary>
        public string Token { get; }

        /// <summary>
        /// Must run before BuildMcpConfigJson, since Url stays null until the listener has started.
        /// </summary>
        public void Start()
        {
            // The port is found by binding a throwaway TcpListener to port 0; that listener is
            // released before HttpListener binds the same port.
            int port = FreeLoopbackPort();
            // "localhost" prefixes may be registered without administrator rights on Windows.
            string prefix = "http://localhost:" + port + "/";
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Url = prefix + "mcp";
            // Fire-and-forget: Start returns at once, and the caller never observes exceptions
            // from the loop.
            _ = Task.Run(AcceptLoopAsync);
        }

        /// <summary>Claude Code's --mcp-config JSON naming this server.</summary>
        public string BuildMcpConfigJson()
        {
            // Produces
            // {"mcpServers":{"sqlsage":{"type":"http","url":...,"headers":{"Authorization":"Bearer
            // <token>"}}}}. The writer sits in its own using block so it is disposed and flushed
            // before the stream is read.
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WritePropertyName("mcpServers");
                w.WriteStartObject();
                w.WritePropertyName(ServerKey);
                w.WriteStartObject();
                w.WriteString("type", "http");
                w.WriteString("url", Url);
                w.WritePropertyName("headers");
                w.WriteStartObject();
                w.WriteString("Authorization", "Bearer " + Token);
                w.WriteEndObject();
                w.WriteEndObject();
                w.WriteEndObject();
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>The tools as Claude Code names them: mcp__sqlsage__&lt;tool&gt;.</summary>
        public IReadOnlyList<string> AllowedToolNames()
        {
            // Each tool name gets mcp__ and the server key as a prefix, e.g. list_tables becomes
            // mcp__sqlsage__list_tables. The order follows the handler's definitions.
            var names = new List<string>();
            foreach (ToolDefinition t in _handler.GetToolDefinitions())
                names.Add("mcp__" + ServerKey + "__" + t.Name);
            return names;
        }

        public void Dispose()
        {
            // Cancels first, so the accept loop's while check and in-flight tool calls see
            // cancellation. It then closes the listener, ignoring errors, to unblock
            // GetContextAsync.
            _cts.Cancel();
            try { _listener.Close(); } catch { }
            _cts.Dispose();
        }

        private static int FreeLoopbackPort()
        {
            // Port 0 makes the OS pick a free port. The probe is stopped right away so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptLoopAsync()
        {
            // Runs until Dispose. Each accepted context goes to its own task, so a slow tool call
            // doesn't hold up the next request.
            while (!_cts.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                // Any exception here ends the loop silently, including the one raised when Dispose
                // closes the listener.
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch { return; } // listener closed
                _ = Task.Run(() => HandleAsync(ctx));
            }
        }

        /// <summary>
        /// The checks run in a fixed order. The token comes first, so an unauthenticated client
        /// gets 401 whatever its method. The method comes second, so only an authorized non-POST
        /// request gets 405.
        /// </summary>
        private async Task HandleAsync(HttpListenerContext ctx)
        {
            HttpListenerResponse resp = ctx.Response;
            try
            {
                // An exact string comparison against "Bearer " plus the token; a missing header
                // reads as null and fails the check.
                if (ctx.Request.Headers["Authorization"] != "Bearer " + Token)
                {
                    _trace?.Invoke("[mcp] 401: missing or wrong bearer token");
                    await WriteAsync(resp, 401, "{\"error\":\"unauthorized\"}").ConfigureAwait(false);
                    return;
                }
                if (ctx.Request.HttpMethod != "POST")
                {
                    await WriteAsync(resp, 405, null).ConfigureAwait(false);
                    return;
                }

                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync().ConfigureAwait(false);
                _trace?.Invoke("[mcp] -> " + body);

                // A null answer means the message had no id, i.e. a JSON-RPC notification; it gets
                // 202 with an empty body.
                string answer = await DispatchAsync(body).ConfigureAwait(false);
                if (answer == null)
                {
                    await WriteAsync(resp, 202, null).ConfigureAwait(false); // notification: no answer
                    return;
                }
                _trace?.Invoke("[mcp] <- " + answer);
                await WriteAsync(resp, 200, answer).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures from reading, dispatch or a throwing tool handler are traced and
                // answered with 500. Writing the 500 can itself fail if the response was already
                // closed, so that failure is swallowed too.
                _trace?.Invoke("[mcp] request failed: " + ex.Message);
                try { await WriteAsync(resp, 500, null).ConfigureAwait(false); } catch { }
            }
        }

        private static async Task WriteAsync(HttpListenerResponse resp, int status, string json)
        {
            // Sets the status in every case. The JSON content type and the exact byte length are
            // set only for a non-null body. Close ends the response either way.
            resp.StatusCode = status;
            if (json != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                resp.ContentType = "application/json";
                resp.ContentLength64 = bytes.Length;
                await resp.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
            resp.Close();
        }

        /// <summary>Answers one JSON-RPC message; null for a notification.</summary>
        private async Task<string> DispatchAsync(string body)
        {
            JsonDocument doc;
            // Unparseable JSON gets a parse-error reply with a null id, since no id could be read.
            try { doc = JsonDocument.Parse(body); }
            catch (JsonException) { return Error(null, -32700, "Parse error"); }

            using (doc)
            {
                JsonElement root = doc.RootElement;
                // Only a single JSON object is handled; an array (batch) or a scalar gets an
                // invalid-request error with a null id.
                if (root.ValueKind != JsonValueKind.Object) return Error(null, -32600, "Invalid request");
                bool hasId = root.TryGetProperty("id", out JsonElement id);
                string method = root.TryGetProperty("method", out JsonElement m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                // Any id property, even one that is JSON null, makes the message a request.
                // Without an id nothing is answered, whatever the method.
                if (!hasId) return null; // notifications/initialized and any other notification

                // If params is absent, p keeps its default Undefined kind, so each case below
                // checks for Object before reading from it.
                root.TryGetProperty("params", out JsonElement p);
                switch (method)
                {
                    case "initialize":
                        // Echoes the client's protocolVersion string unchanged and advertises only
                        // an empty tools capability.
                        string version = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("protocolVersion", out JsonElement v)
                            && v.ValueKind == JsonValueKind.String ? v.GetString() : ProtocolVersion;
                        return Result(id, w =>
                        {
                            w.WriteString("protocolVersion", version);
                            w.WritePropertyName("capabilities");
                            w.WriteStartObject();
                            w.WritePropertyName("tools");
                            w.WriteStartObject();
                            w.WriteEndObject();
                            w.WriteEndObject();
                            w.WritePropertyName("serverInfo");
                            w.WriteStartObject();
                            w.WriteString("name", ServerKey);
                            w.WriteString("version", "1.0.0");
                            w.WriteEndObject();
                        });

                    case "ping":
                        // Ping answers with an empty result object.
                        return Result(id, w => { });

                    case "tools/list":
                        return Result(id, w =>
                        {
                            w.WritePropertyName("tools");
                            w.WriteStartArray();
                            foreach (ToolDefinition t in _handler.GetToolDefinitions())
                            {
                                w.WriteStartObject();
                                w.WriteString("name", t.Name);
                                w.WriteString("description", t.Description ?? string.Empty);
                                w.WritePropertyName("inputSchema");
                                // The schema is written raw, so it must already be valid JSON; a
                                // blank schema becomes an open object schema.
                                w.WriteRawValue(string.IsNullOrWhiteSpace(t.JsonSchema) ? "{\"type\":\"object\"}" : t.JsonSchema);
                                w.WriteEndObject();
                            }
                            w.WriteEndArray();
                        });

                    case "tools/call":
                        string name = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("name", out JsonElement n)
                            && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                        if (string.IsNullOrEmpty(name)) return Error(id, -32602, "tools/call needs a tool name");
                        // Arguments pass on as raw JSON text; missing or non-object arguments
                        // become "{}".
                        string args = p.TryGetProperty("arguments", out JsonElement a) && a.ValueKind == JsonValueKind.Object
                            ? a.GetRawText() : "{}";
                        // The invocation id is "mcp-" plus the request id's text, e.g. id 7 gives
                        // "mcp-7". Cancellation comes from the server's token, not from the HTTP
                        // request.
                        ToolResult result = await _handler.InvokeAsync(
                            new ToolInvocation("mcp-" + id.ToString(), name, args), _cts.Token).ConfigureAwait(false);
                        return Result(id, w =>
                        {
                            w.WritePropertyName("content");
                            w.WriteStartArray();
                            w.WriteStartObject();
                            w.WriteString("type", "text");
                            // The handler's JSON output goes out as one text content item. isError
                            // is copied from the tool result, so the agent sees tool failures as
                            // results, not as protocol errors.
                            w.WriteString("text", result.JsonOutput);
                            w.WriteEndObject();
                            w.WriteEndArray();
                            w.WriteBoolean("isError", result.IsError);
                        });

                    default:
                        // Any other method gets method-not-found. A missing method is null here,
                        // so the message ends with an empty name.
                        return Error(id, -32601, "Method not found: " + method);
                }
            }
        }

        private static string Result(JsonElement id, Action<Utf8JsonWriter> writeResult)
        {
            // Wraps whatever the callback writes in a result object, so callbacks write bare
            // properties without braces.
            return Envelope(id, w =>
            {
                w.WritePropertyName("result");
                w.WriteStartObject();
                writeResult(w);
                w.WriteEndObject();
            });
        }

        /// <summary>
        /// Takes a nullable id so parse failures can reply before any id is known.
        /// </summary>
        private static string Error(JsonElement? id, int code, string message)
        {
            return Envelope(id, w =>
            {
                w.WritePropertyName("error");
                w.WriteStartObject();
                w.WriteNumber("code", code);
                w.WriteString("message", message);
                w.WriteEndObject();
            });
        }

        private static string Envelope(JsonElement? id, Action<Utf8JsonWriter> body)
        {
            // As in BuildMcpConfigJson, the writer is disposed before ToArray so its buffered
            // output is flushed.
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteString("jsonrpc", "2.0");
                w.WritePropertyName("id");
                // The id element is copied as raw JSON and keeps its type: a numeric id stays a
                // number and a string stays a string. No id writes null.
                if (id.HasValue) id.Value.WriteTo(w);
                else w.WriteNullValue();
                body(w);
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
