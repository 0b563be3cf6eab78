// SQL Sage's libraries doing the host's part, as the SSMS chat window does for one provider:
//   SqlSage.Example <anthropic|claude|codex> "<connection string>" "<question>" [CLI path]
// anthropic reads the key from ANTHROPIC_API_KEY (and the address from ANTHROPIC_BASE_URL).
using Microsoft.Data.SqlClient;
using SqlSage.Contracts;
using SqlSage.Core;
using SqlSage.Data;

// Three arguments are required and a fourth, the CLI path, is optional. Exit code 2 marks a usage
// error, which keeps it apart from exit code 1 for a turn that never completed.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: SqlSage.Example <anthropic|claude|codex> \"<connection string>\" \"<question>\" [CLI path]");
    return 2;
}
string? cliPath = args.Length > 3 ? args[3] : null;
// The builder splits args[1] into server, database and user for the context. The whole string is
// kept as well so the context can still connect.
var builder = new SqlConnectionStringBuilder(args[1]);
var connection = new ConnectionContext(builder.DataSource, builder.InitialCatalog, builder.UserID, args[1]);

// Each provider's gateway, tools and default model, joined as ChatToolWindow joins them.
ChatSession session;
switch (args[0])
{
    case "anthropic":
        // Only this provider hands the tool handler to ChatSession. For claude the gateway itself
        // holds the handler, and codex gets no tools. A null key falls back to ANTHROPIC_API_KEY.
        session = new ChatSession(new ByokAnthropicGateway(null, "claude-sonnet-5"), new SqlToolHandler(connection)) { Model = "claude-sonnet-5" };
        break;
    case "claude":
        session = new ChatSession(new CliDelegationGateway(executablePath: cliPath, toolHandler: new SqlToolHandler(connection)), null) { Model = "sonnet" };
        break;
    case "codex":
        session = new ChatSession(new CodexCliGateway(executablePath: cliPath, defaultModel: "gpt-5.4-mini"), null) { Model = "gpt-5.4-mini" };
        break;
    default:
        Console.Error.WriteLine("provider must be anthropic, claude or codex");
        return 2;
}

// Server properties are read before the first turn because SendAsync builds its system prompt from
// them.
ServerInfo info = await new SysCatalogSchemaReader().ReadServerInfoAsync(connection, CancellationToken.None);
session.ServerVersion = info.ProductVersion;
session.EngineEdition = info.EngineEdition;
session.ProductMajorVersion = info.ProductMajorVersion;

// This stays 1 unless a Completed event arrives, so a Failed event or a stream that just ends
// exits with 1.
int exit = 1;
await foreach (TurnEvent ev in session.SendAsync(args[2], connection, CancellationToken.None))
{
    switch (ev)
    {
        case TurnEvent.TextDelta d: Console.Write(d.Text); break;
        case TurnEvent.ToolCallRequested t: Console.WriteLine($"\n[tool] {t.ToolName} {t.JsonInput}"); break;
        case TurnEvent.Usage u: Console.WriteLine($"\n[usage] input {u.InputTokens}, output {u.OutputTokens}"); break;
        case TurnEvent.Completed c: Console.WriteLine($"\n[completed] {c.StopReason}"); exit = 0; break;
        case TurnEvent.Failed f: Console.WriteLine($"\n[failed] {f.Message}"); break;
    }
}
return exit;
