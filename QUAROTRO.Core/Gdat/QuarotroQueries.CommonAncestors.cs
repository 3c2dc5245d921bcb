/*
 * Looks up the ancestors two people share, preferring stored common-ancestor results and falling
 * back to intersecting each person's local ancestor sets. Both queries run inside one read
 * callback on the same connection, and the fallback runs only when the stored lookup returns
 * nothing. Stored rows match the pair in either order and come back with most-recent common
 * ancestors first, then by GenerationA.
 */
using Dapper;
using Gdat.Data;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

public sealed partial class QuarotroQueries
{
    // ---------- Common ancestors -------------------------------------------

    public async Task<IReadOnlyList<CommonAncestorRow>> GetCommonAncestorsAsync(
        long idA, long idB, CancellationToken ct = default)
    {
        // The read callback receives an open connection and the cancellation token, so both
        // queries share one connection.
        return await database.ReadAsync(async conn =>
        {
            // First try the stored common-ancestor results.
            var merged = (await conn.QueryAsync(
                """
                SELECT pca.AncestorPersonId, pca.Provider, pca.GenerationA, pca.GenerationB,
                       pca.IsMrca, pca.RelationshipLabel
                FROM PersonCommonAncestor pca
                WHERE (pca.PersonIdA = @idA AND pca.PersonIdB = @idB)
                   OR (pca.PersonIdA = @idB AND pca.PersonIdB = @idA)
                ORDER BY pca.IsMrca DESC, pca.GenerationA
                """,
                new { idA, idB }))
                .Select(r => new CommonAncestorRow(
                    (long)r.AncestorPersonId,
                    (string)r.Provider,
                    SqlConvert.NullableLong(r.GenerationA),
                    SqlConvert.NullableLong(r.GenerationB),
                    SqlConvert.NullableLong(r.IsMrca),
                    (string)r.RelationshipLabel))
                .ToList();

            // Any stored row wins outright, and local trees are not merged in. Only an empty
            // result reaches the fallback, which groups shared ancestors to one row each, caps
            // them at 50 and tags them "local-trees" with no generation data.
            if (merged.Count > 0) return merged;

            // Fallback: walk local AhnentafelPersons sets for both persons.
            return (await conn.QueryAsync(
                """
                SELECT a.AncestorPersonId
                FROM AhnentafelPersons a
                JOIN AhnentafelPersons b ON b.AncestorPersonId = a.AncestorPersonId
                WHERE a.OwnerPersonId = @idA AND b.OwnerPersonId = @idB
                GROUP BY a.AncestorPersonId
                LIMIT 50
                """,
                new { idA, idB }))
                .Select(r => new CommonAncestorRow(
                    (long)r.AncestorPersonId, "local-trees",
                    null, null, null, null, null, null))
                .ToList();
        }, ct);
    }
}
