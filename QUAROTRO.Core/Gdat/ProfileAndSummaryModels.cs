using System.Linq;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// A profile row from the database.
/// </summary>
public sealed record ProfileInfo(
    long Id,
    string Name,
    long? PersonId,
    int? Source = null,
    string? StableKey = null);

/// <summary>Row counts for the database.</summary>
public sealed record DbSummary(
    long ProfileCount,
    long TesterCount,
    long TreeAncestorCount,
    long MatchListRowCount,
    long SegmentMatchCount,
    long IcwCount,
    long TreeRowCount);
