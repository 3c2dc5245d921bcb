/*
 * Reads the profile-analysis catalog through Dapper, with two paged searches: DNA match segments
 * that overlap a chromosome range for one person, and ancestor rows filtered by name, place, year
 * and profile. Each method runs inside one database.ReadAsync callback that issues two queries on
 * the same connection: a page query with ORDER BY and LIMIT/OFFSET, then a COUNT(*) with the
 * identical WHERE clause. Both queries share a single anonymous argument object, so each filter is
 * bound once and the total reflects every filter but ignores paging.
 */
using Dapper;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// Read-only query methods for the profile-analysis catalog.
/// Every query parameter is bound by name; no user input is pasted into SQL text.
/// </summary>
public sealed partial class QuarotroQueries
{
    /// <summary>
    /// Returns segments (Matches rows) that overlap the [start,end] range on the given chromosome
    /// and involve the given profile person, with cMs at least minCm (or unknown).
    /// Server-side pagination via offset/limit; the total count ignores paging.
    /// </summary>
    public Task<(IReadOnlyList<SegmentRow> Segments, long Total)> GetChromosomeOverlapAsync(
        long profilePersonId, int chr, double start, double end, double minCm,
        int offset, int limit, CancellationToken ct = default)
    {
        return database.ReadAsync(
            async conn =>
            {
                // One argument object feeds both queries, so the page and the count always see the
                // same filter values.
                var args = new
                {
                    profilePersonId, chr, start, end, minCm, offset, limit
                };

                // Overlap is a closed-interval test: with range [100,200], a segment [150,300]
                // passes (150<=200, 300>=100), one ending exactly at 100 also passes, and
                // [201,300] fails. The REAL casts make comparisons and ordering numeric whatever
                // type the columns hold. A null cMs is kept rather than filtered out. The trailing
                // key columns make the sort order stable, so consecutive pages neither skip nor
                // repeat rows. For example, offset 40 with limit 20 yields rows 41–60.
                var rows = (await conn.QueryAsync(
                    "SELECT m.RelativeId1, m.RelativeId2, m.MatchSource, m.Chr, m.StartPoint, m.EndPoint, m.cMs, m.SNPs\n" +
                    "FROM Matches m\n" +
                    "WHERE (m.RelativeId1 = @profilePersonId OR m.RelativeId2 = @profilePersonId)\n" +
                    "  AND m.Chr = @chr\n" +
                    "  AND CAST(m.StartPoint AS REAL) <= @end\n" +
                    "  AND CAST(m.EndPoint AS REAL) >= @start\n" +
                    "  AND (m.cMs IS NULL OR CAST(m.cMs AS REAL) >= @minCm)\n" +
                    "ORDER BY CAST(m.StartPoint AS REAL), m.RelativeId1, m.RelativeId2, m.MatchSource\n" +
                    "LIMIT @limit OFFSET @offset", args)).Select(MapSegment).ToList();

                // This WHERE clause must stay identical to the page query's, or Total will
                // disagree with the rows that can actually be paged through.
                long total = await conn.ExecuteScalarAsync<long>(
                    "SELECT COUNT(*) FROM Matches m\n" +
                    "WHERE (m.RelativeId1 = @profilePersonId OR m.RelativeId2 = @profilePersonId)\n" +
                    "  AND m.Chr = @chr\n" +
                    "  AND CAST(m.StartPoint AS REAL) <= @end\n" +
                    "  AND CAST(m.EndPoint AS REAL) >= @start\n" +
                    "  AND (m.cMs IS NULL OR CAST(m.cMs AS REAL) >= @minCm)", args);

                return ((IReadOnlyList<SegmentRow>)rows, total);
            },
            ct);
    }

