using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Core.Privacy;

/// <summary>
/// Last-line defense against anonymizer bugs: a scan over strings bound for a remote
/// provider, checking that no protected name leaks through.
///
/// Throwing is deliberately louder than warning — a caught exception is a fixable bug, a silent
/// one is a published disclosure. Warn-only mode reports a leak without blocking.
/// </summary>
public sealed class OutboundGuard
{
    public OutboundGuard(NameDictionary dictionary)
    {
        _dictionary = dictionary;
        Enabled = true; // default safe; callers may flip
    }

    /// <summary>When true, scan on every outbound send.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// When true, a leak fires <see cref="LeakDetected"/> but does NOT throw.
    /// Leave false; a leak is a bug, and warnings get ignored.
    /// </summary>
    public bool WarnOnly { get; set; }

    /// <summary>Fired with the leaked string and the scan-site label when a potential leak is found.</summary>
    public event Action<string, string>? LeakDetected;

    /// <summary>
    /// Check <paramref name="text"/> for protected names. Throws if a leak is found and
    /// <see cref="WarnOnly"/> is false. <paramref name="context"/> labels the scan site in
    /// the exception message.
    /// </summary>
    public void Scan(string? text, string context)
    {
        // A disabled guard or an empty body skips the dictionary lookup entirely.
        if (!Enabled || string.IsNullOrEmpty(text)) return;
        var leak = _dictionary.FindLeak(text);
        if (leak is null) return;

        // The event fires before the throw, so subscribers see every leak in both modes.
        LeakDetected?.Invoke(leak, context);
        // In warn-only mode the leak is reported but the send continues.
        if (!WarnOnly) throw new PrivacyViolationException(leak, context);
    }

    private readonly NameDictionary _dictionary;
}

/// <summary>
/// Thrown when <see cref="OutboundGuard"/> detects a protected string in an
/// outbound payload.
/// </summary>
public sealed class PrivacyViolationException : Exception
{
    /// <summary>The protected string that was found in the outbound payload.</summary>
    public string MatchedValue { get; }

    /// <summary>The scan-site label.</summary>
    public string Context { get; }
}
