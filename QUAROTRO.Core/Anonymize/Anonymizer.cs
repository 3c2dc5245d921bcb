using QUAROTRO.Core.Gdat;

namespace QUAROTRO.Core.Anonymize;

/// The single egress choke point for runtime text. The tools build their results through it,
/// and nothing else is ever allowed to put a name in an answer.
public sealed class Anonymizer
{
    public Anonymizer(PseudonymMap map, PersonIndex persons, RedactionPolicy policy)
    {
        Map = map;
        Persons = persons;
        Policy = policy;
        // Starts empty; an init assignment replaces it, and ProfileIdFor then reads the bare
        // profile: form only while it stays empty.
        ProfileKeys = new Dictionary<long, string>();
    }

    public const string ProfileKeyPrefix = "profilekey:";

    public const string TreePersonKeyPrefix = "treeperson:";

    public RedactionPolicy Policy { get; }

    public PseudonymMap Map { get; }

    /// True for the owner's own machine, where the privacy exit is deliberately open. One place
    /// decides this — every anonymizing entry point delegates here, so a second opinion about the
    /// threshold cannot exist.
    private bool Passthrough => Policy.Mode == AnonymizationMode.RealNames;
    private PersonIndex Persons { get; }

    /// Token for a DNA-tested person or a tree ancestor, keyed by the person's guid when there is
    /// one and by the id otherwise.
    public string PersonToken(long personId)
    {
        var identity = Persons.Find(personId);
        // An unknown id gives a placeholder carrying only the id, in every mode.
        if (identity is null) return $"[unknown person {personId}]";
        if (Passthrough) return identity.Name ?? $"person {personId}";

        // Ancestors and test subjects are tokenized in separate spaces.
        var space = identity.IsTreeAncestor ? TokenSpace.Ancestor : TokenSpace.Match;
        // The guid comes first, so a person with one is keyed by it even when an id also exists.
        var identityKey = identity.PersonGuid is not null ? $"guid:{identity.PersonGuid}" : $"id:{identity.Id}";
        return Bracket(Map.GetOrMint(space, identityKey, identity.Name ?? $"person {personId}"));
    }

    /// Profile column id → profilekey-N for the identity join.
    public IReadOnlyDictionary<long, string> ProfileKeys { get; init; }

    /// Token for a profile, keyed by its profilekey-N when there is one and by the id otherwise.
    public string ProfileToken(long profileId, string? profileName)
    {
        if (Passthrough) return profileName ?? $"profile {profileId}";
        // Example: profile 42 with key "7" becomes "profilekey:7"; without a key it is
        // "profile:42".
        var identityKey = ProfileKeys.TryGetValue(profileId, out var n)
            ? $"{ProfileKeyPrefix}{n}" : $"profile:{profileId}";
        return Bracket(Map.GetOrMint(TokenSpace.Profile, identityKey, profileName ?? $"profile {profileId}"));
    }

    /// Reverse of ProfileToken's identity key: a profilekey-N is looked up in ProfileKeys, and the
    /// bare `profile:` form is only read when no keys are loaded.
    public long? ProfileIdFor(string identityKey)
    {
        // A linear scan of ProfileKeys; the first matching id wins.
        if (identityKey.StartsWith(ProfileKeyPrefix, StringComparison.Ordinal))
        {
            var needle = identityKey[ProfileKeyPrefix.Length..];
            foreach (var (id, n) in ProfileKeys)
                if (n == needle) return id;
        }
        else if (ProfileKeys.Count == 0 && identityKey.StartsWith("profile:", StringComparison.Ordinal))
        {
            // 8 is the length of "profile:".
            if (long.TryParse(identityKey[8..], out var id)) return id;
        }
        return null;
    }

    /// Surname token, normalized for case and spacing. Sent as written in real-names mode or
    /// under a relaxed policy.
    public string? SurnameToken(string? surname)
    {
        if (string.IsNullOrWhiteSpace(surname)) return null;
        if (Passthrough || Policy.Level == RedactionLevel.Relaxed) return surname.Trim();
        return Bracket(Map.GetOrMint(TokenSpace.Surname, Normalize(surname), surname.Trim()));
    }

    /// Place token. A place can reveal a family location, so it is tokenized unless the policy is
    /// relaxed, and the same place always gets the same token.
    public string? PlaceToken(string? place)
    {
        if (string.IsNullOrWhiteSpace(place)) return null;
        if (Passthrough || Policy.Level == RedactionLevel.Relaxed) return place.Trim();
        return Bracket(Map.GetOrMint(TokenSpace.Place, Normalize(place), place.Trim()));
    }

    /// Group token for ethnicity grouping; only real-names mode sends the group name as written.
    public string? GroupToken(string? groupName)
    {
        // Unlike surnames and places, a relaxed policy does not send group names as written.
        if (string.IsNullOrWhiteSpace(groupName)) return null;
        if (Passthrough) return groupName.Trim();
        return Bracket(Map.GetOrMint(TokenSpace.Group, Normalize(groupName), groupName.Trim()));
    }

    /// The name a tester typed, normalized for case and spacing before tokenizing, so spellings
    /// that differ only in those map to one token.
    public string TypedNameToken(string typed)
    {
        // There is no blank check here; null input throws.
        if (Passthrough) return typed.Trim();
        return Bracket(Map.GetOrMint(TokenSpace.TypedName, Normalize(typed), typed.Trim()));
    }

    /// Ancestor token, disambiguated by birth year. The key is the lower-cased name and the birth
    /// year, so the same ancestor gets the same token across runs.
    public string TreePersonToken(string name, long? birthYear)
    {
        var display = birthYear is long y ? $"{name.Trim()} (b. {y})" : name.Trim();
        if (Passthrough) return display;
        // Only lower-cased, not space-collapsed like Normalize, so "Anna  Berg" and "Anna Berg"
        // are different keys. Example: "Anna Berg", 1850 gives "treeperson:anna berg|1850"; with
        // no year it gives "treeperson:anna berg|".
        var identityKey = $"{TreePersonKeyPrefix}{name.Trim().ToLowerInvariant()}|{birthYear}";
        return Bracket(Map.GetOrMint(TokenSpace.Ancestor, identityKey, display));
    }

    /// A comma- or semicolon-separated surname list, each surname tokenized like SurnameToken and
    /// joined with ", ".
    public string? SurnameListTokens(string? surnameList)
    {
        if (string.IsNullOrWhiteSpace(surnameList)) return null;
        // Empty entries are dropped and nulls filtered, so ", ;" yields an empty string rather
        // than null.
        var tokens = surnameList
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(SurnameToken)
            .Where(t => t is not null);
        return string.Join(", ", tokens);
    }

    /// Free-text note. Withheld unless real-names mode or SendFreeText, because a note can carry
    /// names or places that tokenizing cannot reach.
    public string? FreeText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Returned untrimmed, unlike the tokenized kinds.
        if (Passthrough || Policy.SendFreeText) return text;
        return RedactionPolicy.WithheldText;
    }

    private static string Bracket(string token) => $"[{token}]";

    /// <summary>
    /// Only spaces are collapsed: "  van  der Berg " becomes "VAN DER BERG", while a tab stays part
    /// of a word.
    /// </summary>
    private static string Normalize(string value) =>
        string.Join(' ', value.Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
