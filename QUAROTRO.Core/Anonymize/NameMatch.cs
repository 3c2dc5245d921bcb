namespace QUAROTRO.Core.Anonymize;

/// <summary>How a searched name relates to a stored one, nearest first.</summary>
public enum NameMatchKind
{
    Exact,
    SameWords,
    Parts,
    Nickname,
    Prefix,
    Typo,
    SoundsAlike,
    InitialOnly,
}

/// <summary>One person a search could mean; ExtraWords counts name words the search left over.</summary>
public sealed record NameMatch(long PersonId, NameMatchKind Kind, int ExtraWords)
{
    /// <summary>Close enough to name the person: anything up to a single slip.</summary>
    public bool IsClose => Kind <= NameMatchKind.Typo;
}
