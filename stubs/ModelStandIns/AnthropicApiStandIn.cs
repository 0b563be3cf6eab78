// Stand-in for the Anthropic API on this machine: POST /v1/messages streamed as SSE and GET /v1/models,
// on 127.0.0.1. Answers come from PlainModel; a request without x-api-key (or with another key than
// the one it was started with) gets 401.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModelStandIns;

public sealed class AnthropicApiStandIn : IDisposable
{
    private static readonly (string Id, string Name)[] Models =
        { ("claude-sonnet-5", "Claude Sonnet 5"), ("claude-sonnet-4-5", "Claude Sonnet 4.5"), ("claude-haiku-4-5", "Claude Haiku 4.5") };

    private readonly HttpListener _listener = new();
    private readonly string? _apiKey;
    private int _nextId;

    private AnthropicApiStandIn(int port, string? apiKey)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _apiKey = apiKey;
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>What ANTHROPIC_BASE_URL should be set to.</summary>
    public string BaseUrl { get; }

    /// <summary>Starts on the port (0: a free one); with a key, only that key is accepted.</summary>
    public static AnthropicApiStandIn Start(int port = 0, string? apiKey = null) => new(port, apiKey);

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        HttpListenerResponse resp = ctx.Response;
        try
        {
            // The anthropic-version header is never checked here, while the Anthropic API rejects
            // requests that lack it.
            string? key = ctx.Request.Headers["x-api-key"];
            // GET /v1/models here ignores paging parameters and leaves out first_id, last_id and
            // created_at, which the Anthropic API includes in its list.
            string path = ctx.Request.Url!.AbsolutePath;
            // Without a configured key, any non-empty x-api-key passes, unlike the Anthropic API,
            // which accepts only issued keys.
            if (string.IsNullOrEmpty(key) || (_apiKey != null && key != _apiKey))
                await JsonAsync(resp, 401, Error("authentication_error", "invalid x-api-key"));
            else if (ctx.Request.HttpMethod == "GET" && path == "/v1/models")
                await JsonAsync(resp, 200, new JsonObject
                {
                    ["data"] = new JsonArray(Models.Select(m => (JsonNode)new JsonObject { ["type"] = "model", ["id"] = m.Id, ["display_name"] = m.Name }).ToArray()),
                    ["has_more"] = false,
                });
            else if (ctx.Request.HttpMethod == "POST" && path == "/v1/messages")
            {
                string body = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                JsonNode request = JsonNode.Parse(body)!;
                // A request with stream false or absent gets 400 here, whereas the Anthropic API
                // then answers with one JSON message.
                if (request["stream"]?.GetValue<bool>() != true)
                    await JsonAsync(resp, 400, Error("invalid_request_error", "the stand-in only streams (stream: true)"));
                else
                    await StreamAnswerAsync(resp, request, PlainModel.Tokens(body));
            }
            else
                await JsonAsync(resp, 404, Error("not_found_error", "no such endpoint: " + path));
        }
        catch (Exception ex)
        {
            try { await JsonAsync(resp, 500, Error("api_error", ex.Message)); } catch { }
        }
    }

    private static JsonObject Error(string type, string message) =>
        new() { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } };

    private static async Task JsonAsync(HttpListenerResponse resp, int status, JsonNode body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        resp.StatusCode = status;
        resp.ContentType = "application/json";
        await resp.OutputStream.WriteAsync(bytes);
        resp.Close();
    }

    private async Task StreamAnswerAsync(HttpListenerResponse resp, JsonNode request, int inputTokens)
    {
        JsonArray messages = request["messages"]!.AsArray();
        JsonNode last = messages[^1]!;
        var tools = (request["tools"] as JsonArray ?? new JsonArray()).Select(t => (string)t!["name"]!).ToList();
        // Any model name is echoed back, while the Anthropic API answers an unknown model with a
        // not_found_error.
        string model = (string?)request["model"] ?? Models[0].Id;

        resp.ContentType = "text/event-stream";
        resp.SendChunked = true;
        var output = new StringBuilder();
        async Task Send(string type, JsonObject data)
        {
            data["type"] = type;
            byte[] bytes = Encoding.UTF8.GetBytes($"event: {type}\ndata: {data.ToJsonString()}\n\n");
            await resp.OutputStream.WriteAsync(bytes);
            await resp.OutputStream.FlushAsync();
        }

        await Send("message_start", new JsonObject
        {
            ["message"] = new JsonObject { ["id"] = "msg_" + Interlocked.Increment(ref _nextId), ["type"] = "message", ["role"] = "assistant",
                ["model"] = model, ["content"] = new JsonArray(), ["usage"] = new JsonObject { ["input_tokens"] = inputTokens, ["output_tokens"] = 0 } },
        });

        string stopReason = "end_turn";
        JsonNode? toolResult = (last["content"] as JsonArray)?.FirstOrDefault(b => (string?)b!["type"] == "tool_result");
        (string Tool, string ArgumentsJson)? call = toolResult == null ? PlainModel.ToolToCall(UserText(last), tools) : null;
        // Only one content block is ever sent, either a tool call or text, whereas the Anthropic
        // API may send text before a tool_use block in the same message.
        if (call is { } c)
        {
            stopReason = "tool_use";
            await Send("content_block_start", new JsonObject { ["index"] = 0, ["content_block"] = new JsonObject
                { ["type"] = "tool_use", ["id"] = "toolu_" + Interlocked.Increment(ref _nextId), ["name"] = c.Tool, ["input"] = new JsonObject() } });
            foreach (string part in PlainModel.Chunks(c.ArgumentsJson))
                await Send("content_block_delta", new JsonObject { ["index"] = 0, ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = part } });
            output.Append(c.ArgumentsJson);
        }
        else
        {
            string answer = toolResult != null
                ? PlainModel.AnswerWithResult(ToolNameOf(messages, (string?)toolResult["tool_use_id"]), ResultText(toolResult["content"]))
                : PlainModel.AnswerTo(UserText(last), messages.Count(m => (string?)m!["role"] == "user" && m["content"] is JsonValue) - 1);
            await Send("content_block_start", new JsonObject { ["index"] = 0, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" } });
            foreach (string part in PlainModel.Chunks(answer))
                await Send("content_block_delta", new JsonObject { ["index"] = 0, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = part } });
            output.Append(answer);
        }
        await Send("content_block_stop", new JsonObject { ["index"] = 0 });
        await Send("message_delta", new JsonObject
        {
            ["delta"] = new JsonObject { ["stop_reason"] = stopReason },
            ["usage"] = new JsonObject { ["output_tokens"] = PlainModel.Tokens(output.ToString()) },
        });
        await Send("message_stop", new JsonObject());
        resp.Close();
    }

    /// <summary>A message's text: a plain string, or its text blocks.</summary>
    private static string UserText(JsonNode message) => message["content"] switch
    {
        JsonValue v => v.GetValue<string>(),
        JsonArray blocks => string.Concat(blocks.Where(b => (string?)b!["type"] == "text").Select(b => (string?)b!["text"])),
        _ => string.Empty,
    };

    private static string ResultText(JsonNode? content) => content switch
    {
        JsonValue v => v.GetValue<string>(),
        JsonArray blocks => string.Concat(blocks.Select(b => (string?)b!["text"])),
        _ => string.Empty,
    };

    private static string ToolNameOf(JsonArray messages, string? toolUseId) =>
        messages.SelectMany(m => m!["content"] as JsonArray ?? new JsonArray())
            .Where(b => (string?)b!["type"] == "tool_use" && (string?)b["id"] == toolUseId)
            .Select(b => (string)b!["name"]!).FirstOrDefault() ?? "tool";
}
