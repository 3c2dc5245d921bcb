using System.Text.RegularExpressions;
using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Core.Privacy;

/// <summary>
/// Defense in depth for cloud mode: scans outbound payloads for known living-person
/// names and refuses to let them through.
/// </summary>
/// <remarks>
/// Database-derived names can reach the outbound wire indirectly: tool results the
/// assistant echoes into its next request verbatim, and the same content JSON-escaped
/// by an API such as Ancestry's GraphQL endpoint. Scans therefore run against the raw
/// text and again against the text with JSON escapes decoded.
/// </remarks>
public sealed class OutboundGuard
{
    /// <summary>One escape sequence per match, so a single left-to-right pass decodes
    /// sequences like \\n (literal backslash + n) correctly — a chained replace would
    /// decode that into a newline across its own output.</summary>
    private static readonly Regex JsonEscape = new(
        @"\\(u[0-9a-fA-F]{4}|[""\\/bfnrt])", RegexOptions.Compiled);

    private NameDictionary _dictionary;

    public OutboundGuard(NameDictionary dictionary)
    {
        _dictionary = dictionary;
        // Guarding is on from construction and must be switched off explicitly.
        Enabled = true;
    }

    public bool Enabled { get; set; }

    /// <summary>When true, a leak raises an alert via <see cref="LeakDetected"/>
    /// but allows the call through rather than aborting it. Off by default.</summary>
    public bool WarnOnly { get; set; }

    /// <summary>Raised (before any block) with the matched value and the send context.</summary>
    public event Action<string, string>? LeakDetected;

    /// <summary>Throws <see cref="PrivacyViolationException"/> if a known name is found,
    /// unless <see cref="WarnOnly"/> is set (then the hit alerts and the text is let
    /// through). No-op when disabled or the text is null/empty.</summary>
    public void Scan(string? text, string context)
    {
        if (!Enabled || string.IsNullOrEmpty(text))
            return;

        // Raw first; then unescape and scan again, at most four rounds, stopping once
        // the text no longer changes. Each round may surface a name exposed by the
        // previous round's unescape.
        string? match = null;
        var candidate = text;
        for (var round = 0; round < 4 && match is null; round++)
        {
            match = _dictionary.FindLeak(candidate);
            var next = JsonUnescape(candidate);
            // JsonUnescape returns the same instance when there is no backslash, so the reference
            // check exits cheaply. The value check stops once only unrecognised escapes remain.
            if (ReferenceEquals(next, candidate) || next == candidate)
                break;
            candidate = next;
        }
        if (match is null)
            return;

        // Handlers see the hit in WarnOnly mode too, and always before the exception is thrown.
        LeakDetected?.Invoke(match, context);
        if (WarnOnly)
            return;

        throw new PrivacyViolationException(match, context);
    }

    internal static string JsonUnescape(string text) =>
        text.IndexOf('\\') < 0
            ? text
            : JsonEscape.Replace(text, static m =>
            {
                var esc = m.Groups[1].Value;
                return esc[0] switch
                {
                    'u' => ((char)Convert.ToInt32(esc[1..], 16)).ToString(),
                    'b' or 'f' or 'n' or 'r' or 't' => " ", // structural whitespace → space
                    _ => esc // \" \\ \/ are just the char itself
                };
            });
}

/// <summary>
/// Both the message and MatchedValue carry the matched text itself.
/// </summary>
public sealed class PrivacyViolationException(string matchedValue, string context)
    : Exception($"Blocked outbound call: payload contained '{matchedValue}' ({context})")
{
    public string MatchedValue { get; } = matchedValue;
    public string Context { get; } = context;
}
