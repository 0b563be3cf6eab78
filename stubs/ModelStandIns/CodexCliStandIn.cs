// Stand-in for OpenAI's Codex CLI on this machine: `exec --json` with the prompt on stdin and the tools of
// the `-c mcp_servers=...` server, printing JSONL events; and `login status`.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ModelStandIns;

internal static class CodexCliStandIn
{
    public static async Task<int> RunAsync(string[] args, TextReader stdin)
    {
        if (args.Length >= 2 && args[0] == "login" && args[1] == "status")
        {
            Console.WriteLine("Logged in as stand-in@example.com");
            return 0;
        }
        // Only exec with --json and login status are served; the Codex CLI also runs exec without
        // --json and its other commands.
        if (args.FirstOrDefault() != "exec" || !args.Contains("--json"))
        {
            Console.Error.WriteLine("The stand-in runs only as: codex exec --json ... (prompt on stdin)");
            return 2;
        }

        string prompt = await stdin.ReadToEndAsync();
        string userText = PlainModel.LatestUserText(prompt);
        Print(new JsonObject { ["type"] = "thread.started", ["thread_id"] = Guid.NewGuid().ToString() });
        Print(new JsonObject { ["type"] = "turn.started" });
        if (userText.Length == 0)
        {
            Print(new JsonObject { ["type"] = "error", ["message"] = "No prompt was given on stdin." });
            return 1;
        }

        string answer = PlainModel.AnswerTo(userText, PlainModel.EarlierQuestions(prompt));
        try
        {
            string? servers = args.Where((a, i) => i > 0 && args[i - 1] == "-c").FirstOrDefault(a => a.StartsWith("mcp_servers=", StringComparison.Ordinal));
            if (servers != null)
            {
                string url = Regex.Match(servers, "url = \"([^\"]+)\"").Groups[1].Value;
                string tokenVariable = Regex.Match(servers, "bearer_token_env_var = \"([^\"]+)\"").Groups[1].Value;
                string? token = Environment.GetEnvironmentVariable(tokenVariable);
                using var mcp = new McpClient(url, token == null ? null : "Bearer " + token);
                // At most one tool is called per turn here, while the Codex CLI can make several
                // calls before it answers.
                if (PlainModel.ToolToCall(userText, await mcp.ConnectAndListToolsAsync()) is { } call)
                {
                    (string result, bool isError) = await mcp.CallToolAsync(call.Tool, call.ArgumentsJson);
                    // The server name is fixed as sqlsage here rather than taken from the -c
                    // setting.
                    Print(new JsonObject
                    {
                        ["type"] = "item.completed",
                        ["item"] = new JsonObject
                        {
                            ["id"] = "item_0", ["type"] = "mcp_tool_call", ["server"] = "sqlsage", ["tool"] = call.Tool,
                            ["arguments"] = JsonNode.Parse(call.ArgumentsJson), ["status"] = isError ? "failed" : "completed",
                            ["result"] = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = result }) },
                        },
                    });
                    answer = PlainModel.AnswerWithResult(call.Tool, result);
                }
            }
        }
        catch (Exception ex)
        {
            Print(new JsonObject { ["type"] = "turn.failed", ["error"] = new JsonObject { ["message"] = ex.Message } });
            return 1;
        }

        Print(new JsonObject { ["type"] = "item.completed", ["item"] = new JsonObject { ["id"] = "item_1", ["type"] = "agent_message", ["text"] = answer } });
        Print(new JsonObject
        {
            ["type"] = "turn.completed",
            ["usage"] = new JsonObject { ["input_tokens"] = PlainModel.Tokens(prompt), ["cached_input_tokens"] = 0, ["output_tokens"] = PlainModel.Tokens(answer) },
        });
        return 0;
    }

    private static void Print(JsonObject line)
    {
        Console.WriteLine(line.ToJsonString());
        Console.Out.Flush();
    }
}
