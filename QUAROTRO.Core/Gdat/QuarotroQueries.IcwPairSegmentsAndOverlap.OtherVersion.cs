/*
 * Reads ICW and segment rows from the gdat database through database.ReadAsync, with Dapper
 * returning dynamic rows that MapIcw and MapSegment turn into typed records. A relative can be
 * stored in either RelativeId1 or RelativeId2, so every query tests both columns. Positions and cM
 * are stored as text and cast to REAL wherever they are compared or sorted. Each paged method runs
 * a page query and a COUNT query with the same filter and the same parameter object, then returns
 * the page together with the total.
 */
using Dapper;
using Gdat.Data;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// ICW + segment queries, run as raw SQL through gdat.data's GdatDatabase.
/// </summary>
public sealed partial class QuarotroQueries
{
    /// <summary>
    /// The ICW row(s) for a pair {idA, idB} in either storage order.
    /// </summary>
    public Task<IReadOnlyList<IcwRow>> GetIcwPairAsync(
        long idA, long idB, CancellationToken ct = default)
        => database.ReadAsync(async conn =>
            (IReadOnlyList<IcwRow>)(await conn.QueryAsync(
                    """
                    SELECT CASE WHEN i.RelativeId1 = @idA THEN i.RelativeId2 ELSE i.RelativeId1 END AS OtherRelativeId,
                           i.MatchSource, i.cMs, i.NumSegments, i.LargestSegment
                    FROM ICWs i
                    WHERE (i.RelativeId1 = @idA AND i.RelativeId2 = @idB)
                       OR (i.RelativeId1 = @idB AND i.RelativeId2 = @idA)
                    """,
                    new { idA, idB }))
                .Select(MapIcw)
                .ToList(), ct);

    /// <summary>
    /// Paged Matches for one relative, optionally
    /// filtered to a chromosome, ordered by position. cM/SNPs are raw db strings.
    /// </summary>
    public Task<(IReadOnlyList<SegmentRow> Rows, long TotalCount)> GetSegmentsAsync(
        long relativeId, int? chr, int offset, int limit, CancellationToken ct = default)
        => database.ReadAsync(async conn =>
        {
            // Both queries share this object, so the count uses the same relativeId and chr as the
            // page. When chr is null, "@chr IS NULL" is true and every chromosome passes.
            var args = new { relativeId, chr, offset, limit };
            // The start position is cast for sorting because text ordering would put "1000" before
            // "900".
            var rows = await conn.QueryAsync(
                """
                SELECT m.RelativeId1, m.RelativeId2, m.MatchSource, m.Chr, m.StartPoint, m.EndPoint, m.cMs, m.SNPs
                FROM Matches m
                WHERE (m.RelativeId1 = @relativeId OR m.RelativeId2 = @relativeId)
                  AND (@chr IS NULL OR m.Chr = @chr)
                ORDER BY m.Chr, CAST(m.StartPoint AS REAL)
                LIMIT @limit OFFSET @offset
                """, args);
            // COUNT has no LIMIT or OFFSET, so with 250 matching rows, limit 50 and offset 100,
            // the page holds 50 rows and total is 250.
            var total = await conn.ExecuteScalarAsync<long>(
                """
                SELECT COUNT(*) FROM Matches m
                WHERE (m.RelativeId1 = @relativeId OR m.RelativeId2 = @relativeId)
                  AND (@chr IS NULL OR m.Chr = @chr)
                """, args);
            // The mapped list is cast to satisfy the IReadOnlyList element of the tuple.
            return ((IReadOnlyList<SegmentRow>)rows.Select(MapSegment).ToList(), total);
        }, ct);

    /// <summary>
    /// Paged Matches for one profile person on a chromosome that overlap the
    /// region [start, end] and reach at least minCm (unknown cM always passes),
    /// ordered by start position.
    /// </summary>
    public Task<(IReadOnlyList<SegmentRow> Rows, long TotalCount)> GetChromosomeOverlapAsync(
        long profilePersonId, int chr, double start, double end, double minCm,
        int offset, int limit, CancellationToken ct = default)
        => database.ReadAsync(async conn =>
        {
            var args = new { profilePersonId, chr, start, end, minCm, offset, limit };
            // A segment overlaps when it starts at or before end and ends at or after start. For
            // region 100–200, a segment at 150–300 passes and one at 250–300 does not.
            var found = await conn.QueryAsync(
                """
                SELECT m.RelativeId1, m.RelativeId2, m.MatchSource, m.Chr, m.StartPoint, m.EndPoint, m.cMs, m.SNPs
                FROM Matches m
                WHERE (m.RelativeId1 = @profilePersonId OR m.RelativeId2 = @profilePersonId)
                  AND m.Chr = @chr
                  AND CAST(m.StartPoint AS REAL) <= @end
                  AND CAST(m.EndPoint AS REAL) >= @start
                  AND (m.cMs IS NULL OR CAST(m.cMs AS REAL) >= @minCm)
                ORDER BY CAST(m.StartPoint AS REAL)
                LIMIT @limit OFFSET @offset
                """, args);
            // The rows are mapped into a list before the second query runs on the same connection.
            var rows = found.Select(MapSegment).ToList();
            var total = await conn.ExecuteScalarAsync<long>(
                """
                SELECT COUNT(*) FROM Matches m
                WHERE (m.RelativeId1 = @profilePersonId OR m.RelativeId2 = @profilePersonId)
                  AND m.Chr = @chr
                  AND CAST(m.StartPoint AS REAL) <= @end
                  AND CAST(m.EndPoint AS REAL) >= @start
                  AND (m.cMs IS NULL OR CAST(m.cMs AS REAL) >= @minCm)
                """, args);
            // Total counts every overlapping row, not just this page.
            return ((IReadOnlyList<SegmentRow>)rows, total);
        }, ct);
}
