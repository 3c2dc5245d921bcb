// Stand-in for a language model (see Program.cs): decides what to answer from the request alone.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LlmStandIn;

/// <summary>One request as both protocols carry it: the system prompt, the tools offered, the last
/// user text and, when the request ends with one, the tool result being answered.</summary>
public sealed record Turn(string System, IReadOnlyList<string> Tools, string LastUserText, string? ToolResult);

public abstract record Reply
{
    public sealed record Text(string Content) : Reply;
    public sealed record ToolCall(string Name, string ArgumentsJson) : Reply;
}

public static partial class Replies
{
    public static Reply For(Turn turn)
    {
        if (turn.ToolResult is not null)
            return new Reply.Text("Here is what the database says: " + Shorten(turn.ToolResult));
        if (turn.Tools.Count == 0)
            return new Reply.Text(Review(turn.System, turn.LastUserText));
        // The first offered tool the user names, with the JSON object that follows it, if any.
        var named = turn.Tools
            .Select(t => (Tool: t, At: Regex.Match(turn.LastUserText, $@"\b{Regex.Escape(t)}\b")))
            .Where(x => x.At.Success).OrderBy(x => x.At.Index).FirstOrDefault();
        if (named.Tool is null)
            return new Reply.ToolCall(turn.Tools.Contains("get_database_summary") ? "get_database_summary" : turn.Tools[0], "{}");
        return new Reply.ToolCall(named.Tool, JsonObjectAt(turn.LastUserText, named.At.Index + named.At.Length) ?? "{}");
    }

    /// <summary>Answers under the headings the system prompt asks for, citing the labels and cM values given.</summary>
    private static string Review(string system, string user)
    {
        var headings = system[Math.Max(0, system.IndexOf("headings", StringComparison.Ordinal))..]
            .Split('\n').Select(l => l.Trim()).Where(l => HeadingLine().IsMatch(l)).ToList();
        // Each label with the first cM value written beside it (its own shared cM, listed first).
        var cited = MemberCm().Matches(user).GroupBy(m => m.Groups["label"].Value)
            .Select(g => $"{g.Key} ({g.First().Groups["cm"].Value} cM)").ToList();
        var evidence = cited.Count == 0 ? "no labelled matches were given" : string.Join(", ", cited);
        if (headings.Count == 0) headings.Add("REVIEW");
        return string.Join("\n\n", headings.Select((h, i) => i == 0
            ? $"{h}\nThe evidence names {cited.Count} labelled matches: {evidence}."
            : $"{h}\nFrom the same evidence: {string.Join(", ", cited.Take(3).DefaultIfEmpty("none"))}."));
    }

    private static string Shorten(string text) => text.Length <= 4000 ? text : text[..4000] + "…";

    private static string? JsonObjectAt(string text, int from)
    {
        var start = text.IndexOf('{', from);
        if (start < 0 || text[from..start].Trim().Length > 0) return null;
        for (var end = text.LastIndexOf('}'); end > start; end = text.LastIndexOf('}', end - 1))
        {
            try
            {
                using var doc = JsonDocument.Parse(text[start..(end + 1)]);
                if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc.RootElement.GetRawText();
            }
            catch (JsonException) { }
        }
        return null;
    }

    [GeneratedRegex(@"^[A-Z][A-Z ,']{2,}$")]
    private static partial Regex HeadingLine();

    [GeneratedRegex(@"(?<label>\[M\d+\])[^\n\[]*?(?<cm>\d+(?:\.\d+)?) cM")]
    private static partial Regex MemberCm();
}
