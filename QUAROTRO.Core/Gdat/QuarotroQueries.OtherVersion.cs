using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Gdat.Data;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat
{
    /// <summary>
    /// QUAROTRO-specific read queries against the people database. Shapes are
    /// projections Gdat.Data doesn't model; they live with the consumer.
    /// </summary>
    public sealed partial class QuarotroQueries
    {
        private GdatDatabase database;

        public QuarotroQueries(GdatDatabase db)
        {
            this.database = db;
        }

        /// <summary>
        /// Whether a table exists by name. Read-only.
        /// </summary>
        public Task<bool> TableExistsAsync(string table, CancellationToken ct = default)
        {
            // The name is bound as a parameter, and any count above zero means the table exists.
            return database.ReadAsync(async conn =>
                await conn.ExecuteScalarAsync<long>(
                    "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name = @table",
                    new { table }) > 0, ct);
        }

        /// <summary>
        /// Relatives of the profile matching the filters, with OFFSET paging and
        /// the total count. sortBy is resolved to a literal here rather than
        /// spliced, so no caller string reaches the SQL text.
        /// </summary>
        public Task<(IReadOnlyList<MatchRow> Matches, long Total)> GetMatchesAsync(
            long profileId, double minCm, double? maxCm, int? sourceCode, string side,
            string familyGroup, string sortBy, int offset, int limit, CancellationToken ct = default)
        {
            return database.ReadAsync(async conn =>
            {
                // Only these three names pick a sort column; any other value, including null,
                // sorts by shared centimorgans, so a caller string never reaches the ORDER BY
                // text.
                string orderBy = sortBy switch
                {
                    "segments" => "CAST(ptr.Segments AS INTEGER) DESC",
                    "largestSegment" => "CAST(ptr.LargestSegment AS REAL) DESC",
                    _ => "CAST(ptr.DNAShared AS REAL) DESC",
                };

                // One argument object serves both queries; the count simply ignores offset and
                // limit.
                var args = new { profileId, minCm, maxCm, sourceCode, side, familyGroup, offset, limit };

                var rows = (await conn.QueryAsync(
                    $@"SELECT ptr.RelativeId, p.Sex, ptr.DNAShared, ptr.LargestSegment,
       ptr.Segments, ptr.Relationship, ptr.Side, ptr.FamilyGroup, p.DataSource
{FromPeopleMatches}
ORDER BY {orderBy}
LIMIT @limit OFFSET @offset", args))
                    .Select(r => new MatchRow(
                        (long)r.RelativeId,
                        (string)r.Sex,
                        SqlConvert.NullableDouble(r.DNAShared),
                        SqlConvert.NullableDouble(r.LargestSegment),
                        SqlConvert.NullableLong(r.Segments),
                        (string)r.Relationship,
                        (string)r.Side,
                        (string)r.FamilyGroup,
                        SqlConvert.NullableLong(r.DataSource))).ToList();

                // The count reuses the same FROM and filter text and the same args without LIMIT
                // or OFFSET, so Total counts every matching relative and not just the current
                // page.
                long total = await conn.ExecuteScalarAsync<long>(
                    $"SELECT COUNT(*) {FromPeopleMatches}", args);

                return ((IReadOnlyList<MatchRow>)rows, total);
            }, ct);
        }
    }
}
