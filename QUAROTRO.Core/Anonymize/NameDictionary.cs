using System.Text;
using QUAROTRO.Core.Gdat;

namespace QUAROTRO.Core.Anonymize;

/// <summary>
/// Case-insensitive multi-word matcher over a set of known names. Holds
/// exact person names (with pointers back to the PersonIndex), exact group
/// and place names, family-name tokens (surname fragments only, for the
/// "surname-only token" pass), and searches raw text for any
/// of them with word-boundary awareness.
/// </summary>
public sealed class NameDictionary
{
    private readonly HashSet<string> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<long>> _fullNameToPersonIds = new();
    private readonly HashSet<string> _surnames = new(StringComparer.Ordinal);
    /// <summary>
    /// Longest entry in words; FindLeak never tries a window wider than this. It stays 1 until a
    /// multi-word entry is added.
    /// </summary>
    private int _maxWords = 1;

    public int Count => _entries.Count;

    /// <summary>
    /// Looks for any known name (single or multi-word) as a whole-word,
    /// case-insensitive substring of <paramref name="text"/>. Returns the
    /// normalized (lowercase, single-spaced) matched text, or null when no
    /// known name appears.
    /// </summary>
    public string? FindLeak(string text)
    {
        List<Word> words = Tokenize(text);

        for (int i = 0; i < words.Count; i++)
        {
            // Words are rejoined with single spaces, so punctuation between them is ignored:
            // "John, Smith" in the text matches the entry "john smith".
            var candidate = new StringBuilder();
            // The phrase grows one word at a time from each start, so the earliest, then shortest,
            // entry wins. With "john smith" and "john smith jr" both known, "John Smith Jr"
            // reports "john smith".
            for (int n = 0; n < _maxWords && i + n < words.Count; n++)
            {
                if (n > 0) candidate.Append(' ');
                candidate.Append(words[i + n].Normalized);
                string phrase = candidate.ToString();
                if (_entries.Contains(phrase))
                {
                    return phrase;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Person ids whose name normalizes to exactly <paramref name="name"/>
    /// (case-insensitive), or null when no person has that name. More than
    /// one id means the name is genuinely ambiguous in this tree - the
    /// anonymizer reports the collision rather than silently collapsing
    /// both into one placeholder.
    /// </summary>
    public IReadOnlyList<long>? FindPersonsByFullName(string name) =>
        _fullNameToPersonIds.GetValueOrDefault(NormalizeKey(name));

    /// <summary>True when <paramref name="word"/> is a known family-name token.</summary>
    public bool IsKnownSurname(string word) => _surnames.Contains(NormalizeKey(word));

    public void AddEntry(string value)
    {
        string normalized = NormalizeKey(value);
        // Anything under four normalized characters, such as "Al", is never stored.
        if (normalized.Length < 4) return;

        // Short single-word entries (place names like "york", "kirk") are
        // mostly ordinary English words; only multi-word, digit- or
        // at-bearing, or long (16+ characters) entries are specific enough
        // to be reported as leaks.
        bool distinctive = normalized.Contains(' ') || normalized.Contains('@') || normalized.Any(char.IsDigit) || normalized.Length >= 16;
        if (!distinctive) return;

        _entries.Add(normalized);
        // Word count is spaces plus one, which holds because keys are single-spaced: "new york
        // city" gives 3.
        _maxWords = Math.Max(_maxWords, normalized.Count(c => c == ' ') + 1);
    }

    public void AddFullName(string name, long personId)
    {
        string normalized = NormalizeKey(name);
        // Names under four normalized characters get no entry, so FindPersonsByFullName returns
        // null for them.
        if (normalized.Length < 4) return;

        if (!_fullNameToPersonIds.TryGetValue(normalized, out var ids))
        {
            _fullNameToPersonIds[normalized] = ids = new List<long>();
        }
        // Adding the same person again keeps one id, so only distinct persons make a name
        // ambiguous.
        if (!ids.Contains(personId)) ids.Add(personId);
    }

    /// <summary>A place as the trees write it ("Town, County, State"); kept whole, like any entry.</summary>
    public void AddPlace(string? place) => AddEntry(place ?? string.Empty);

    /// <summary>Every known full name (normalized) with the person it names, once per person.</summary>
    public IEnumerable<(string Name, long PersonId)> FullNames =>
        _fullNameToPersonIds.SelectMany(kv => kv.Value.Select(id => (kv.Key, id)));

    /// <summary>
    /// Drops every entry that <paramref name="text"/> contains as whole words, so text that must
    /// go out as it is (the fixed prompt and tool schemas) is never reported as a leak.
    /// </summary>
    public void RemoveEntriesFoundIn(string text)
    {
        while (FindLeak(text) is { } found) _entries.Remove(found);
    }

    public void AddSurname(string surname)
    {
        string normalized = NormalizeKey(surname);
        // The bar is lower than for full names, so three-letter family names like "lee" are kept.
        if (normalized.Length < 3) return;
        _surnames.Add(normalized);
    }

    private static string NormalizeKey(string value)
    {
        // Keys go through Tokenize so that stored names and scanned text split and lowercase the
        // same way: "O'Brien,  Mary" becomes "o'brien mary".
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var words = Tokenize(value);
        return string.Join(' ', words.Select(w => w.Normalized));
    }

    /// <summary>
    /// Pure function so the matcher's tokenizer is unit-testable without a
    /// built dictionary. Lowercases, strips edge punctuation, and records
    /// each word's character offset in the original text so
    /// <see cref="UserInputScrubber"/> can rewrite the text in place.
    /// Internal punctuation that is meaningful to either side of a match
    /// (apostrophes, email/URL characters) is kept on the word itself.
    /// </summary>
    internal static List<Word> Tokenize(string text)
    {
        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '\'' or '-' or '.' or '@' or '_' or '+';

        var words = new List<Word>();
        int i = 0;
        while (i < text.Length)
        {
            if (!IsWordChar(text[i]))
            {
                i++;
                continue;
            }

            int start = i;
            while (i < text.Length && IsWordChar(text[i])) i++;

            // Each run is cut back to its first and last letter or digit. "(Smith-Jones)." yields
            // "smith-jones" with Start at the S, and a run of only punctuation such as "--" yields
            // no word.
            var (trimStart, trimLength) = TrimToAlphanumeric(text, start, i - start);
            if (trimLength > 0)
            {
                words.Add(new Word(text.Substring(trimStart, trimLength).ToLowerInvariant(), trimStart, trimLength));
            }
        }

        return words;
    }

    internal static (int start, int length) TrimToAlphanumeric(string text, int start, int length)
    {
        // Returns length 0 when the span holds no letter or digit.
        while (length > 0 && !char.IsLetterOrDigit(text[start])) { start++; length--; }
        while (length > 0 && !char.IsLetterOrDigit(text[start + length - 1])) length--;
        return (start, length);
    }

    internal readonly record struct Word(string Normalized, int Start, int Length);
}
