/*
 * Runs read-only paged queries over relative-to-relative data: shared matches of one relative
 * measured against a profile, the match rows between two relatives, and one relative's segment
 * rows. Each method runs its SQL inside `database.ReadAsync`, which hands over a connection.
 * Dapper returns dynamic rows, which are mapped to record types through `SqlConvert`, `MapIcw` or
 * `MapSegment`. The paged methods run a page query and then a COUNT with the same filters and the
 * same `args` object, so the total describes every row the filter matches, not just the returned
 * page.
 */
using System.Runtime.CompilerServices;
using Dapper;
using Gdat.Data;
using Microsoft.Data.Sqlite;
using static Gdat.Data.SqlConvert;

namespace QUAROTRO.Core.Gdat;

public sealed partial class QuarotroQueries
{
    /// <summary>Shared matches against the selected profile's kit, by cM descending. Returns rows + total + unlisted count.</summary>
    public async Task<(IReadOnlyList<SharedMatchRow> Rows, long Total, long? Unlisted)> GetSharedMatchesAsync(
        long relativeId, long profileId, double minCm, int offset, int limit, CancellationToken ct = default)
    {
        // ICW rows may store the pair in either column order, so the CASE picks whichever id is
        // not `relativeId`. GROUP BY then folds every row for the same other relative into one,
        // and each MAX is taken on its own. For example, rows (5,9,20 cM) and (9,5,25 cM) with
        // relativeId 5 become OtherId 9 with CmBetween 25.
        return await database.ReadAsync(async conn =>
        {
            var args = new { relativeId, profileId, minCm, offset, limit };
            // DNAShared is cast to REAL in both the minCm test and the ORDER BY, so filtering and
            // sorting compare numbers. `OtherId <> @relativeId` drops rows that pair the relative
            // with itself.
            var rows = (await conn.QueryAsync(
                "SELECT icw.OtherId, icw.MatchSource, ptr.DNAShared, ptr.LargestSegment, ptr.Segments,\n       icw.CmBetween, icw.SegsBetween\n" +
                "FROM (SELECT CASE WHEN i.RelativeId1 = @relativeId THEN i.RelativeId2 ELSE i.RelativeId1 END AS OtherId,\n" +
                "             MAX(i.MatchSource) AS MatchSource,\n" +
                "             MAX(CAST(i.cMs AS REAL)) AS CmBetween, MAX(i.NumSegments) AS SegsBetween\n" +
                "      FROM ICWs i\n      WHERE i.RelativeId1 = @relativeId OR i.RelativeId2 = @relativeId\n      GROUP BY OtherId) icw\n" +
                "JOIN ProfileToRelative ptr ON ptr.RelativeId = icw.OtherId AND ptr.ProfileId = @profileId\n" +
                "WHERE icw.OtherId <> @relativeId\n  AND CAST(ptr.DNAShared AS REAL) >= @minCm\n" +
                "ORDER BY CAST(ptr.DNAShared AS REAL) DESC\nLIMIT @limit OFFSET @offset", args))
                .Select(r => new SharedMatchRow(
                    (long)r.OtherId,
                    SqlConvert.NullableLong(r.MatchSource),
                    SqlConvert.NullableDouble(r.DNAShared),
                    SqlConvert.NullableDouble(r.LargestSegment),
                    SqlConvert.NullableLong(r.Segments),
                    SqlConvert.NullableDouble(r.CmBetween),
                    SqlConvert.NullableLong(r.SegsBetween))).ToList();

            // This repeats the page query's subquery, join and filters without LIMIT/OFFSET. Any
            // change to the filter above must be copied here, or the total will stop matching the
            // pages.
            var total = await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM (SELECT CASE WHEN i.RelativeId1 = @relativeId THEN i.RelativeId2 ELSE i.RelativeId1 END AS OtherId,\n" +
                "             MAX(i.MatchSource) AS MatchSource,\n" +
                "             MAX(CAST(i.cMs AS REAL)) AS CmBetween, MAX(i.NumSegments) AS SegsBetween\n" +
                "      FROM ICWs i\n      WHERE i.RelativeId1 = @relativeId OR i.RelativeId2 = @relativeId\n      GROUP BY OtherId) icw\n" +
                "JOIN ProfileToRelative ptr ON ptr.RelativeId = icw.OtherId AND ptr.ProfileId = @profileId\n" +
                "WHERE icw.OtherId <> @relativeId\n  AND CAST(ptr.DNAShared AS REAL) >= @minCm", args);

            // Unlisted stays null unless the next check passes, so callers can tell "not computed"
            // apart from zero.
            long? unlisted = null;
            var parentProfileCount = await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM ProfileToRelative WHERE RelativeId = @relativeId", args);
            // Only when `relativeId` has exactly one ProfileToRelative row does this count the
            // distinct other relatives that have no row for `profileId`. That count ignores
            // `minCm`.
            if (parentProfileCount == 1)
            {
                unlisted = await conn.ExecuteScalarAsync<long>(
                    "SELECT COUNT(*) FROM (\n    SELECT DISTINCT CASE WHEN i.RelativeId1 = @relativeId THEN i.RelativeId2 ELSE i.RelativeId1 END AS OtherId\n" +
                    "    FROM ICWs i WHERE i.RelativeId1 = @relativeId OR i.RelativeId2 = @relativeId) o\n" +
                    "WHERE o.OtherId <> @relativeId\n  AND NOT EXISTS (SELECT 1 FROM ProfileToRelative ptr\n" +
                    "                  WHERE ptr.RelativeId = o.OtherId AND ptr.ProfileId = @profileId)", args);
            }
            // The explicit cast makes the List fit the tuple's `IReadOnlyList` element type.
            return ((IReadOnlyList<SharedMatchRow>)rows, total, unlisted);
        }, ct);
    }

