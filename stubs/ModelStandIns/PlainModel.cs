// Stand-in for the model behind the Anthropic API, Claude Code and Codex: a plain rule computed from
// the request, never a fixed reply.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ModelStandIns;

internal static class PlainModel
{
    /// <summary>When tools are offered and the latest user message names one, that tool, with the
    /// arguments of the first JSON object in the message (or none).</summary>
    public static (string Tool, string ArgumentsJson)? ToolToCall(string userText, IEnumerable<string> tools)
    {
        string? tool = tools.OrderByDescending(t => t.Length)
            .FirstOrDefault(t => Regex.IsMatch(userText, @"\b" + Regex.Escape(t) + @"\b"));
        if (tool == null) return null;
        int start = userText.IndexOf('{'), end = userText.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            string candidate = userText[start..(end + 1)];
            try { using var _ = JsonDocument.Parse(candidate); return (tool, candidate); }
            catch (JsonException) { }
        }
        return (tool, "{}");
    }

    /// <summary>Text made from the user's message, saying how many earlier questions the conversation held.</summary>
    public static string AnswerTo(string userText, int earlierQuestions) =>
        "You asked: " + userText.Trim() + (earlierQuestions > 0 ? $" (after {earlierQuestions} earlier question{(earlierQuestions > 1 ? "s" : "")})" : "");

    /// <summary>The user questions of a CLI prompt before the latest one.</summary>
    public static int EarlierQuestions(string prompt) => Math.Max(0, Regex.Matches(prompt, "(^|\n)User: ").Count - 1);

    public static string AnswerWithResult(string tool, string result) => $"The {tool} tool returned: {result}";

    /// <summary>Streams text in small pieces, as a model does.</summary>
    public static IEnumerable<string> Chunks(string text)
    {
        for (int i = 0; i < text.Length; i += 24) yield return text.Substring(i, Math.Min(24, text.Length - i));
    }

    public static int Tokens(string text) => Math.Max(1, text.Length / 4);

    /// <summary>The latest user message of a CLI prompt: the text after the last "User: ", or, for a
    /// one-message prompt, the text after the system prompt.</summary>
    public static string LatestUserText(string prompt)
    {
        int at = prompt.LastIndexOf("User: ", StringComparison.Ordinal);
        if (at < 0)
        {
            int gap = prompt.LastIndexOf("\n\n", StringComparison.Ordinal);
            return (gap >= 0 ? prompt[(gap + 2)..] : prompt).Trim();
        }
        string text = prompt[(at + 6)..];
        int next = text.IndexOf("\n\nAssistant: ", StringComparison.Ordinal);
        return (next >= 0 ? text[..next] : text).Trim();
    }
}
