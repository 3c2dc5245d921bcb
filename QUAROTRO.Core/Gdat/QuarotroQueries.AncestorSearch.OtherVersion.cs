/*
 * Searches ancestor rows in the Ahnentafels table by optional filters and returns one page of
 * matches plus the count of all matches. Both queries run on the same connection inside one
 * database read: a paged select, then a count that repeats the same WHERE clause and parameters,
 * so Total ignores offset and limit.
 */
using Dapper;
using Gdat.Core;
using Gdat.Data;
using Gdat.Data.GdatOperations;
using Gdat.Data.Models;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

/// <summary>Ahnentafel searches.</summary>
public sealed partial class QuarotroQueries
{
    public Task<(IReadOnlyList<AncestorSearchRow> Rows, long Total)> SearchAncestorsAsync(
        string? surname, string? place, long? birthYearFrom, long? birthYearTo,
        long? profileId, int offset, int limit, CancellationToken ct = default)
    {
        return database.ReadAsync<(IReadOnlyList<AncestorSearchRow>, long)>(async (SqliteConnection conn) =>
        {
            // placeLike wraps the escaped place in percent signs, so "York" becomes the
            // contains-pattern "%York%". The SQL names backslash as the LIKE escape character.
            var args = new
            {
                surname, place,
                placeLike = place is null ? null : "%" + EscapeLike(place) + "%",
                birthYearFrom, birthYearTo, profileId, offset, limit,
            };
            // SQLite sorts null BirthYear first in ascending order, and RelativeId then Seq break
            // ties between equal years. Either birth-year bound drops rows whose BirthYear is
            // null.
            var rows = (await conn.QueryAsync(@"SELECT a.RelativeId AS OwnerRelativeId, a.Seq, a.Name, a.Surname, a.Sex,
       a.BirthYear, a.BirthPlace, a.DeathYear, a.DeathPlace
FROM Ahnentafels a
WHERE (@surname IS NULL OR a.StdSurname = @surname COLLATE NOCASE OR a.Surname = @surname COLLATE NOCASE)
  AND (@place IS NULL OR a.BirthPlace LIKE @placeLike ESCAPE '\' OR a.DeathPlace LIKE @placeLike ESCAPE '\')
  AND (@birthYearFrom IS NULL OR a.BirthYear >= @birthYearFrom)
  AND (@birthYearTo IS NULL OR a.BirthYear <= @birthYearTo)
  AND (@profileId IS NULL OR a.RelativeId IN
       (SELECT ptr.RelativeId FROM ProfileToRelative ptr WHERE ptr.ProfileId = @profileId))
ORDER BY a.BirthYear, a.RelativeId, a.Seq
LIMIT @limit OFFSET @offset", args)).Select(r => new AncestorSearchRow(
                (long)r.OwnerRelativeId,
                SqlConvert.Long(r.Seq),
                (string?)r.Name,
                (string?)r.Surname,
                (string?)r.Sex,
                SqlConvert.NullableLong(r.BirthYear),
                (string?)r.BirthPlace,
                SqlConvert.NullableLong(r.DeathYear),
                (string?)r.DeathPlace)).ToList();
            // This WHERE clause must stay identical to the select above, or Total will disagree
            // with the rows returned.
            var total = await conn.ExecuteScalarAsync<long>(@"SELECT COUNT(*) FROM Ahnentafels a
WHERE (@surname IS NULL OR a.StdSurname = @surname COLLATE NOCASE OR a.Surname = @surname COLLATE NOCASE)
  AND (@place IS NULL OR a.BirthPlace LIKE @placeLike ESCAPE '\' OR a.DeathPlace LIKE @placeLike ESCAPE '\')
  AND (@birthYearFrom IS NULL OR a.BirthYear >= @birthYearFrom)
  AND (@birthYearTo IS NULL OR a.BirthYear <= @birthYearTo)
  AND (@profileId IS NULL OR a.RelativeId IN
       (SELECT ptr.RelativeId FROM ProfileToRelative ptr WHERE ptr.ProfileId = @profileId))", args);
            return ((IReadOnlyList<AncestorSearchRow>)rows, total);
        }, ct);
    }
}
