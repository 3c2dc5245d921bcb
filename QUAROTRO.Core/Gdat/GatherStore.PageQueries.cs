/*
 * Runs match, shared-match and segment reads against SQLite through Dapper, using query objects
 * whose fields must be set before their read method is called. Each read builds SQL from a
 * caller-supplied fragment tuple and maps each dynamic row through a delegate that is cached on
 * first use. The paged reads run one page query and one COUNT query with the same parameters, so
 * the page and its total apply the same filter.
 */
using Dapper;
using Gdat.Data;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

public sealed partial class GatherStore : IQuarotroStore, IAsyncDisposable
{
    private sealed partial class KeyMatchQueryContext
    {
        internal MatchRow ToMatchRow(dynamic r)
        {
            // An unresolved match key gives null, and GetValueOrDefault turns it into id 0, which
            // ReadMatchesAsync then drops.
            return new MatchRow(
                Owner.IdFor(Kit.Source, (string)r.MatchKey).GetValueOrDefault(),
                NormalizeSex((string)r.Sex),
                SqlConvert.NullableDouble(r.SharedCm),
                SqlConvert.NullableDouble(r.LargestCm),
                SqlConvert.NullableLong(r.Segments),
                null,
                (string)r.Side,
                null,
                Kit.Source);
        }

        internal async Task<(IReadOnlyList<MatchRow> rows, long total)> ReadMatchesAsync(SqliteConnection conn)
        {
            var rows = (await conn.QueryAsync(
                $"{select} {fromWhere} AND {keyCol} = @matchKey ORDER BY {orderCol} DESC",
                new { kit = Kit.Key, minCm = 0d, maxCm = (double?)null, side = (string?)null, matchKey }))
                .Select(RowMapper ??= ToMatchRow)
                .Where(r => r.RelativeId != 0)
                .ToList();
            // The total is the count after dropping unresolved rows, so it always equals the list
            // length.
            return (rows, rows.Count);
        }
    }

    private sealed class IcwPageQuery
    {
        /// <summary>
        /// Must be set before ReadPageAsync runs, because reading Value on a null tuple throws
        /// InvalidOperationException.
        /// </summary>
        public (string Select, string From)? sql;

        public GatherStore.Entity Subject;

        public double minCm;

        public int offset;

        public int limit;

        public GatherStore Store;

        public Func<dynamic, IcwRow>? RowMapper;

        internal async Task<(IReadOnlyList<IcwRow> rows, long total)> ReadPageAsync(SqliteConnection conn)
        {
            // Collapses duplicates to one row per OtherKey, taking each column's maximum on its
            // own, so SharedCm and Segments can come from different source rows. The CAST makes
            // text values compare as numbers.
            var deduped =
                $"SELECT OtherKey, MAX(CAST(SharedCm AS REAL)) AS SharedCm, MAX(Segments) AS Segments\r\n" +
                $"FROM ({sql.Value.Select} {sql.Value.From})\r\n" +
                "GROUP BY OtherKey";

            var args = new { key = Subject.Key, minCm, offset, limit };
            var data = await conn.QueryAsync(
                deduped + " ORDER BY SharedCm DESC LIMIT @limit OFFSET @offset",
                args);

            var rows = data
                .Select(RowMapper ??= (dynamic r) => (IcwRow)Store.MapIcw(Subject, r))
                .Where(r => r.OtherRelativeId != 0)
                .ToList();

            // Counts the grouped rows before the zero-id filter, so the total can exceed the rows
            // shown. For example, with offset 20 and limit 10, groups 21 to 30 are read.
            long total = await conn.ExecuteScalarAsync<long>(
                $"SELECT COUNT(*) FROM ({deduped})",
                args);

            return (rows, total);
        }
    }

    private sealed class SegmentPageQuery
    {
        public (string Select, string From, string MatchKeyCol, string KitKeyCol, string Chromosome)? sql;

        public GatherStore.Entity Subject;

        public int? Chromosome;

        public int offset;

        public int limit;

        public GatherStore Store;

        public long personId;

        public Func<dynamic, SegmentRow>? RowMapper;

        internal async Task<(IReadOnlyList<SegmentRow> rows, long total)> ReadPageAsync(SqliteConnection conn)
        {
            // When Chromosome is null, @chr IS NULL is true, so segments on every chromosome
            // match.
            var fromWhere = $"{sql.Value.From} WHERE {sql.Value.MatchKeyCol} = @key AND (@chr IS NULL OR CAST({sql.Value.Chromosome} AS INTEGER) = @chr)";

            var args = new { key = Subject.Key, chr = Chromosome, offset, limit };
            // The integer cast sorts chromosome 2 before 10, where a text sort would put "10"
            // first.
            var data = await conn.QueryAsync(
                $"{sql.Value.Select} {fromWhere} ORDER BY CAST({sql.Value.Chromosome} AS INTEGER), CAST(StartPoint AS REAL) LIMIT @limit OFFSET @offset",
                args);

            var rows = data
                .Select(RowMapper ??= (dynamic r) => (SegmentRow)Store.MapSegment(Subject.Source, personId, r))
                .ToList();

            long total = await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) " + fromWhere,
                args);

            return (rows, total);
        }
    }

    private sealed partial class OverlapQuery
    {
        public (string Select, string From, string MatchKeyCol, string KitKeyCol, string Chromosome)? sql;

        public GatherStore.Entity Subject;

        public int chr;

        public double start;

        public double end;

        public double minCm;

        public int offset;

        public int limit;

        public GatherStore Store;

        public Func<dynamic, SegmentRow>? RowMapper;
    }
}
