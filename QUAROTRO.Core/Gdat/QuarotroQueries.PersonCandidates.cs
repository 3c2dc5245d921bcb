/*
 * Finds people whose name contains the search text and returns a capped list with life years, a
 * tree-ancestor flag and each person's largest shared cM.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

public sealed partial class QuarotroQueries
{
    public Task<IReadOnlyList<PersonCandidateRow>> FindPersonCandidatesAsync(string query, int limit, CancellationToken ct = default) =>
        database.ReadAsync<IReadOnlyList<PersonCandidateRow>>(async conn =>
        {
            // The surrounding % makes this a substring match, and the text goes through EscapeLike
            // to pair with the ESCAPE '\' clause below.
            var like = "%" + EscapeLike(query) + "%";
            // Non-ancestors (flag 0) sort first, and within each group the highest shared cM
            // leads.
            var rows = await conn.QueryAsync(
                """
                SELECT p.Id AS PersonId, p.RelativeName AS Name, p.Sex, p.BirthYear, p.DeathYear,
                       COALESCE(p.IsTreeAncestor, 0) AS IsTreeAncestor,
                       (SELECT MAX(CAST(ptr.DNAShared AS REAL)) FROM ProfileToRelative ptr
                         WHERE ptr.RelativeId = p.Id) AS TopSharedCm
                FROM Person p
                WHERE p.RelativeName LIKE @like ESCAPE '\'
                ORDER BY IsTreeAncestor ASC, TopSharedCm DESC
                LIMIT @limit
                """, new { like, limit }).ConfigureAwait(false);

            // Only a flag of exactly 1 becomes true; COALESCE already turned a missing flag into
            // 0.
            return rows.Select(r => new PersonCandidateRow(
                (long)r.PersonId,
                (string)r.Name,
                (string?)r.Sex,
                SqlConvert.NullableLong(r.BirthYear),
                SqlConvert.NullableLong(r.DeathYear),
                SqlConvert.Long(r.IsTreeAncestor) == 1,
                SqlConvert.NullableDouble(r.TopSharedCm))).ToList();
        }, ct);
}
