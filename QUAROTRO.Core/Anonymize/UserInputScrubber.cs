using System.Text;
using QUAROTRO.Core.Gdat;

namespace QUAROTRO.Core.Anonymize;

/// <summary>
/// Scrubs user-typed text before it leaves. A leaked name might
/// originate in a user prompt and must be caught here. Unlike
/// <see cref="NameDictionary.FindLeak"/>, which only reports a leak, this
/// pass rewrites the text in place:
/// <list type="bullet">
/// <item>Up to four consecutive words that normalize to a known person's
/// full name (case-insensitive) are replaced by that person's token. When
/// several persons share the name, the substitution is flagged as
/// ambiguous.</item>
/// <item>A single capitalized word that is a known family name becomes a
/// surname token. Sentence-opening words, domain stopwords (DNA,
/// chromosome, ...) and acronyms are exempted to keep false positives
/// down.</item>
/// <item>A name the user picked from the suggestions (a <see cref="NameMention"/>) becomes
/// its token.</item>
/// <item>Capitalized words that are close to a known person's name but not exactly it (a
/// nickname, a slip) become a typed-name token that resolve_person reads back.</item>
/// </list>
/// </summary>
public sealed class UserInputScrubber
{
    private readonly NameDictionary _dictionary;
    private readonly PersonIndex _persons;
    private readonly Anonymizer _anonymizer;
    private readonly NameMatcher _matcher;

    public UserInputScrubber(NameDictionary dictionary, PersonIndex persons, Anonymizer anonymizer, NameMatcher matcher)
    {
        _dictionary = dictionary;
        _persons = persons;
        _anonymizer = anonymizer;
        _matcher = matcher;
    }

    public (string Text, IReadOnlyList<ScrubSubstitution> Substitutions) Scrub(string text,
        IReadOnlyList<NameMention>? mentions = null)
    {
        // Null or blank input comes back unchanged with no substitutions.
        if (string.IsNullOrWhiteSpace(text)) return (text, Array.Empty<ScrubSubstitution>());

        var substitutions = new List<ScrubSubstitution>();
        // 0. Picked mentions, longest first so "@Ann (2)" is not cut by "@Ann".
        foreach (var mention in (mentions ?? []).OrderByDescending(m => m.Text.Length))
        {
            if (mention.Text.Length == 0 || !text.Contains(mention.Text, StringComparison.Ordinal)) continue;
            text = text.Replace(mention.Text, mention.Token, StringComparison.Ordinal);
            substitutions.Add(new ScrubSubstitution(mention.Text, mention.Token, false, ResolvedName: mention.Name, Picked: true));
        }

        var words = NameDictionary.Tokenize(text);
        var result = new StringBuilder();
        // End of the text already copied or replaced. Matches are found left to right and never
        // overlap, so Emit only moves this forward.
        int consumedUpTo = 0;

        int i = 0;
        while (i < words.Count)
        {
            bool matched = false;
            int maxLength = Math.Min(4, words.Count - i);

            // Longest window first, so "John Smith Jr" is replaced as one name before "John Smith"
            // is tried.
            for (int length = maxLength; length >= 1 && !matched; length--)
            {
                string ngram = string.Join(' ', words.Skip(i).Take(length).Select(w => w.Normalized));
                int matchStart = words[i].Start;
                // The span runs from the first word's start to the last word's end, so punctuation
                // between the words, like the comma in "John, Smith", is replaced along with them.
                int matchEnd = words[i + length - 1].Start + words[i + length - 1].Length;

                // 1. Whole known person name (case-insensitive).
                if (length >= 2 || ngram.Length >= 4)
                {
                    var ids = _dictionary.FindPersonsByFullName(ngram);
                    if (ids is not null && ids.Count > 0)
                    {
                        // Prefers a person found in the index and not marked as a tree ancestor.
                        // Ancestors and ids missing from the index sort last, and OrderBy is
                        // stable, so ties keep insertion order.
                        var best = ids.OrderBy(id => _persons.Find(id)?.IsTreeAncestor == false ? 0 : 1).First();
                        string token = _anonymizer.PersonToken(best);
                        Emit(text, result, ref consumedUpTo, matchStart, matchEnd, token);
                        // Records the original spelling. More than one id flags the name as
                        // ambiguous, though only one token is written.
                        substitutions.Add(new ScrubSubstitution(text.Substring(matchStart, matchEnd - matchStart), token, ids.Count > 1));
                        i += length;
                        matched = true;
                        break;
                    }
                }

                // 1b. A typed name close to a known person's but not an exact known name.
                if (!matched && length >= 2 && IsTypedName(text, words, i, length)
                    && _matcher.Find(ngram).Any(m => m.IsClose))
                {
                    string original = text.Substring(matchStart, matchEnd - matchStart);
                    string token = _anonymizer.TypedNameToken(original);
                    var single = _matcher.SingleClose(ngram);
                    Emit(text, result, ref consumedUpTo, matchStart, matchEnd, token);
                    substitutions.Add(new ScrubSubstitution(original, token, false,
                        ResolvedName: single is null ? null : _persons.Find(single.PersonId)?.Name,
                        Unresolved: single is null));
                    i += length;
                    matched = true;
                    break;
                }

                // 2. Known family-name token (e.g. "kirk", "jackson").
                if (!matched && length == 1 && char.IsUpper(text[matchStart])
                    && !IsSentenceStart(text, matchStart) && !IsDomainStopword(ngram))
                {
                    if (!IsAcronym(text, matchStart, words[i].Length) && _dictionary.IsKnownSurname(ngram))
                    {
                        string token = _anonymizer.SurnameToken(text.Substring(matchStart, matchEnd - matchStart));
                        // Only a token starting with '[' is written; any other result leaves the
                        // word in place.
                        if (token is not null && token.StartsWith('['))
                        {
                            Emit(text, result, ref consumedUpTo, matchStart, matchEnd, token);
                            substitutions.Add(new ScrubSubstitution(text.Substring(matchStart, matchEnd - matchStart), token, false));
                            i += length;
                            matched = true;
                            break;
                        }
                    }
                }
            }

            if (!matched) i++;
        }

        // Copies whatever follows the last replacement, or the whole text when nothing matched.
        result.Append(text.Substring(consumedUpTo));
        return (result.ToString(), substitutions);
    }

