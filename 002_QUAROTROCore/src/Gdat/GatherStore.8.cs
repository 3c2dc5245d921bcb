using Dapper;
using Microsoft.Data.Sqlite;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

public sealed partial class GatherStore : IQuarotroStore, IAsyncDisposable
{
    // ---------------- read: survivors ----------------

    public Task<(IReadOnlyList<AncestorSearchRow> Rows, long Total)> SearchAncestorsAsync(
        string? surname, string? place, long? birthYearFrom, long? birthYearTo, string? kitKey,
        int offset, int limit, CancellationToken ct) =>
        ReadAncestryAsync<(IReadOnlyList<AncestorSearchRow> Rows, long Total)>(async conn =>
        {
            // The year is the last four characters of the trimmed date, so "12 Mar 1850" gives
            // 1850; a text that does not parse casts to 0, and the upper bound's ">= 1" keeps
            // those rows out of a "to" filter.
            const string From = """
                FROM Ancestry_matchTrees t
                WHERE (@surname IS NULL OR t.surname = @surname COLLATE NOCASE)
                  AND (@placeLike IS NULL OR t.birthplace LIKE @placeLike ESCAPE '\' OR t.deathplace LIKE @placeLike ESCAPE '\')
                  AND (@birthYearFrom IS NULL OR CAST(substr(TRIM(t.birthdate), -4) AS INTEGER) >= @birthYearFrom)
                  AND (@birthYearTo IS NULL OR (CAST(substr(TRIM(t.birthdate), -4) AS INTEGER) >= 1 AND CAST(substr(TRIM(t.birthdate), -4) AS INTEGER) <= @birthYearTo))
                  AND (@kitKey IS NULL OR t.matchid IN
                       (SELECT matchGuid FROM Ancestry_matchGroups WHERE testGuid = @kitKey))
                """;
            // Wildcards in the input are escaped so it matches as literal text anywhere in either
            // place.
            var place_like = place is null ? null : "%" + EscapeLike(place) + "%";
            var args = new { surname, placeLike = place_like, birthYearFrom, birthYearTo,
                             kitKey, offset, limit };
            const string YearExpr = "CAST(substr(TRIM(t.birthdate), -4) AS INTEGER)";
            // Ties on year are broken by match and position so that paging stays stable.
            var srows = (await conn.QueryAsync(
                $"""
                SELECT t.matchid AS MatchKey, CAST(t.relid AS INTEGER) AS Seq, t.given AS Given,
                       t.surname AS Surname, {YearExpr} AS BirthYear, t.birthplace AS BirthPlace,
                       CAST(substr(TRIM(t.deathdate), -4) AS INTEGER) AS DeathYear, t.deathplace AS DeathPlace
                {From}
                ORDER BY BirthYear, t.matchid, Seq
                LIMIT @limit OFFSET @offset
                """,
                args)).Select(r =>
                {
                    long seq = SqlConvert.Long(r.Seq);
                    // Position 2 gives "M", 3 gives "F", and 1 or below gives no sex.
                    return new AncestorSearchRow(IdFor(5, (string)r.MatchKey) ?? 0,
                        seq, JoinName((string)r.Given, (string)r.Surname), (string)r.Surname,
                        seq <= 1 ? null : seq % 2 == 0 ? "M" : "F",
                        NullableYear(r.BirthYear), (string)r.BirthPlace,
                        NullableYear(r.DeathYear), (string)r.DeathPlace);
                }).Where(r => r.OwnerRelativeId != 0).ToList();
            // The same filter and arguments make this count cover the same set as the paged rows.
            var total = await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) " + From, args);
            return (srows, total);
        }, ct);
}
