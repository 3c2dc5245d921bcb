using Dapper;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// QUAROTRO's match-profile and in-common-with reads. All tables and columns here are the GDAT
/// database's own, in PascalCase.
/// </summary>
public sealed partial class QuarotroQueries
{
    /// <summary>
    /// All of the database owner's matches with one (already-resolved) person —
    /// the foundation of "common matches": kits matched
    /// with both people = ∩ of the two sets.
    /// </summary>
    public Task<IReadOnlyList<(long ProfileId, string ProfileName, MatchRow Match)>> GetMatchProfilesAsync(
        long relativeId, CancellationToken ct = default) =>
        database.ReadAsync<IReadOnlyList<(long, string, MatchRow)>>(async conn =>
        {
            var rows = await conn.QueryAsync(
                @"SELECT ptr.ProfileId, pf.Name AS ProfileName, ptr.RelativeId, p.Sex, ptr.DNAShared,
       ptr.LargestSegment, ptr.Segments, ptr.Relationship, ptr.Side, ptr.FamilyGroup, p.DataSource
FROM ProfileToRelative ptr
JOIN Profiles pf ON pf.Id = ptr.ProfileId
JOIN Person p ON p.Id = ptr.RelativeId
WHERE ptr.RelativeId = @relativeId", new { relativeId });
            // Nullable numeric columns go through SqlConvert so a NULL stays null in MatchRow
            // rather than failing a direct cast.
            return rows.Select(r => (
                (long)r.ProfileId, (string)r.ProfileName,
                new MatchRow((long)r.RelativeId, (string?)r.Sex,
                    SqlConvert.NullableDouble(r.DNAShared), SqlConvert.NullableDouble(r.LargestSegment),
                    SqlConvert.NullableLong(r.Segments), (string?)r.Relationship, (string?)r.Side, (string?)r.FamilyGroup,
                    SqlConvert.NullableLong(r.DataSource)))).ToList();
        }, ct);

    /// <summary>Paged in-common matches between a relative and the database owner.</summary>
    public Task<(IReadOnlyList<IcwRow> Rows, long Total)> GetIcwAsync(long relativeId, double minCm,
        int offset, int limit, CancellationToken ct = default) =>
        database.ReadAsync(async conn =>
        {
            var args = new { relativeId, minCm, offset, limit };
            // The CASE returns whichever side of the pair is not the queried relative, since an
            // ICW row may store that relative in either column.
            const string select = @"SELECT CASE WHEN i.RelativeId1 = @relativeId THEN i.RelativeId2 ELSE i.RelativeId1 END AS OtherRelativeId,
       i.MatchSource, i.cMs, i.NumSegments, i.LargestSegment
FROM ICWs i
WHERE (i.RelativeId1 = @relativeId OR i.RelativeId2 = @relativeId)
  AND (i.cMs IS NULL OR CAST(i.cMs AS REAL) >= @minCm)";
            // Rows with a NULL cMs pass the filter even above any minimum, and SQLite sorts NULL
            // lowest, so under DESC they come after every measured match, on the last pages.
            var rows = (await conn.QueryAsync(select + @"
ORDER BY CAST(i.cMs AS REAL) DESC
LIMIT @limit OFFSET @offset", args)).Select(MapIcw).ToList();
            // The count repeats the same WHERE with no LIMIT or OFFSET, so Total is the full
            // filtered size while Rows is one page; change both filters together.
            var total = await conn.ExecuteScalarAsync<long>(
                @"SELECT COUNT(*) FROM ICWs i
WHERE (i.RelativeId1 = @relativeId OR i.RelativeId2 = @relativeId)
  AND (i.cMs IS NULL OR CAST(i.cMs AS REAL) >= @minCm)", args);
            return ((IReadOnlyList<IcwRow>)rows, total);
        }, ct);
}
