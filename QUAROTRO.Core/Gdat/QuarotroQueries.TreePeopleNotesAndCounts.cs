/*
 * Read-only queries: a name search over Ahnentafels rows, plus counts and existence checks keyed
 * by relative or person id. Each public method runs its SQL inside database.ReadAsync with a
 * Dapper connection and passes the cancellation token through. MapIcw turns one dynamic result row
 * into an IcwRow.
 */
using Dapper;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

public sealed partial class QuarotroQueries
{
    public Task<IReadOnlyList<TreePersonRow>> SuggestTreePeopleAsync(string partial, int limit,
                                                                     CancellationToken ct = default)
        => database.ReadAsync(async conn =>
               {
                   // Spaces and commas both split words, blanks are dropped and at most four words
                   // are kept, so "smith, john" gives ["smith", "john"].
                   var words = partial.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                      .Take(4).ToArray();
                   // Input with no words returns an empty list without querying.
                   if (words.Length == 0) return (IReadOnlyList<TreePersonRow>)Array.Empty<TreePersonRow>();

                   var p = new DynamicParameters();
                   p.Add("limit", limit);
                   // Each word adds a LIKE condition, all joined with AND, so a name must contain
                   // every word in any order.
                   var conds = new List<string> { "a.Name IS NOT NULL AND a.Name != '' AND a.Seq > 1" };
                   for (var i = 0; i < words.Length; i++)
                   {
                       // The word goes through EscapeLike and is wrapped in % for a substring
                       // match, with a backslash as the ESCAPE character.
                       p.Add($"w{i}", $"%{EscapeLike(words[i])}%");
                       conds.Add($"a.Name LIKE @w{i} ESCAPE '\\'");
                   }

                   // Grouping on lower-cased trimmed name plus birth year merges matching rows
                   // across trees; Trees counts the distinct RelativeId values and ranks the
                   // results.
                   var rows = await conn.QueryAsync(
                       "SELECT MIN(trim(a.Name)) AS Name, a.BirthYear AS BirthYear, COUNT(DISTINCT a.RelativeId) AS Trees\nFROM Ahnentafels a\nWHERE " + string.Join(" AND ", conds) + "\nGROUP BY lower(trim(a.Name)), a.BirthYear\nORDER BY Trees DESC, Name\nLIMIT @limit", p);
                   return rows.Select(r => new TreePersonRow((string)r.Name, SqlConvert.NullableLong(r.BirthYear), SqlConvert.Long(r.Trees))).ToList();
               }, ct);

    /// <summary>
    /// Any notes row at all gives true.
    /// </summary>
    public Task<bool> HasNotesAsync(long relativeId, CancellationToken ct = default)
        => database.ReadAsync(async conn =>
               await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM RelativeNotes WHERE RelativeId = @relativeId", new { relativeId }) > 0,
               ct);

    public Task<long> CountHubMembershipsAsync(long personId, CancellationToken ct = default)
        => database.ReadAsync(async conn =>
               await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM AncestorHubMember WHERE PersonId = @personId", new { personId }),
               ct);

    public Task<long> CountAhnentafelEntriesAsync(long relativeId, CancellationToken ct = default)
        => database.ReadAsync(async conn =>
               await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Ahnentafels WHERE RelativeId = @relativeId", new { relativeId }),
               ct);

    /// <summary>
    /// OtherRelativeId is cast directly, while the other columns pass through SqlConvert to allow
    /// nulls.
    /// </summary>
    private static IcwRow MapIcw(dynamic r) => new(
        (long)r.OtherRelativeId,
        SqlConvert.NullableLong(r.MatchSource),
        SqlConvert.NullableDouble(r.cMs),
        SqlConvert.NullableLong(r.NumSegments),
        SqlConvert.NullableDouble(r.LargestSegment));
}
