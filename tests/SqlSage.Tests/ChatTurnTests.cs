using ModelStandIns;
using SqlSage.Contracts;
using SqlSage.Core;
using SqlSage.Data;
using Xunit;

namespace SqlSage.Tests;

/// <summary>The Anthropic API stand-in (accepting only "test-key") with ANTHROPIC_BASE_URL pointing at it,
/// and the paths of the two CLI stand-ins.</summary>
public sealed class ModelStandInFixture : IDisposable
{
    public const string Key = "test-key";
    private readonly string? _savedBaseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
    public AnthropicApiStandIn Api { get; } = AnthropicApiStandIn.Start(0, Key);

    public ModelStandInFixture() => Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", Api.BaseUrl);

    public static string Cli(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "SqlSage.sln"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "ModelStandIns", name);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", _savedBaseUrl);
        Api.Dispose();
    }
}

[CollectionDefinition("environment")]
public class EnvironmentCollection : ICollectionFixture<ModelStandInFixture>;

[Collection("environment")]
public class ChatTurnTests(StandInFixture db, ModelStandInFixture models) : IClassFixture<StandInFixture>
{
    private static async Task<List<TurnEvent>> Send(ChatSession session, string text, ConnectionContext? conn)
    {
        var events = new List<TurnEvent>();
        await foreach (TurnEvent ev in session.SendAsync(text, conn, CancellationToken.None)) events.Add(ev);
        return events;
    }

    private static string Text(IEnumerable<TurnEvent> events) => string.Concat(events.OfType<TurnEvent.TextDelta>().Select(d => d.Text));

    [Fact]
    public async Task Byok_turn_runs_the_tool_and_answers_with_its_result()
    {
        var session = new ChatSession(new ByokAnthropicGateway(ModelStandInFixture.Key, "claude-sonnet-5"), new SqlToolHandler(db.Connection));
        List<TurnEvent> events = await Send(session, "Which tables are there? Use list_tables.", db.Connection);

        Assert.Equal("list_tables", Assert.Single(events.OfType<TurnEvent.ToolCallRequested>()).ToolName);
        Assert.Contains("dbo.Customers (4 rows)", Text(events));
        Assert.Equal(2, events.OfType<TurnEvent.Usage>().Count());
        Assert.IsType<TurnEvent.Completed>(events[^1]);
        Assert.Equal(new[] { ChatRole.User, ChatRole.Assistant, ChatRole.Tool, ChatRole.Assistant }, session.Messages.Select(m => m.Role));
    }

    [Fact]
    public async Task Claude_cli_turn_calls_the_tool_through_the_mcp_server()
    {
        var gateway = new CliDelegationGateway(ModelStandInFixture.Cli("claude"), new SqlToolHandler(db.Connection));
        var session = new ChatSession(gateway, null) { Model = "sonnet" };
        List<TurnEvent> events = await Send(session, "Describe it with get_schema {\"object_name\":\"dbo.Orders\"}", db.Connection);

        TurnEvent.ToolCallRequested call = Assert.Single(events.OfType<TurnEvent.ToolCallRequested>());
        Assert.Equal("get_schema", call.ToolName);
        Assert.Contains("dbo.Orders", call.JsonInput);
        Assert.Contains("PK_Orders: PRIMARY KEY CLUSTERED (OrderId)", Text(events));
        Assert.Single(events.OfType<TurnEvent.Usage>());
        Assert.IsType<TurnEvent.Completed>(events[^1]);
    }

    [Fact]
    public async Task Codex_turns_answer_without_tools_and_run_tools_through_the_mcp_server()
    {
        var chatOnly = new ChatSession(new CodexCliGateway(ModelStandInFixture.Cli("codex"), "gpt-5.4-mini"), null);
        List<TurnEvent> plain = await Send(chatOnly, "How do I count orders per customer?", db.Connection);
        Assert.Equal("You asked: How do I count orders per customer?", Text(plain));
        Assert.IsType<TurnEvent.Completed>(plain[^1]);

        // The gateway runs the tool loop itself: the session must not run the tool again or loop.
        var handler = new SqlToolHandler(db.Connection);
        var withTools = new ChatSession(new CodexCliGateway(ModelStandInFixture.Cli("codex"), toolHandler: handler), handler);
        List<TurnEvent> events = await Send(withTools, "Is Query Store on? Call query_store_status.", db.Connection);
        Assert.Equal("query_store_status", Assert.Single(events.OfType<TurnEvent.ToolCallRequested>()).ToolName);
        Assert.Contains("READ_WRITE", Text(events));
        Assert.IsType<TurnEvent.Completed>(events[^1]);
        Assert.Equal(new[] { ChatRole.User, ChatRole.Assistant }, withTools.Messages.Select(m => m.Role));
    }

