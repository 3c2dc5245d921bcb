using System.Collections.Generic;

namespace QUAROTRO.Core.ClusterReview;

/// <summary>
/// One match person in a cluster under review.
/// </summary>
public sealed record ClusterMember(
    string Key,
    string Name,
    double SharedCm,
    int? Segments = null,
    double? LongestCm = null,
    string? Side = null,
    int? TreeSize = null,
    bool TreePrivate = false);

/// <summary>
/// A shared-match link between two cluster members.
/// </summary>
public sealed record SharedMatchLink(string KeyA, string KeyB, double? SharedCm);

/// <summary>
/// A DNA segment a cluster member shares, by chromosome and position.
/// </summary>
public sealed record ClusterSegment(
    string MemberKey,
    int Chromosome,
    double Start,
    double End,
    double Cm);

/// <summary>
/// A candidate common ancestor of a cluster, with the generation it sits at for each member.
/// </summary>
public sealed record ClusterAncestor(
    string Name,
    string Years,
    string BirthPlace,
    bool IsMostRecent,
    IReadOnlyDictionary<string, int> GenerationsByMember);

/// <summary>
/// One person on a cluster member's own tree.
/// </summary>
public sealed record MemberTreePerson(
    string MemberKey,
    string Name,
    string Years,
    string BirthPlace,
    string DeathPlace,
    int Generation,
    long Number);
