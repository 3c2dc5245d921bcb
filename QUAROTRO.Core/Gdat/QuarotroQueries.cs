using Gdat.Data;
using Dapper;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// QUAROTRO's typed reads against the GDAT-generated schema.
/// </summary>
public sealed partial class QuarotroQueries
{
    private readonly GdatDatabase database;

    public QuarotroQueries(GdatDatabase db) => database = db;

    /// <summary>Known-tables check against <c>sqlite_master</c>.</summary>
    public Task<bool> TableExistsAsync(string table, CancellationToken ct = default) =>
        database.ReadAsync(async conn =>
            await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name = @table",
                new { table }) > 0,
            ct);

    /// <summary>
    /// Reads <c>ProfileToRelative</c> JOIN <c>Person</c> and returns rows shaped for QUAROTRO's Dapper records,
    /// deserialising via Gdat.Data.SqlConvert. Pagination happens in SQL.
    ///
    /// Sort dispatch comes from a hardcoded whitelist; the value is interpolated (not parameterised) into
    /// the ORDER BY clause because SQLite doesn't accept parameter placeholders there.
    /// </summary>
    public Task<(IReadOnlyList<MatchRow> Rows, long TotalCount)> GetMatchesAsync(
        long profileId,
        double minCm,
        double? maxCm,
        int? sourceCode,
        string? side,
        string? familyGroup,
        string sortBy,
        int offset,
        int limit,
        CancellationToken ct = default) =>
        database.ReadAsync(async conn =>
        {
            // Only these fixed strings ever reach ORDER BY, so caller text never enters the SQL,
            // and any unknown value sorts by shared DNA. CAST makes the columns compare as
            // numbers.
            var orderBy = sortBy switch
            {
                "segments"        => "CAST(ptr.Segments AS INTEGER) DESC",
                "largestSegment"  => "CAST(ptr.LargestSegment AS REAL) DESC",
                _                 => "CAST(ptr.DNAShared AS REAL) DESC" // "shared", the safe default
            };

            // BaseFromWhere is shared with the count query, so the page and the total apply the
            // same filters.
            var sql =
                $@"SELECT ptr.RelativeId, p.Sex, ptr.DNAShared, ptr.LargestSegment,
                          ptr.Segments, ptr.Relationship, ptr.Side, ptr.FamilyGroup, p.DataSource
                   {BaseFromWhere}
                   ORDER BY {orderBy}
                   LIMIT @limit OFFSET @offset";

            var args = new { profileId, minCm, maxCm, sourceCode, side, familyGroup, offset, limit };
            var raw = await conn.QueryAsync(sql, args);

            var rows = raw.Select(r => new MatchRow(
                (long)r.RelativeId,
                (string)r.Sex,
                SqlConvert.NullableDouble(r.DNAShared),
                SqlConvert.NullableDouble(r.LargestSegment),
                SqlConvert.NullableLong(r.Segments),
                (string)r.Relationship,
                (string?)r.Side,
                (string?)r.FamilyGroup,
                SqlConvert.NullableLong(r.DataSource))).ToList();

            // The total counts every filtered match, not just this page. For example, offset 50
            // and limit 25 with 60 matches returns 10 rows and a total of 60.
            var total = await conn.ExecuteScalarAsync<long>(
                $"SELECT COUNT(*) {BaseFromWhere}",
                args);

            // The cast lets the lambda's result type match the declared tuple's IReadOnlyList
            // element.
            return (Rows: (IReadOnlyList<MatchRow>)rows, TotalCount: total);
        }, ct);

    /// <summary>
    /// FROM/WHERE shared by the match page and its count: one profile's matches, each filter off
    /// when its parameter is null (minCm when 0 or below). Binds @profileId, @minCm, @maxCm,
    /// @sourceCode, @side and @familyGroup.
    /// </summary>
    private const string BaseFromWhere = """
        FROM ProfileToRelative ptr
        JOIN Person p ON p.Id = ptr.RelativeId
        WHERE ptr.ProfileId = @profileId
          AND (@minCm <= 0 OR CAST(ptr.DNAShared AS REAL) >= @minCm)
          AND (@maxCm IS NULL OR CAST(ptr.DNAShared AS REAL) <= @maxCm)
          AND (@sourceCode IS NULL OR p.DataSource = @sourceCode)
          AND (@side IS NULL OR ptr.Side = @side)
          AND (@familyGroup IS NULL OR ptr.FamilyGroup = @familyGroup)
        """;

    /// <summary>Makes % _ and \ in user text match literally under ESCAPE '\'.</summary>
    private static string EscapeLike(string value) =>
        value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>One Matches row; positions and cM are often stored as text.</summary>
    private static SegmentRow MapSegment(dynamic r) => new SegmentRow(
        SqlConvert.Long(r.RelativeId1),
        SqlConvert.Long(r.RelativeId2),
        SqlConvert.NullableLong(r.MatchSource),
        SqlConvert.Long(r.Chr),
        SqlConvert.Double(r.StartPoint),
        SqlConvert.Double(r.EndPoint),
        SqlConvert.NullableDouble(r.cMs),
        SqlConvert.NullableLong(r.SNPs));
}
