/*
 * Drives McpToolServer over real HTTP as a CLI session would. Its SqlToolHandler points at an
 * address that cannot answer, so only request handling and argument checks are tested, not data.
 * The session checks the bearer token, sends initialize and then the initialized notification, and
 * lists tools. A tool call that lacks an argument comes back as a tool error. The test then checks
 * the CLI configuration helpers and that the trace callback saw the calls.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SqlSage.Contracts;
using SqlSage.Core;
using SqlSage.Data;
using Xunit;

namespace SqlSage.Tests;

public class McpToolServerTests
{
    /// <summary>
    /// Port 1 on loopback with Connect Timeout=1 makes any connection attempt fail within about a
    /// second.
    /// </summary>
    private static readonly ConnectionContext Nowhere = new("nowhere", "db", "u", "Server=127.0.0.1,1;Connect Timeout=1;");

    [Fact]
    public async Task Cli_session_over_http_needs_the_token_lists_tools_and_reports_tool_errors()
    {
        var traced = new List<string>();
        // The trace list is locked both when written and when read, so the callback can run on a
        // thread other than the test's.
        using var mcp = new McpToolServer(new SqlToolHandler(Nowhere), line => { lock (traced) traced.Add(line); });
        mcp.Start();
        using var http = new HttpClient();

        async Task<HttpResponseMessage> Post(string json, string? token)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, mcp.Url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await http.SendAsync(req);
        }
        // Call always sends the valid token and reads "result", so it throws if the reply has no
        // result member.
        async Task<JsonElement> Call(string json) =>
            JsonDocument.Parse(await (await Post(json, mcp.Token)).Content.ReadAsStringAsync()).RootElement.GetProperty("result");

        // A missing token and a wrong token both get 401 before the method is looked at.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}", "wrong")).StatusCode);

        JsonElement init = await Call("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\"}}");
        Assert.Equal("sqlsage", init.GetProperty("serverInfo").GetProperty("name").GetString());
        // The notification has no id, and the server answers 202 Accepted instead of a JSON-RPC
        // response.
        Assert.Equal(HttpStatusCode.Accepted, (await Post("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", mcp.Token)).StatusCode);

        JsonElement tools = (await Call("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}")).GetProperty("tools");
        Assert.Equal(8, tools.GetArrayLength());
        JsonElement getSchema = tools.EnumerateArray().Single(t => t.GetProperty("name").GetString() == "get_schema");
        Assert.Equal("object_name", getSchema.GetProperty("inputSchema").GetProperty("required")[0].GetString());

        // An argument failure stays inside "result" with isError true and a text naming the
        // missing object_name, rather than a JSON-RPC error object.
        JsonElement failed = await Call("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"get_schema\",\"arguments\":{}}}");
        Assert.True(failed.GetProperty("isError").GetBoolean());
        Assert.Contains("object_name", failed.GetProperty("content")[0].GetProperty("text").GetString());

        // Tool names are given with the mcp__sqlsage__ prefix, and the config JSON carries the
        // same Url and bearer header that the server checks.
        Assert.Contains("mcp__sqlsage__execute_query", mcp.AllowedToolNames());
        JsonElement config = JsonDocument.Parse(mcp.BuildMcpConfigJson()).RootElement.GetProperty("mcpServers").GetProperty("sqlsage");
        Assert.Equal(mcp.Url, config.GetProperty("url").GetString());
        Assert.Equal("Bearer " + mcp.Token, config.GetProperty("headers").GetProperty("Authorization").GetString());
        lock (traced) Assert.Contains(traced, l => l.Contains("tools/call"));
    }
}