    [Fact]
    public async Task Codex_with_tools_runs_in_the_read_only_sandbox_unless_told_otherwise()
    {
        // A codex that only records its arguments.
        string dir = Directory.CreateTempSubdirectory().FullName, argsFile = Path.Combine(dir, "args"), exe = Path.Combine(dir, "codex");
        File.WriteAllText(exe, $"#!/bin/sh\ncat >/dev/null\nprintf '%s\\n' \"$@\" > '{argsFile}'\necho '{{\"type\":\"turn.completed\"}}'\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var handler = new SqlToolHandler(db.Connection);
        Assert.IsType<TurnEvent.Completed>((await Send(new ChatSession(new CodexCliGateway(exe, toolHandler: handler), handler), "hello", db.Connection))[^1]);
        string[] args = File.ReadAllLines(argsFile);
        Assert.Contains("read-only", args);
        Assert.DoesNotContain("--dangerously-bypass-approvals-and-sandbox", args);
        Directory.Delete(dir, true);
    }

    private sealed class CancelledWhileRunning(ISqlToolHandler tools, CancellationTokenSource turn) : ISqlToolHandler
    {
        public IReadOnlyList<ToolDefinition> GetToolDefinitions() => tools.GetToolDefinitions();

        public Task<ToolResult> InvokeAsync(ToolInvocation invocation, CancellationToken ct)
        {
            turn.Cancel(); // the user cancels the turn while the tool runs
            return tools.InvokeAsync(invocation, ct);
        }
    }

    [Fact]
    public async Task A_turn_cancelled_during_a_tool_keeps_no_tool_call_without_its_result()
    {
        using var turn = new CancellationTokenSource();
        var session = new ChatSession(new ByokAnthropicGateway(ModelStandInFixture.Key), new CancelledWhileRunning(new SqlToolHandler(db.Connection), turn));
        var events = new List<TurnEvent>();
        await foreach (TurnEvent ev in session.SendAsync("Use list_tables.", db.Connection, turn.Token)) events.Add(ev);

        Assert.Equal("Turn cancelled during tool execution.", Assert.IsType<TurnEvent.Failed>(events[^1]).Message);
        Assert.Equal(new[] { ChatRole.User }, session.Messages.Select(m => m.Role));
    }

    [Fact]
    public async Task Byok_model_list_is_read_from_the_api()
    {
        IReadOnlyList<ModelInfo> models = await new ByokAnthropicGateway(ModelStandInFixture.Key).ListModelsAsync(CancellationToken.None);
        Assert.Contains(models, m => m.Id == "claude-haiku-4-5" && m.DisplayName == "Claude Haiku 4.5");
    }

    [Fact]
    public async Task Turns_fail_without_a_key_with_a_rejected_key_without_the_cli_and_past_the_tool_loop_cap()
    {
        string? savedKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
        try
        {
            async Task<string> Failure(ChatSession s, string text = "hello") =>
                Assert.IsType<TurnEvent.Failed>((await Send(s, text, db.Connection))[^1]).Message;

            Assert.Contains("No Anthropic API key", await Failure(new ChatSession(new ByokAnthropicGateway(null))));
            Assert.Contains("Anthropic API error 401", await Failure(new ChatSession(new ByokAnthropicGateway("wrong-key"))));
            Assert.Contains("Claude Code CLI not found", await Failure(new ChatSession(new CliDelegationGateway("/nonexistent/claude"))));
            Assert.Contains("Codex CLI not found", await Failure(new ChatSession(new CodexCliGateway("/nonexistent/codex"))));

            var capped = new ChatSession(new ByokAnthropicGateway(ModelStandInFixture.Key), new SqlToolHandler(db.Connection), maxToolIterations: 1);
            Assert.Contains("Tool loop exceeded 1 iterations", await Failure(capped, "Use list_tables."));
            Assert.Single(capped.Messages); // the dangling tool call is not kept
        }
        finally
        {
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", savedKey);
        }
    }
}
