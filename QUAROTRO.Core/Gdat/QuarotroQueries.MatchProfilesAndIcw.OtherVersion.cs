/*
 * Reads a relative's match profiles and paged in-common-with rows through database.ReadAsync,
 * turning Dapper's dynamic rows into typed tuples. GetIcwAsync runs two queries on one connection,
 * returning a page together with its overall count.
 */
using Dapper;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// QUAROTRO's custom read queries (not part of the gdat_v10 schema). Owns the
/// shape mapping for match profiles and inferred common ancestors.
/// </summary>
public sealed partial class QuarotroQueries {
    /// <summary>
    /// Returns one entry per ProfileToRelative row for the relative, pairing the profile's id and
    /// name with its match data; nullable numeric columns go through SqlConvert.
    /// </summary>
    public Task<IReadOnlyList<(long ProfileId, string? ProfileName, MatchRow Match)>>
        GetMatchProfilesAsync(long relativeId, CancellationToken ct = default) {
        return database.ReadAsync(async conn => {
            var rows = await conn.QueryAsync(@"SELECT ptr.ProfileId, pf.Name AS ProfileName, ptr.RelativeId, p.Sex, ptr.DNAShared,
       ptr.LargestSegment, ptr.Segments, ptr.Relationship, ptr.Side, ptr.FamilyGroup, p.DataSource
FROM ProfileToRelative ptr
JOIN Profiles pf ON pf.Id = ptr.ProfileId
JOIN Person p ON p.Id = ptr.RelativeId
WHERE ptr.RelativeId = @relativeId", new { relativeId });
            return rows.Select(r => ((long)r.ProfileId, (string?)r.ProfileName, new MatchRow((long)r.RelativeId,
                    (string?)r.Sex, SqlConvert.NullableDouble(r.DNAShared), SqlConvert.NullableDouble(r.LargestSegment),
                    SqlConvert.NullableLong(r.Segments), (string?)r.Relationship, (string?)r.Side, (string?)r.FamilyGroup,
                    SqlConvert.NullableLong(r.DataSource)))).ToList();
        }, ct);
    }

    public Task<(IReadOnlyList<IcwRow> Rows, long Total)> GetIcwAsync(long relativeId, double minCm,
        int offset, int limit, CancellationToken ct = default) {
        return database.ReadAsync(async conn => {
            var args = new { relativeId, minCm, offset, limit };
            // A pair may hold the relative in either column, so the CASE returns the other id.
            // Rows with NULL cMs pass any minCm.
            var rows = (await conn.QueryAsync(@"SELECT CASE WHEN i.RelativeId1 = @relativeId THEN i.RelativeId2 ELSE i.RelativeId1 END AS OtherRelativeId,
       i.MatchSource, i.cMs, i.NumSegments, i.LargestSegment
FROM ICWs i
WHERE (i.RelativeId1 = @relativeId OR i.RelativeId2 = @relativeId)
  AND (i.cMs IS NULL OR CAST(i.cMs AS REAL) >= @minCm)
ORDER BY CAST(i.cMs AS REAL) DESC
LIMIT @limit OFFSET @offset", args)).Select(MapIcw).ToList();
            // Uses the same filter without LIMIT and OFFSET, so Total counts every qualifying row,
            // for example 250, while a page with limit 50 holds at most 50.
            var total = await conn.ExecuteScalarAsync<long>(@"SELECT COUNT(*) FROM ICWs i
WHERE (i.RelativeId1 = @relativeId OR i.RelativeId2 = @relativeId)
  AND (i.cMs IS NULL OR CAST(i.cMs AS REAL) >= @minCm)", args);
            return ((IReadOnlyList<IcwRow>)rows, total);
        }, ct);
    }
}
