using System.Globalization;
using System.Text.RegularExpressions;

namespace QUAROTRO.Core.ClusterReview;

/// The short labels that stand in for real names in a review request, mapped back when the
/// prose comes home.
///
/// `For` hands out `[M1]`, `[M2]`, … in the order keys are first seen, and remembers the real
/// name behind each; `Restore` puts that name back wherever the model wrote a label.
public sealed partial class ReviewLabels
{
    // Both maps are ordinal: two keys that differ only in case are different groups and get
    // different labels. A counter cannot collide with anything, so a label is never shared.
    private readonly Dictionary<string, string> _byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by label, so Restore can look up the real name without searching.
    /// </summary>
    private readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);

    public string For(string key, string realName)
    {
        // A repeated key keeps its first label, and a different realName on that second call is
        // ignored.
        if (_byKey.TryGetValue(key, out var existing)) return existing;
        // Entries are never removed, so Count + 1 is always unused: the third new key gets "[M3]".
        var label = "[M" + (_byKey.Count + 1).ToString(CultureInfo.InvariantCulture) + "]";
        _byKey[key] = label;
        // A blank name maps the label to itself, so Restore leaves it as written.
        _names[label] = string.IsNullOrWhiteSpace(realName) ? label : realName.Trim();
        return label;
    }

    public int Count => _byKey.Count;

    /// <summary>
    /// The digits are rebuilt into the bracket form, so "M07" looks up "[M07]", finds nothing and
    /// stays as written.
    /// </summary>
    public string Restore(string text) => Label().Replace(text, m =>
        _names.TryGetValue("[M" + m.Groups["n"].Value + "]", out var n) ? n : m.Value);

    // With the brackets (`[M7]`) and bare (`M7`), as the model writes it either way. The bare
    // form must not sit inside a word or a bracket, so `AM7` and `M7b` survive intact. A
    // document or person ID that happens to be `M` + digits can still be taken for a label.
    [GeneratedRegex(@"\[M(?<n>\d+)\]|(?<![\w\[])M(?<n>\d+)(?![\w\]])")]
    private static partial Regex Label();
}
