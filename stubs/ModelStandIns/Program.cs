// Stand-ins for the Anthropic API, Claude Code's CLI and Codex's CLI on this machine.
//   ModelStandIns anthropic [port] [--key KEY]   the Messages API on 127.0.0.1 (0 or none: a free port)
//   ModelStandIns claude <claude's arguments>    (the `claude` script beside this file)
//   ModelStandIns codex <codex's arguments>      (the `codex` script beside this file)
using ModelStandIns;

switch (args.FirstOrDefault())
{
    case "anthropic":
        int keyAt = Array.IndexOf(args, "--key");
        string? key = keyAt > 0 && keyAt + 1 < args.Length ? args[keyAt + 1] : null;
        int port = args.Length > 1 && int.TryParse(args[1], out int p) ? p : 0;
        using (var api = AnthropicApiStandIn.Start(port, key))
        {
            Console.WriteLine($"Anthropic API stand-in listening on {api.BaseUrl}");
            Console.Out.Flush();
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            stop.Wait();
        }
        return 0;
    case "claude":
        return await ClaudeCliStandIn.RunAsync(args[1..]);
    case "codex":
        return await CodexCliStandIn.RunAsync(args[1..], Console.In);
    default:
        Console.Error.WriteLine("usage: ModelStandIns anthropic [port] [--key KEY] | claude <args> | codex <args>");
        return 2;
}