    /// <summary>
    /// Searches Ahnentafels rows by surname, place, and birth-year range; optional
    /// relative_id IN (SELECT RelativeId FROM ProfileToRelative WHERE ProfileId=@profileId).
    /// Optional personName + personBirthYear filters restrict the result to rows whose trimmed,
    /// lower-cased name and birth year match.
    /// </summary>
    public Task<(IReadOnlyList<AncestorSearchRow> Rows, long Total)> SearchAncestorsAsync(
        string surname, string place,
        long? birthYearFrom, long? birthYearTo, long? profileId,
        int offset, int limit, CancellationToken ct = default,
        string? personName = null, long? personBirthYear = null)
    {
        return database.ReadAsync(
            async conn =>
            {
                // The name is trimmed and lower-cased here to match lower(trim(a.Name)) on the SQL
                // side. A null personName stays null, which disables that filter.
                var normalizedPersonName = personName?.Trim().ToLowerInvariant();
                // Each nullable argument switches its filter off when null, through the "@x IS
                // NULL OR ..." pattern. placeLike wraps the place in % on both sides for a
                // substring match, and stays null when place is null, so it is never evaluated
                // then.
                var args = new
                {
                    surname, place,
                    placeLike = place == null ? null : "%" + EscapeLike(place) + "%",
                    birthYearFrom, birthYearTo, profileId, offset, limit,
                    personName = normalizedPersonName, personBirthYear
                };

                // Surname matches either the standardized or the raw surname, ignoring case. The
                // place filter matches the birth or death place. The profile filter keeps only
                // relatives linked to that profile in ProfileToRelative. Ordering by BirthYear,
                // RelativeId and Seq gives a fixed order for paging.
                var rows = (await conn.QueryAsync(
                    "SELECT a.RelativeId AS OwnerRelativeId, a.Seq, a.Name, a.Surname, a.Sex,\n" +
                    "       a.BirthYear, a.BirthPlace, a.DeathYear, a.DeathPlace\n" +
                    "FROM Ahnentafels a\n" +
                    "WHERE (@surname IS NULL OR a.StdSurname = @surname COLLATE NOCASE OR a.Surname = @surname COLLATE NOCASE)\n" +
                    "  AND (@place IS NULL OR a.BirthPlace LIKE @placeLike ESCAPE '\\' OR a.DeathPlace LIKE @placeLike ESCAPE '\\')\n" +
                    "  AND (@birthYearFrom IS NULL OR a.BirthYear >= @birthYearFrom)\n" +
                    "  AND (@birthYearTo IS NULL OR a.BirthYear <= @birthYearTo)\n" +
                    "  AND (@personName IS NULL OR lower(trim(a.Name)) = @personName)\n" +
                    "  AND (@personBirthYear IS NULL OR a.BirthYear = @personBirthYear)\n" +
                    "  AND (@profileId IS NULL OR a.RelativeId IN\n" +
                    "       (SELECT ptr.RelativeId FROM ProfileToRelative ptr WHERE ptr.ProfileId = @profileId))\n" +
                    "ORDER BY a.BirthYear, a.RelativeId, a.Seq\n" +
                    "LIMIT @limit OFFSET @offset", args))
                    .Select(r => new AncestorSearchRow(
                        (long)r.OwnerRelativeId,
                        SqlConvert.Long(r.Seq),
                        (string?)r.Name,
                        (string?)r.Surname,
                        (string?)r.Sex,
                        SqlConvert.NullableLong(r.BirthYear),
                        (string?)r.BirthPlace,
                        SqlConvert.NullableLong(r.DeathYear),
                        (string?)r.DeathPlace))
                    .ToList();

                // Repeats the page query's filters without ORDER BY or LIMIT, so Total counts all
                // matching ancestors. Any filter change must be made in both queries.
                long total = await conn.ExecuteScalarAsync<long>(
                    "SELECT COUNT(*) FROM Ahnentafels a\n" +
                    "WHERE (@surname IS NULL OR a.StdSurname = @surname COLLATE NOCASE OR a.Surname = @surname COLLATE NOCASE)\n" +
                    "  AND (@place IS NULL OR a.BirthPlace LIKE @placeLike ESCAPE '\\' OR a.DeathPlace LIKE @placeLike ESCAPE '\\')\n" +
                    "  AND (@birthYearFrom IS NULL OR a.BirthYear >= @birthYearFrom)\n" +
                    "  AND (@birthYearTo IS NULL OR a.BirthYear <= @birthYearTo)\n" +
                    "  AND (@personName IS NULL OR lower(trim(a.Name)) = @personName)\n" +
                    "  AND (@personBirthYear IS NULL OR a.BirthYear = @personBirthYear)\n" +
                    "  AND (@profileId IS NULL OR a.RelativeId IN\n" +
                    "       (SELECT ptr.RelativeId FROM ProfileToRelative ptr WHERE ptr.ProfileId = @profileId))", args);

                return ((IReadOnlyList<AncestorSearchRow>)rows, total);
            },
            ct);
    }
}
