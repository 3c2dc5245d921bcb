using System.Data;
using Dapper;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// Named queries against the GDAT tables. Thin over
/// GdatDatabase — the reads come from here instead of being open-coded at
/// call sites.
/// </summary>
public sealed partial class QuarotroQueries
{
    /// <summary>
    /// Person rows whose RelativeName contains the given fragment —
    /// case-insensitively (SQLite LIKE is case-insensitive by default).
    /// Escapes LIKE metacharacters in the caller's fragment.
    /// Ordered by ascending IsTreeAncestor then descending TopSharedCm,
    /// mirroring the point view's anchor ranking (IS_TREE_ANCESTOR=0
    /// first, then SHARED_CM DESC).
    /// </summary>
    public Task<IReadOnlyList<PersonCandidateRow>> FindPersonCandidatesAsync(
        string query, int limit, CancellationToken ct = default)
        => database.ReadAsync<IReadOnlyList<PersonCandidateRow>>(async conn =>
        {
            // Wraps the escaped fragment in % so it matches anywhere in the name; an empty query
            // becomes "%%" and matches every row with a non-null RelativeName, capped by limit.
            var like = "%" + EscapeLike(query) + "%";
            // ORDER BY uses the COALESCE alias, so a null IsTreeAncestor sorts with the 0 rows. A
            // person with no ProfileToRelative rows gets a null TopSharedCm, which SQLite sorts
            // last under DESC.
            var rows = await conn.QueryAsync(
                @"SELECT p.Id AS PersonId, p.RelativeName AS Name, p.Sex, p.BirthYear, p.DeathYear,
       COALESCE(p.IsTreeAncestor, 0) AS IsTreeAncestor,
       (SELECT MAX(CAST(ptr.DNAShared AS REAL)) FROM ProfileToRelative ptr
         WHERE ptr.RelativeId = p.Id) AS TopSharedCm
FROM Person p
WHERE p.RelativeName LIKE @like ESCAPE '\'
ORDER BY IsTreeAncestor ASC, TopSharedCm DESC
LIMIT @limit",
                new { like, limit });
            // IsTreeAncestor is true only for the exact value 1; any other non-zero value reads as
            // false here even though it sorted after 0.
            return rows.Select(r => new PersonCandidateRow(
                    PersonId: (long)r.PersonId,
                    Name: (string)r.Name,
                    Sex: (string?)r.Sex,
                    BirthYear: SqlConvert.NullableLong(r.BirthYear),
                    DeathYear: SqlConvert.NullableLong(r.DeathYear),
                    IsTreeAncestor: SqlConvert.Long(r.IsTreeAncestor) == 1,
                    TopSharedCm: SqlConvert.NullableDouble(r.TopSharedCm)))
                .ToList();
        }, ct);

    /// <summary>True when a genealogist-entered note exists for a person
    /// (RelativeNotes.RelativeId = Person.Id).</summary>
    public Task<bool> HasNotesAsync(long relativeId, CancellationToken ct = default)
        => database.ReadAsync(async conn =>
            await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM RelativeNotes WHERE RelativeId = @relativeId",
                new { relativeId }) > 0,
            ct);

    /// <summary>
    /// Counts AncestorHubMember rows for the person; duplicates are counted separately and a person
    /// with none gives 0.
    /// </summary>
    public Task<long> CountHubMembershipsAsync(long personId,
        CancellationToken ct = default)
        => database.ReadAsync(async conn =>
            await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM AncestorHubMember WHERE PersonId = @personId",
                new { personId }),
            ct);

    /// <summary>
    /// Counts Ahnentafels rows keyed by RelativeId, returning 0 when the person has no chart
    /// entries.
    /// </summary>
    public Task<long> CountAhnentafelEntriesAsync(long relativeId,
        CancellationToken ct = default)
        => database.ReadAsync(async conn =>
            await conn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM Ahnentafels WHERE RelativeId = @relativeId",
                new { relativeId }),
            ct);
}