    private static bool IsDomainStopword(string normalized) => DomainStopwords.Contains(normalized);

    /// <summary>Every word of the window is capitalized, and none is a stopword or an acronym.</summary>
    private static bool IsTypedName(string text, List<NameDictionary.Word> words, int start, int length) =>
        words.Skip(start).Take(length).All(w => char.IsUpper(text[w.Start]) && !IsDomainStopword(w.Normalized)
                                                && !IsAcronym(text, w.Start, w.Length));

    private static bool IsAcronym(string text, int start, int length)
    {
        // Single letters never count and digits are ignored: "DNA" and "X2" are acronyms, "Smith"
        // is not.
        if (length < 2) return false;
        return text.Skip(start).Take(length).All(c => !char.IsLetter(c) || char.IsUpper(c));
    }

    private static bool IsSentenceStart(string text, int wordStart)
    {
        // Walks back over spaces and opening quotes or brackets. The start of the text, or a
        // preceding . ! ? : or ;, counts as a sentence start, so "Smith said" at the very
        // beginning is not replaced.
        for (int i = wordStart - 1; i >= 0; i--)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c) || c is '"' or '\'' or '(' or '[') continue;
            return c is '.' or '!' or '?' or ':' or ';';
        }
        return true;
    }

    private static void Emit(string text, StringBuilder result, ref int consumedUpTo, int start, int end, string token)
    {
        result.Append(text, consumedUpTo, start - consumedUpTo);
        result.Append(token);
        consumedUpTo = end;
    }

    // Common English words and this domain's own vocabulary that happen to be
    // Capitalized at the start of a question or title-cased fragment ("Who",
    // "What", "DNA", "Cousin", "Chromosome") and should never be treated as a
    // leaked name fragment. Kept small and domain-specific on purpose: a
    // generic stopword list would also have to include common surnames/words
    // that genuinely appear as GDAT name components.
    private static readonly HashSet<string> DomainStopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        "dna", "cm", "snp", "snps", "match", "matches", "segment", "segments",
        "chromosome", "cousin", "ancestor", "ancestors", "tree", "trees", "line",
        "side", "kit", "profile", "shared", "share", "who", "what", "which", "how",
        "why", "when", "where",
    };
}
