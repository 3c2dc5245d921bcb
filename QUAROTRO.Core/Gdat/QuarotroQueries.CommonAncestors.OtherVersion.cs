/*
 * Finds ancestors shared by two people. It first reads stored pairs from PersonCommonAncestor. If
 * that finds nothing, it joins each person's AhnentafelPersons rows on a shared ancestor id and
 * returns those ancestors tagged "local-trees", without generation, MRCA or label values.
 */
using Dapper;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

public sealed partial class QuarotroQueries
{
    /// <summary>
    /// Common ancestors via PersonCommonAncestor, then deep Ahnentafel tables fallback.
    /// </summary>
    public Task<IReadOnlyList<CommonAncestorRow>> GetCommonAncestorsAsync(
        long idA,
        long idB,
        CancellationToken ct = default)
    {
        // Both queries run inside one ReadAsync callback, so they share a connection and the
        // cancellation token.
        return database.ReadAsync<IReadOnlyList<CommonAncestorRow>>(async conn =>
        {
            // The OR matches a pair stored in either argument order; rows flagged IsMrca sort
            // first.
            var results = (await conn.QueryAsync(
                """
                SELECT pca.AncestorPersonId, pca.Provider, pca.GenerationA, pca.GenerationB,
                       pca.IsMrca, pca.RelationshipLabel
                FROM PersonCommonAncestor pca
                WHERE (pca.PersonIdA = @idA AND pca.PersonIdB = @idB)
                   OR (pca.PersonIdA = @idB AND pca.PersonIdB = @idA)
                ORDER BY pca.IsMrca DESC, pca.GenerationA
                """, new { idA, idB }))
                .Select(r => new CommonAncestorRow(
                    (long)r.AncestorPersonId,
                    (string)r.Provider,
                    SqlConvert.NullableLong(r.GenerationA),
                    SqlConvert.NullableLong(r.GenerationB),
                    SqlConvert.NullableLong(r.IsMrca),
                    (string)r.RelationshipLabel))
                .ToList();

            // Any stored row ends the lookup, so the fallback runs only when the pair has none.
            if (results.Count > 0)
            {
                return results;
            }

            // GROUP BY keeps one row per shared ancestor; LIMIT 50 caps it without any ordering.
            results = (await conn.QueryAsync(
                """
                SELECT a.AncestorPersonId
                FROM AhnentafelPersons a
                JOIN AhnentafelPersons b ON b.AncestorPersonId = a.AncestorPersonId
                WHERE a.OwnerPersonId = @idA AND b.OwnerPersonId = @idB
                GROUP BY a.AncestorPersonId
                LIMIT 50
                """, new { idA, idB }))
                .Select(r => new CommonAncestorRow(
                    (long)r.AncestorPersonId,
                    "local-trees",
                    null,
                    null,
                    null,
                    null))
                .ToList();

            // This may be empty when neither source has a shared ancestor.
            return results;
        }, ct);
    }
}
