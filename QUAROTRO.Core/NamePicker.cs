using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Gdat;

namespace QUAROTRO.Core;

/// <summary>One row of the "@" autocomplete: a match candidate or a tree person.</summary>
public sealed record NameSuggestion(bool IsTreePerson, string Name, string Detail, long? PersonId, long? BirthYear)
{
    public string MentionText { get; init; } = string.Empty;

    public string Kind => IsTreePerson ? "In trees" : "Match";
}

/// <summary>
/// Backs the composer's "@" autocomplete. One dropdown holds two groups: match candidates
/// from the loaded research, and people in the trees. Selecting a row produces the mention
/// that goes into the message AND the token that represents the real name.
/// </summary>
public sealed class NamePicker
{
    private readonly QuarotroSession _session;

    public NamePicker(QuarotroSession session)
    {
        _session = session;
    }

    /// <summary>
    /// Suggestions across both groups. Match candidates (ranked by shared cM) come first;
    /// tree people follow.
    /// </summary>
    public async Task<IReadOnlyList<NameSuggestion>> SuggestAsync(
        string partial, int perGroup = 6, CancellationToken ct = default)
    {
        partial = partial.Trim();
        // Input shorter than two characters after trimming returns nothing and makes no store
        // calls.
        if (partial.Length < 2) return Array.Empty<NameSuggestion>();

        var scored = new List<(NameSuggestion Suggestion, double DnaShared)>();
        // Up to 40 candidates are scored. The list is cut to perGroup only after sorting by shared
        // cM.
        foreach (var id in _session.Matcher.Suggest(partial, 40))
        {
            ct.ThrowIfCancellationRequested();
            var person = _session.Persons.Find(id);
            if (person?.Name == null) continue;

            var profiles = await _session.Store.GetMatchProfilesAsync(id, ct).ConfigureAwait(false);
            // With no match profiles, this is the default tuple: label is null and match is not
            // read below.
            var (_, label, match) = profiles.OrderByDescending(p => p.Match.DnaShared ?? 0).FirstOrDefault();
            var source = label == null ? null : SourceName(match.DataSource);

            var detail = label != null
                ? $"{match.DnaShared ?? 0:0.#} cM · {source}"
                : (person.IsTreeAncestor ? "in a tree" : "one of your kits");

            scored.Add((new NameSuggestion(IsTreePerson: false, person.Name, detail, PersonId: id,
                    BirthYear: person.BirthYear)
                { MentionText = source != null ? $"@{person.Name} ({source})" : $"@{person.Name}" },
                label != null ? match.DnaShared ?? 0 : -1));
        }

        var matches = scored.OrderByDescending(m => m.DnaShared).Take(perGroup).Select(m => m.Suggestion).ToList();

        // Tree people are appended after the matches. Each group is capped at perGroup, so there
        // are at most 2 × perGroup rows.
        foreach (var tp in await _session.Store.SuggestTreePeopleAsync(partial, perGroup, ct).ConfigureAwait(false))
        {
            var detail = $"{(tp.BirthYear is { } y ? $"b. {y}" : "birth year unknown")} · " +
                         $"in {tp.TreeCount:N0} {(tp.TreeCount == 1 ? "tree" : "trees")}";
            matches.Add(new NameSuggestion(IsTreePerson: true, tp.Name, detail, PersonId: null,
                    BirthYear: tp.BirthYear)
                { MentionText = tp.BirthYear is { } by ? $"@{tp.Name} (b. {by})" : $"@{tp.Name}" });
        }

        return matches;
    }

    /// <summary>
    /// Turns a picked suggestion into the mention to insert + the token that represents the
    /// real name. Tree people get a tree-person token; match candidates get their person token.
    /// </summary>
    public NameMention Pick(NameSuggestion suggestion)
    {
        // A match suggestion without a PersonId falls through to a tree-person token.
        string token = suggestion is { IsTreePerson: false, PersonId: { } pid }
            ? _session.Anonymizer.PersonToken(pid)
            : _session.Anonymizer.TreePersonToken(suggestion.Name, suggestion.BirthYear);
        return new NameMention(suggestion.MentionText, token, suggestion.Name);
    }

    /// <summary>
    /// Collision rule: when another mention with a different token already uses the picked
    /// mention text, " (2)", " (3)", … is appended (inside a closing parenthesis if the text
    /// ends with one) until the text is unique.
    /// </summary>
    public static NameMention Distinct(NameMention pick, IEnumerable<NameMention> existing)
    {
        // Mentions with the same token don't count as taken, so picking the same person again
        // keeps the same text.
        var taken = existing.Where(m => m.Token != pick.Token).Select(m => m.Text)
            .ToHashSet(StringComparer.Ordinal);
        if (!taken.Contains(pick.Text)) return pick;
        for (int n = 2; ; n++)
        {
            // "@Ann (b. 1900)" becomes "@Ann (b. 1900 2)", and "@Ann" becomes "@Ann (2)". The loop
            // ends because the taken set is finite.
            var candidate = pick.Text.EndsWith(')')
                ? pick.Text[..^1] + $" {n})"
                : $"{pick.Text} ({n})";
            if (!taken.Contains(candidate)) return pick with { Text = candidate };
        }
    }

    private string? SourceName(long? code) => code.HasValue
        ? _session.Tools.Context.Sources.GetValueOrDefault((int)code.Value)
        : null;
}
