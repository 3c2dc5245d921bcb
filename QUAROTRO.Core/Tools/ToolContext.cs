using System.Text.RegularExpressions;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Gdat;

namespace QUAROTRO.Core.Tools;

/// <summary>
/// Shared context handed to every tool. The privacy vocabulary is one boundary deep:
/// • TokenSpace.Surname tokens resolve to real family names ONLY through Map.TryGetReal
///   (the deanonymization question). ResolveSurname() is the one path
///   that goes the other way, so downstream code never has to touch Map directly.
/// • TokenSpace.Ancestor / TokenSpace.Match tokens resolve to GDAT ids ONLY through this
///   class (ResolvePersonId), against the person index.
/// </summary>
public sealed partial class ToolContext
{
    public required IQuarotroStore Store { get; init; }

    public required PersonIndex Persons { get; init; }

    public required Anonymizer Anonymizer { get; init; }
    public required PseudonymMap Map { get; init; }
    public required RedactionPolicy Policy { get; init; }
    public required NameMatcher Matcher { get; init; }

    /// <summary>The store's profiles, as read when the session opened.</summary>
    public IReadOnlyList<ProfileInfo> Profiles { get; init; } = [];

    /// <summary>In real-names mode the tools send names instead of tokens, so names are read back too.</summary>
    private bool NamesAreReal => Policy.Mode == AnonymizationMode.RealNames;

    /// <summary>Source code → display name.</summary>
    public required IReadOnlyDictionary<int, string> Sources { get; init; }

    /// <summary>Display name for a source code; null when unknown/absent.</summary>
    public string? SourceName(long? code) =>
        code.HasValue && Sources.TryGetValue((int)code.Value, out var name) ? name : null;

    /// <summary>Source code for a display name (ci); null when the name is null. Throws on unknown.</summary>
    public int? SourceCode(string? name)
    {
        if (name is null) return null;
        foreach (var (code, n) in Sources)
            if (n.Equals(name, StringComparison.OrdinalIgnoreCase)) return code;
        throw new ToolArgumentException(
            $"unknown source '{name}'; valid sources: {string.Join(", ", Sources.Values)}");
    }

    /// <summary>
    /// Resolve a person token to the GDAT Person.Id, via its canonical identity
    /// (guid:xmlid or id:pk). Throws ToolArgumentException for unknown/malformed tokens.
    /// </summary>
    public long ResolvePersonId(string token)
    {
        if (Map.TryGetIdentity(token) is not (TokenSpace.Ancestor or TokenSpace.Match, var ident))
            return NamesAreReal && PersonIdByName(token) is { } named ? named : throw new ToolArgumentException(
                $"'{token}' is not a known person token. Use resolve_person to find the right [M…]/[A…] token.");

        PersonIdentity? person =
            ident.StartsWith("guid:", StringComparison.Ordinal)
                ? Persons.FindByGuid(ident[5..])
                : ident.StartsWith("id:", StringComparison.Ordinal) && long.TryParse(ident[3..], out var pid)
                    ? Persons.Find(pid)
                    : null;

        if (person is null)
            throw new ToolArgumentException($"person for token '{token}' no longer exists in this database");
        return person.Id;
    }

    /// <summary>Resolve a [P…] profile token to its profile id.</summary>
    public long ResolveProfileId(string token)
    {
        if (Map.TryGetIdentity(token) is not (TokenSpace.Profile, var ident))
            return NamesAreReal && Profiles.FirstOrDefault(p => string.Equals(p.Name, token.Trim(), StringComparison.OrdinalIgnoreCase)) is { } named
                ? named.Id
                : throw new ToolArgumentException(
                $"'{token}' is not a known profile token. Call list_profiles first.");
        if (ident.StartsWith("profile:", StringComparison.Ordinal)
            && long.TryParse(ident[8..], out var pid))
            return pid;
        throw new ToolArgumentException($"profile token '{token}' cannot be resolved");
    }

    /// <summary>Profile id → the id of its linked tree person.</summary>
    public async Task<long> ResolveProfilePersonIdAsync(long profileId, CancellationToken ct)
    {
        var profile = (await Store.GetProfilesAsync(ct)).FirstOrDefault(p => p.Id == profileId)
            ?? throw new ToolArgumentException("profile not found");
        return profile.PersonId
            ?? throw new ToolArgumentException("this profile has no linked person; segment data unavailable");
    }

    /// <summary>
    /// An [A…] token → the name (lower-cased, as the store's search takes it) and the birth year
    /// where one is known: a picker token (Anonymizer.TreePersonToken) from its key, a tree-row
    /// token ("ahn:owner:sosa", "ahnname:given|surname|year") from its real value and the year its
    /// key ends in, a Person-row ancestor from that person; null for any other token.
    /// </summary>
    public (string Name, long? BirthYear)? ResolveTreePerson(string token)
    {
        if (Map.TryGetIdentity(token) is not (TokenSpace.Ancestor, var ident))
            return NamesAreReal && TreePersonText().Match(token) is { Success: true } m
                ? (m.Groups["name"].Value.Trim().ToLowerInvariant(), m.Groups["year"].Success ? long.Parse(m.Groups["year"].Value) : null)
                : null;
        if (ident.StartsWith("guid:", StringComparison.Ordinal) || ident.StartsWith("id:", StringComparison.Ordinal))
            return Persons.Find(ResolvePersonId(token)) is { Name: { } name } person ? (name.ToLowerInvariant(), person.BirthYear) : null;
        var bar = ident.LastIndexOf('|');
        return (ident.StartsWith(Anonymizer.TreePersonKeyPrefix, StringComparison.Ordinal)
                ? ident[Anonymizer.TreePersonKeyPrefix.Length..bar]
                : Map.TryGetReal(token)!.Trim().ToLowerInvariant(),
            bar >= 0 && long.TryParse(ident[(bar + 1)..], out var year) ? year : null);
    }

    /// <summary>The person a real name names; null when nobody has it, an error when several do.</summary>
    private long? PersonIdByName(string name)
    {
        var ids = Persons.All.Where(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Id).ToList();
        if (ids.Count > 1)
            throw new ToolArgumentException($"several people are named '{name}'; they cannot be told apart by name");
        return ids.Count == 1 ? ids[0] : null;
    }

    /// <summary>A tree person as TreePersonToken writes one in real-names mode: "Name (b. 1850)".</summary>
    [GeneratedRegex(@"^(?<name>.+?)(?: \(b\. (?<year>\d+)\))?$")]
    private static partial Regex TreePersonText();

    /// <summary>
    /// IN: a surname token or name → the real family name (tools pass it to store queries).
    /// Anything that is not a surname token passes through unchanged so failures name the user's own input.
    /// </summary>
    public string ResolveSurname(string surnameOrToken) =>
        Map.TryGetIdentity(surnameOrToken) is (TokenSpace.Surname, _)
            ? Map.TryGetReal(surnameOrToken) ?? surnameOrToken
            : surnameOrToken;
}
