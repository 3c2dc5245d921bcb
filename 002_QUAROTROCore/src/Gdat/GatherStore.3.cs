using System.Linq.Expressions;
using Dapper;
using QUAROTRO.Core.Data;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// A concrete <see cref="IQuarotroStore"/> backed by a SQLite file via <c>Gdat.Data</c>.
/// </summary>
public sealed partial class GatherStore : IQuarotroStore, IAsyncDisposable
{
    private SegmentRow MapSegment(int source, long matchPersonId, dynamic r)
    {
        // A missing id becomes 0.
        long segId = IdFor(source, (string)r.KitKey).GetValueOrDefault();
        return new SegmentRow(
            segId, matchPersonId, source, SqlConvert.Long(r.Chr),
            SqlConvert.Double(r.StartPoint), SqlConvert.Double(r.EndPoint),
            SqlConvert.NullableDouble(r.Cm), SqlConvert.NullableLong(r.Snps));
    }

    public async Task<(IReadOnlyList<SegmentRow> Items, long Total)> GetChromosomeOverlapAsync(
        long profilePersonId, int chr, double start, double end, double minCm, int offset, int limit,
        CancellationToken ct = default)
    {
        GatherEntity kit = RequireEntity(profilePersonId);
        int? sql = SegmentSql(kit.Source);
        // Entities whose source has no segment mapping yield an empty page with total 0 rather
        // than an error.
        if (!sql.HasValue) return (Array.Empty<SegmentRow>(), 0);

        return await ReadAsync(async db =>
        {
            int source = sql.Value;
            // Overlap is strict on both ends: a segment ending exactly at Start or starting
            // exactly at End is excluded. Example: Start 10, End 20 keeps 5..12 but not 20..30.
            dynamic rows = await db.QueryAsync(Sql(
                "SELECT S.KitKey, M.KitKey AS MatchKitKey, S.Chromosome AS Chr, S.GeneticDistanceMorgans AS StartPoint, S.EndPointMorgans AS EndPoint, (CASE WHEN S.Chromosome = 'Y' THEN S.GeneticDistanceMorgans ELSE S.MinimumThreshold END) AS Cm, S.TotalMarkersSameAsMatch AS Snps " +
                "FROM segments S INNER JOIN kits M ON M.KitPK = S.MatchKitPK " +
                "WHERE S.KitEntity = @source AND S.KitPK IN (SELECT KitPK FROM kits WHERE KitKey = @K) " +
                "AND S.Chromosome = @Chr AND S.EndPointMorgans > @Start AND S.GeneticDistanceMorgans < @End " +
                "AND (CASE WHEN S.Chromosome = 'Y' THEN S.GeneticDistanceMorgans ELSE S.MinimumThreshold END) >= @MinCm " +
                "ORDER BY CASE WHEN S.Chromosome = 'Y' THEN S.GeneticDistanceMorgans ELSE S.MinimumThreshold END DESC LIMIT @Lim OFFSET @Off",
                new { K = kit.KitEntity, Chr = chr, Start = start, End = end, MinCm = minCm, Off = offset, Lim = limit, source }));
            // The count repeats every filter of the page query, including the Y-chromosome length
            // rule and the minimum, so Total matches the full result set; without the join it
            // still counts segments whose match kit is missing, which the page query drops.
            dynamic total = await db.QuerySingleAsync(Sql(
                "SELECT COUNT(*) c FROM segments S WHERE S.KitEntity = @source AND S.Chromosome = @Chr AND S.EndPointMorgans > @Start " +
                "AND S.GeneticDistanceMorgans < @End AND (CASE WHEN S.Chromosome = 'Y' THEN S.GeneticDistanceMorgans ELSE S.MinimumThreshold END) >= @MinCm AND S.KitPK IN (SELECT KitPK FROM kits WHERE KitKey = @K)",
                new { K = kit.KitEntity, Chr = chr, Start = start, End = end, MinCm = minCm, source }));
            var list = ((IEnumerable<dynamic>)rows).Select(r =>
            {
                int d = source;
                return (SegmentRow)MapSegment(d, IdFor(d, (string)r.MatchKitKey).GetValueOrDefault(), r);
            }).ToList();
            return ((IReadOnlyList<SegmentRow>)list, (long)total.c);
        }, ct);
    }
}
