namespace QUAROTRO.Core.Gdat;

/// <summary>One ancestor-hub with its aggregate stats.</summary>
public sealed record HubRow(
    long HubId,
    long AncestorPersonId,
    string Provider,
    long? MemberCount,
    long? MinGeneration,
    double? TopSharedCm);

/// <summary>One person enumerated inside a hub, with the ancestor that placed them there.</summary>
public sealed record HubMemberRow(
    long PersonId,
    long? ViaAncestorPersonId,
    long? Generation,
    double? SharedCm);

/// <summary>
/// One unique genealogical person considered as a match candidate.
/// </summary>
public sealed record PersonCandidateRow(
    long PersonId,
    string? Name,
    string? Sex,
    long? BirthYear,
    long? DeathYear,
    bool IsTreeAncestor,
    double? TopSharedCm);