    /// <summary>
    /// Returns every ICW row for the pair in either stored order, so several rows can come back.
    /// OtherRelativeId is worked out relative to `idA`, so it always equals `idB`.
    /// </summary>
    public async Task<IReadOnlyList<IcwRow>> GetIcwPairAsync(long idA, long idB, CancellationToken ct = default)
    {
        return await database.ReadAsync(async conn => (await conn.QueryAsync(
            "SELECT CASE WHEN i.RelativeId1 = @idA THEN i.RelativeId2 ELSE i.RelativeId1 END AS OtherRelativeId,\n" +
            "       i.MatchSource, i.cMs, i.NumSegments, i.LargestSegment\n" +
            "FROM ICWs i\nWHERE (i.RelativeId1 = @idA AND i.RelativeId2 = @idB)\n" +
            "   OR (i.RelativeId1 = @idB AND i.RelativeId2 = @idA)",
            new { idA, idB })).Select(MapIcw).ToList(), ct);
    }

    public async Task<(IReadOnlyList<SegmentRow> Rows, long Total)> GetSegmentsAsync(
        long relativeId, int? chr, int offset, int limit, CancellationToken ct = default)
    {
        return await database.ReadAsync(async conn =>
        {
            // A null `chr` makes `@chr IS NULL` true, so segments on all chromosomes are returned.
            // Rows are ordered by Chr and then by the numeric StartPoint.
            var args = new { relativeId, chr, offset, limit };
            var rows = (await conn.QueryAsync(
                "SELECT m.RelativeId1, m.RelativeId2, m.MatchSource, m.Chr, m.StartPoint, m.EndPoint, m.cMs, m.SNPs\n" +
                "FROM Matches m\n" +
                "WHERE (m.RelativeId1 = @relativeId OR m.RelativeId2 = @relativeId)\n" +
                "  AND (@chr IS NULL OR m.Chr = @chr)\n" +
                "ORDER BY m.Chr, CAST(m.StartPoint AS REAL)\nLIMIT @limit OFFSET @offset", args)).Select(MapSegment).ToList();
            // The total uses the same relative and chromosome filter as the page query, without
            // paging.
            var total = await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM Matches m\n" +
                "WHERE (m.RelativeId1 = @relativeId OR m.RelativeId2 = @relativeId)\n" +
                "  AND (@chr IS NULL OR m.Chr = @chr)", args);
            return ((IReadOnlyList<SegmentRow>)rows, total);
        }, ct);
    }
}
