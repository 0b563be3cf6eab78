// Stand-in part of the Claude Code and Codex CLIs: the MCP client that calls the tools of the server the
// CLI is given (streamable HTTP, JSON answers).
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModelStandIns;

internal sealed class McpClient(string url, string? authorization) : IDisposable
{
    private readonly HttpClient _http = new();
    private int _nextId;

    public async Task<List<string>> ConnectAndListToolsAsync()
    {
        await SendAsync("initialize", new JsonObject { ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject(),
            ["clientInfo"] = new JsonObject { ["name"] = "stand-in", ["version"] = "1.0" } }, notification: false);
        await SendAsync("notifications/initialized", null, notification: true);
        JsonNode? result = await SendAsync("tools/list", null, notification: false);
        return result!["tools"]!.AsArray().Select(t => (string)t!["name"]!).ToList();
    }

    /// <summary>Calls a tool; returns its text content and whether the server flagged it as an error.</summary>
    public async Task<(string Text, bool IsError)> CallToolAsync(string tool, string argumentsJson)
    {
        JsonNode? result = await SendAsync("tools/call", new JsonObject { ["name"] = tool, ["arguments"] = JsonNode.Parse(argumentsJson) }, notification: false);
        string text = string.Concat(result!["content"]!.AsArray().Select(c => (string?)c!["text"]));
        return (text, result["isError"]?.GetValue<bool>() == true);
    }

    private async Task<JsonNode?> SendAsync(string method, JsonObject? parameters, bool notification)
    {
        var message = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method };
        // An Mcp-Session-Id returned by initialize is never sent back, as the MCP streamable HTTP
        // transport requires of clients.
        if (!notification) message["id"] = ++_nextId;
        if (parameters != null) message["params"] = parameters;
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(message.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Accept.ParseAdd("application/json, text/event-stream");
        if (authorization != null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
        using HttpResponseMessage response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"MCP server answered {(int)response.StatusCode} to {method}.");
        if (notification) return null;
        // Answers are read as plain JSON only, so an SSE answer, which the Accept header allows,
        // fails to parse here.
        JsonNode answer = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        if (answer["error"] is JsonNode error)
            throw new InvalidOperationException($"MCP error on {method}: {error["message"]}");
        return answer["result"];
    }

    public void Dispose() => _http.Dispose();
}
