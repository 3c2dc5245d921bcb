/*
 * Builds and runs a paged search for one subject's kit that finds stored segments overlapping a
 * chromosome window, then maps each row. A generic WHERE template is rewritten with string
 * replacements into the column names of the subject's source. The row query and the count share
 * that text, so the total covers every match, not just the page. A small state class holds the
 * filters, paging and mapper of an ancestor search.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

public sealed partial class GatherStore : IQuarotroStore, IAsyncDisposable
{
    // ---- segment search ----

    private sealed partial class OverlapQuery
    {
        /// <summary>
        /// The match key is resolved to an id through Store.IdFor. When no id is found,
        /// GetValueOrDefault passes the type's default value on to MapSegment.
        /// </summary>
        internal SegmentRow MapRow(dynamic r) =>
            (SegmentRow)Store.MapSegment(Subject.Source, Store.IdFor(Subject.Source, (string)r.MatchKey).GetValueOrDefault(), r);

        internal async Task<(IReadOnlyList<SegmentRow> Rows, long Total)> SearchSegmentsAsync(SqliteConnection conn)
        {
            // This is the usual interval-overlap test. For example, a segment 100–200 matches the
            // window 150–300 because 100 <= 300 and 200 >= 150. Rows with no cM value are kept
            // whatever minCm is.
            var where = $"""
                {sql.Value.From}
                WHERE {sql.Value.KitKeyCol} = @key
                  AND CAST({sql.Value.Chromosome} AS INTEGER) = @chr
                  AND CAST(StartPoint AS REAL) <= @end
                  AND CAST(EndPoint AS REAL) >= @start
                  AND (Cm IS NULL OR CAST(Cm AS REAL) >= @minCm)
                """;

            where = where.Replace("(Cm IS NULL OR CAST(Cm AS REAL) >= @minCm)", Subject.Source switch
            {
                // Each replacement only takes effect if the template text matches it character for
                // character; a mismatch leaves the generic Cm column in place.
                SrcFtdna => "(s.cmfloat IS NULL OR CAST(s.cmfloat AS REAL) >= @minCm)",
                SrcMyHeritage => "(s.cm IS NULL OR CAST(s.cm AS REAL) >= @minCm)",
                SrcGedmatch => "(s.cm IS NULL OR CAST(s.cm AS REAL) >= @minCm)",
                _ => "(s.GeneticDistance IS NULL OR CAST(s.GeneticDistance AS REAL) >= @minCm)",
            });
            // Only 23andMe keeps StartPoint/EndPoint; every other source is first rewritten to
            // s.p1/s.p2.
            var posFrom = Subject.Source == Src23AndMe ? "s.StartPoint" : "s.p1";
            var posTo = Subject.Source == Src23AndMe ? "s.EndPoint" : "s.p2";
            where = where
                .Replace("CAST(StartPoint AS REAL)", $"CAST({posFrom} AS REAL)")
                .Replace("CAST(EndPoint AS REAL)", $"CAST({posTo} AS REAL)");
            // Must run after the position rewrite: that pass turns the columns into s.p1/s.p2,
            // which MyHeritage then renames to s.start/s.end.
            if (Subject.Source == SrcMyHeritage)
            {
                where = where
                    .Replace("CAST(s.p1 AS REAL)", "CAST(s.start AS REAL)")
                    .Replace("CAST(s.p2 AS REAL)", "CAST(s.end AS REAL)");
            }

            // Dapper binds these property names to the @key, @chr, @start, @end, @minCm, @limit
            // and @offset parameters in the SQL.
            var p = new
            {
                key = Subject.Key,
                chr,
                start,
                end,
                minCm,
                offset,
                limit,
            };

            // ORDER BY 4 sorts by the fourth selected column, whatever sql.Value.Select puts
            // there; the match key (column 2) keeps segments with the same start in a fixed order.
            var rows = await conn.QueryAsync($"{sql.Value.Select} {where} ORDER BY 4, 2 LIMIT @limit OFFSET @offset", p);
            // The ??= stores the MapRow delegate in RowMapper the first time it is needed and
            // reuses it afterwards.
            var list = rows.Select(RowMapper ??= MapRow).ToList();
            // The count query ignores limit and offset, so it returns the number of all matching
            // segments.
            var total = await conn.ExecuteScalarAsync<long>($"SELECT COUNT(*) {where}", p);
            return (list, total);
        }
    }

    // ---- ancestor search ----

    private sealed partial class AncestorSearchState
    {
        /// <summary>
        /// Plain mutable fields with no logic of their own; they carry the search filters, the
        /// paging values, the owning store and the row mapper.
        /// </summary>
        public string surname;
        public string place;
        public long? birthYearFrom;
        public long? birthYearTo;
        public string kitKey;
        public int offset;
        public int limit;
        public GatherStore Owner;
        public Func<object, AncestorSearchRow> rowMapper;
    }
}
