#nullable enable
using Dapper;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// A DNA match's profile row, flattened. It holds how close the DNA
/// relative is, what they share, and how they are related.
/// DataSource is where the row came from.
/// </summary>
public sealed record MatchRow(
    long RelativeId,
    string? Sex,
    double? DnaShared,
    double? LargestSegment,
    long? Segments,
    string? Relationship,
    string? Side,
    string? FamilyGroup,
    long? DataSource);

/// <summary>
/// An in-common-with (ICW) match: one row per cousin shared between a
/// match and the profile. MatchSource is the match's data source. Every
/// measure may be null.
/// </summary>
public sealed record IcwRow(
    long OtherRelativeId,
    long? MatchSource,
    double? SharedCm,
    long? NumSegments,
    double? LargestSegment);

/// <summary>
/// A shared match, with what the other relative shares with the profile
/// and what they share with the match.
/// </summary>
public sealed record SharedMatchRow(
    long OtherRelativeId,
    long? MatchSource,
    double? CmWithProfile,
    double? LargestWithProfile,
    long? SegmentsWithProfile,
    double? CmBetween,
    long? SegmentsBetween);
