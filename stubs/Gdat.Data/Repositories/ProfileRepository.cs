// Stand-in for the GDAT program's data library (Gdat.Data): the profile reads QUAROTRO.Core calls.
using Dapper;

namespace Gdat.Data.Repositories;

public sealed record ProfileEntity(long Id, string Name, long? RelativeId);

public sealed record GdatSummary(long ProfileCount, long TesterCount, long TreeAncestorCount,
    long MatchListRowCount, long SegmentMatchCount, long IcwCount, long AhnentafelRowCount);

public sealed class ProfileRepository(GdatDatabase db)
{
    public async Task<IReadOnlyList<ProfileEntity>> GetAllAsync(CancellationToken ct = default) =>
        (await db.ReadAsync(conn => conn.QueryAsync<(long Id, string Name, object? RelativeId)>(
            "SELECT Id, Name, RelativeId FROM Profiles ORDER BY Id"), ct))
        .Select(p => new ProfileEntity(p.Id, p.Name, SqlConvert.NullableLong(p.RelativeId))).ToList();

    /// <summary>Testers are the people who are not tree ancestors; every other count is a table's rows.</summary>
    public Task<GdatSummary> GetSummaryAsync(CancellationToken ct = default) =>
        db.ReadAsync(conn => conn.QuerySingleAsync<GdatSummary>("""
            SELECT (SELECT COUNT(*) FROM Profiles) AS ProfileCount,
                   (SELECT COUNT(*) FROM Person WHERE COALESCE(IsTreeAncestor, 0) = 0) AS TesterCount,
                   (SELECT COUNT(*) FROM Person WHERE IsTreeAncestor = 1) AS TreeAncestorCount,
                   (SELECT COUNT(*) FROM ProfileToRelative) AS MatchListRowCount,
                   (SELECT COUNT(*) FROM Matches) AS SegmentMatchCount,
                   (SELECT COUNT(*) FROM ICWs) AS IcwCount,
                   (SELECT COUNT(*) FROM Ahnentafels) AS AhnentafelRowCount
            """), ct);
}
