/*
 * Finds people who appear in both of two match trees by joining the tree table to itself on given
 * name, surname and birthdate suffix, then maps each grouped row into a CommonAncestorRow.
 * FirstEntity and SecondEntity must be set before the query runs, because their keys select the
 * two trees.
 */
using Dapper;
using Gdat.Data;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

public sealed partial class GatherStore : IQuarotroStore, IAsyncDisposable
{
    private sealed partial class CommonAncestorState
    {
        public Entity FirstEntity = null!, SecondEntity = null!;
        public GatherStore Store = null!;
        /// <summary>
        /// Assigned by ??= on the first query, so later calls on the same state reuse this mapping
        /// lambda.
        /// </summary>
        public Func<dynamic, CommonAncestorRow>? RowFactory;

        /// <summary>
        /// People found in both match trees with the same given name and surname (case-insensitive)
        /// and the same last four characters of the birthdate, each below the tree's root (relid > 1).
        /// Each row is keyed on lower-cased given|surname|birth year.
        /// </summary>
        internal async Task<IReadOnlyList<CommonAncestorRow>> QueryCommonAncestorsAsync(SqliteConnection conn)
        {
            // Grouping collapses repeated matches, so each person appears once with the smallest
            // relid seen in each tree, and LIMIT caps the result at 50 people.
            var rows = await conn.QueryAsync(@"SELECT ta.given AS Given, ta.surname AS Surname,
       CAST(substr(TRIM(ta.birthdate), -4) AS INTEGER) AS BirthYear,
       MIN(CAST(ta.relid AS INTEGER)) AS SeqA, MIN(CAST(tb.relid AS INTEGER)) AS SeqB
FROM Ancestry_matchTrees ta
JOIN Ancestry_matchTrees tb
  ON lower(ta.given) = lower(tb.given)
 AND lower(ta.surname) = lower(tb.surname)
 AND COALESCE(substr(TRIM(ta.birthdate), -4), '') = COALESCE(substr(TRIM(tb.birthdate), -4), '')
WHERE ta.matchid = @keyA AND tb.matchid = @keyB
  AND ta.given IS NOT NULL AND ta.given != ''
  AND ta.surname IS NOT NULL AND ta.surname != ''
  AND CAST(ta.relid AS INTEGER) > 1 AND CAST(tb.relid AS INTEGER) > 1
GROUP BY lower(ta.given), lower(ta.surname), COALESCE(substr(TRIM(ta.birthdate), -4), '')
LIMIT 50",
                new { keyA = FirstEntity.Key, keyB = SecondEntity.Key });

            return rows.Select(RowFactory ??= (dynamic r) =>
            {
                var name = JoinName((string)r.Given, (string)r.Surname);
                long? birthYear = NullableYear(r.BirthYear);
                // For example, John, SMITH and 1850 give "john|smith|1850"; a null year leaves the
                // key ending in a bare pipe.
                var key = $"{((string)r.Given).ToLowerInvariant()}|{((string)r.Surname).ToLowerInvariant()}|{birthYear}";
                return new CommonAncestorRow(
                    AncestorPersonId: 0,
                    "gather-trees",
                    GenerationLog2(SqlConvert.NullableLong(r.SeqA)),
                    GenerationLog2(SqlConvert.NullableLong(r.SeqB)),
                    IsMrca: null,
                    RelationshipLabel: null,
                    AncestorKey: key,
                    AncestorName: name);
            }).ToList();
        }
    }
}
