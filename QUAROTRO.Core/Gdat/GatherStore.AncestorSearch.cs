using Dapper;
using Microsoft.Data.Sqlite;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

public sealed partial class GatherStore : IQuarotroStore, IAsyncDisposable
{
    // ---------------- ancestor search ----------------

    public Task<(IReadOnlyList<AncestorSearchRow> Rows, long Total)> SearchAncestorsAsync(
        string? surname, string? place, long? birthYearFrom, long? birthYearTo, long? profileId,
        int offset, int limit, CancellationToken ct = default, string? personName = null, long? personBirthYear = null) =>
        ReadAncestryAsync<(IReadOnlyList<AncestorSearchRow> Rows, long Total)>(async conn =>
        {
            // The year is the last four characters of the trimmed date, so "12 Mar 1850" gives
            // 1850; a text that does not parse casts to 0, and the upper bound's ">= 1" keeps
            // those rows out of a "to" filter. Only trees of registered kits and matches count, so
            // the page and the total cover the same rows.
            const string From = """
                FROM Ancestry_matchTrees t
                WHERE t.matchid IN (SELECT matchGuid FROM Ancestry_matchGroups UNION SELECT testGuid FROM Ancestry_matchGroups)
                  AND (@surname IS NULL OR t.surname = @surname COLLATE NOCASE)
                  AND (@placeLike IS NULL OR t.birthplace LIKE @placeLike ESCAPE '\' OR t.deathplace LIKE @placeLike ESCAPE '\')
                  AND (@birthYearFrom IS NULL OR CAST(substr(TRIM(t.birthdate), -4) AS INTEGER) >= @birthYearFrom)
                  AND (@birthYearTo IS NULL OR (CAST(substr(TRIM(t.birthdate), -4) AS INTEGER) >= 1 AND CAST(substr(TRIM(t.birthdate), -4) AS INTEGER) <= @birthYearTo))
                  AND (@kitKey IS NULL OR t.matchid IN
                       (SELECT matchGuid FROM Ancestry_matchGroups WHERE testGuid = @kitKey))
                  AND (@personName IS NULL OR lower(trim(COALESCE(t.given, '') || ' ' || COALESCE(t.surname, ''))) = @personName)
                  AND (@personBirthYear IS NULL OR CAST(substr(TRIM(t.birthdate), -4) AS INTEGER) = @personBirthYear)
                """;
            // Wildcards in the input are escaped so it matches as literal text anywhere in either
            // place.
            var placeLike = place is null ? null : "%" + EscapeLike(place) + "%";
            // A profile narrows the search to that kit's matches; an unknown profile is an error.
            string? kitKey = profileId is { } pid
                ? (_profileToKit.GetValueOrDefault(pid) ?? throw new Tools.ToolArgumentException("profile not found")).Key
                : null;
            var args = new { surname, placeLike, birthYearFrom, birthYearTo,
                             kitKey, offset, limit, personName = personName?.Trim().ToLowerInvariant(), personBirthYear };
            const string YearExpr = "CAST(substr(TRIM(t.birthdate), -4) AS INTEGER)";
            // Ties on year are broken by match and position so that paging stays stable.
            var rows = (await conn.QueryAsync(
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
                    return new AncestorSearchRow(IdFor(SrcAncestry, (string)r.MatchKey) ?? 0,
                        seq, JoinName((string)r.Given, (string)r.Surname), (string)r.Surname,
                        seq <= 1 ? null : seq % 2 == 0 ? "M" : "F",
                        NullableYear(r.BirthYear), (string)r.BirthPlace,
                        NullableYear(r.DeathYear), (string)r.DeathPlace);
                }).Where(r => r.OwnerRelativeId != 0).ToList();
            // The same filter and arguments make this count cover the same set as the paged rows.
            var total = await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) " + From, args);
            return (rows, total);
        }, ct);

    /// <summary>A read over the Ancestry tree tables; a database without them has no trees to search.</summary>
    private Task<T> ReadAncestryAsync<T>(Func<SqliteConnection, Task<T>> query, CancellationToken ct) =>
        Has("Ancestry_matchTrees") && Has("Ancestry_matchGroups")
            ? ReadAsync(query, ct)
            : throw new Tools.ToolArgumentException("this database has no Ancestry trees to search");
}
