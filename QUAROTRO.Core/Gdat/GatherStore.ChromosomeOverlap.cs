using System.Linq.Expressions;
using Dapper;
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

    public async Task<(IReadOnlyList<SegmentRow> Rows, long Total)> GetChromosomeOverlapAsync(
        long profilePersonId, int chr, double start, double end, double minCm, int offset, int limit,
        CancellationToken ct = default)
    {
        Entity kit = RequireEntity(profilePersonId);
        var sql = SegmentSql(kit.Source);
        // Entities whose source has no segment mapping yield an empty page with total 0 rather
        // than an error.
        if (sql is null) return (Array.Empty<SegmentRow>(), 0);

        // The kit's own segments on the chromosome that overlap the region, touching ends included.
        return await ReadAsync(conn => new OverlapQuery
        {
            sql = sql, Subject = kit, chr = chr, start = start, end = end, minCm = minCm,
            offset = offset, limit = limit, Store = this,
        }.SearchSegmentsAsync(conn), ct);
    }
}
