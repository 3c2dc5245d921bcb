using Dapper;
using Gdat.Data;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// Live read-only <see cref="IQuarotroStore"/> over a Gather SQLite database. Connections are opened per call.
///
/// <para>
/// Ancestors (<see cref="GetAncestorsAsync"/>) come from the tester's public family tree. They are only
/// exposed on an AncestryDNA profile: <see cref="GetAncestorsAsync"/> reads <c>Ancestry_matchTrees</c>
/// keyed by the profile's own key. <c>Seq</c> is the binary-pedigree tag (1 = self,
/// 2..3 = father/mother, 4..7 = grandparents, …).
/// </para>
/// </summary>
public sealed partial class GatherStore : IQuarotroStore
{
    public async Task<IReadOnlyList<AncestorEntry>> GetAncestorsAsync(long ownerPersonId, CancellationToken ct = default)
    {
        var entity = RequireEntity(ownerPersonId);
        // A profile from another source has no tree here, so it gets an empty list rather than an
        // error. Missing tables are treated the same way.
        if(entity.Source != Source.Ancestry || !Has("Ancestry_matchTrees"))
        {
            return Array.Empty<AncestorEntry>();
        }

        // CAST(relid AS INTEGER) reads both TEXT and INTEGER columns; rows at Seq <= 0 are excluded.
        return await ReadAsync(async conn => (IReadOnlyList<AncestorEntry>)(await conn.QueryAsync(
            """
            SELECT CAST(relid AS INTEGER) AS Seq, surname AS Surname, given AS Given,
                   birthdate AS BirthDate, birthplace AS BirthPlace,
                   deathdate AS DeathDate, deathplace AS DeathPlace
            FROM Ancestry_matchTrees
            WHERE matchid = @key AND CAST(relid AS INTEGER) > 0
            ORDER BY CAST(relid AS INTEGER)
            """, new { key = entity.Key })).Select(r =>
            {
                long seq = SqlConvert.Long(r.Seq);
                return new AncestorEntry(
                    seq,
                    (string?)r.Surname,
                    JoinName((string?)r.Given ?? "", (string?)r.Surname ?? ""),
                    seq == 1 ? null : seq % 2 == 0 ? "M" : "F",
                    ExtractYear((string?)r.BirthDate),
                    (string?)r.BirthPlace,
                    ExtractYear((string?)r.DeathDate),
                    (string?)r.DeathPlace,
                    null);
            }).ToList(), ct);
    }

    public async Task<(IReadOnlyList<AncestorSearchRow> Rows, long Total)> SearchAncestorsAsync(
        string? surname,
        string? place,
        long? birthYearFrom,
        long? birthYearTo,
        long? profileId,
        int offset,
        int limit,
        CancellationToken ct = default)
    {
        if(!Has("Ancestry_matchTrees"))
        {
            return (Array.Empty<AncestorSearchRow>(), 0);
        }

        string? kitKey = null;
        if(profileId is { } pid)
        {
            // An unknown profile id is an error, but a known non-Ancestry profile just yields an
            // empty page.
            var entity = _profileToKit.GetValueOrDefault(pid) ?? throw new Tools.ToolArgumentException("profile not found");
            if(entity.Source != Source.Ancestry)
            {
                return (Array.Empty<AncestorSearchRow>(), 0);
            }
            kitKey = entity.Key;
        }

        return await ReadAsync(async conn =>
        {
            string where = """
                FROM Ancestry_matchTrees AS t
                JOIN Ancestry_matchInformation AS m ON m.matchid = t.matchid
                WHERE 1=1
                """;
            var p = new DynamicParameters();
            if(!string.IsNullOrWhiteSpace(surname))
            {
                where += " AND t.surname LIKE @surname ESCAPE '\\'";
                // The surname is a prefix match, and EscapeLike makes user-typed % and _ literal.
                // For example, "O_Br" only matches surnames that start with that exact text.
                p.Add("surname", EscapeLike(surname) + "%");
            }
            if(!string.IsNullOrWhiteSpace(place))
            {
                where += " AND (t.birthplace LIKE @place ESCAPE '\\' OR t.deathplace LIKE @place ESCAPE '\\' OR t.marriageplace LIKE @place ESCAPE '\\')";
                // The place may appear anywhere in the birth, death or marriage place.
                p.Add("place", "%" + EscapeLike(place!) + "%");
            }
            // Birth dates are stored as d/m/yyyy; the year is the last token (after the last '/').
            string year = "CAST(REPLACE(t.birthdate, RTRIM(t.birthdate, '0123456789'), '') AS INTEGER)";
            // The year expression strips the trailing run of digits to get a prefix, then removes
            // that prefix. For "3/4/1850" the prefix is "3/4/" and the result is 1850. A date
            // ending in a non-digit yields no year, so it fails both bounds.
            if(birthYearFrom is not null)
            {
                where += $" AND {year} >= @from";
                p.Add("from", birthYearFrom);
            }
            if(birthYearTo is not null)
            {
                where += $" AND {year} <= @to";
                p.Add("to", birthYearTo);
            }
            if(kitKey is not null)
            {
                where += " AND t.matchid = @kitKey";
                p.Add("kitKey", kitKey);
            }

            // The count runs before limit and offset are added, so Total covers every matching
            // row, not just the current page.
            long total = await conn.ExecuteScalarAsync<long>($"SELECT COUNT(*) {where}", p);
            p.Add("limit", limit);
            p.Add("offset", offset);
            var rows = await conn.QueryAsync(
                $"""
                SELECT m.matchGuid AS MatchKey, m.person AS FamilyTreeOwner,
                       t.given AS Given, t.surname AS Surname, t.birthdate AS BirthDate,
                       t.birthplace AS BirthPlace, t.deathdate AS DeathDate, t.deathplace AS DeathPlace,
                       m.matchedgivenname AS OwnerGiven, m.matchedsurname AS OwnerSurname, m.matchedsex AS OwnerSex
                {where}
                ORDER BY t.surname, t.given
                LIMIT @limit OFFSET @offset
                """,
                p);
            // map rows
            var list = new List<AncestorSearchRow>();
            foreach(dynamic r in rows)
            {
                // A null match guid becomes "", so it still maps to a profile.
                string matchKey = (string)(r.MatchKey ?? "");
                // Every tree owner seen here becomes a profile id. A new one is registered below
                // so later calls that use this id through RequireEntity or _profileToKit resolve
                // it.
                var (p2, isNew) = GetOrCreate(Source.Ancestry, matchKey, false);
                list.Add(new AncestorSearchRow(
                    ProfileId: p2.Id,
                    MatchKey: matchKey,
                    FamilyTreeOwner: (string?)r.FamilyTreeOwner,
                    AncestorGiven: (string?)r.Given,
                    AncestorSurname: (string?)r.Surname,
                    BirthDate: (string?)r.BirthDate,
                    BirthPlace: (string?)r.BirthPlace,
                    DeathDate: (string?)r.DeathDate,
                    DeathPlace: (string?)r.DeathPlace,
                    OwnerGiven: (string?)r.OwnerGiven,
                    OwnerSurname: (string?)r.OwnerSurname,
                    OwnerSex: (string?)r.OwnerSex));
                if(isNew)
                {
                    // A name is stored only when both owner name parts are present. Otherwise the
                    // identity is nameless and FindPersonCandidatesAsync never returns it.
                    _identities.Add(new PersonIdentity(p2.Id, (string?)r.OwnerGiven is { } og && (string?)r.OwnerSurname is { } os ? JoinName(og, os) : null, (string?)r.OwnerSex));
                    // Search results are always matches, never kits, so IsKit is false.
                    _profileToKit[p2.Id] = new(p2.Id, Source.Ancestry, matchKey, false);
                }
            }
            return ((IReadOnlyList<AncestorSearchRow>)list, total);
        }, ct);
    }

    public async Task<IReadOnlyList<CommonAncestorRow>> GetCommonAncestorsAsync(long idA, long idB, CancellationToken ct = default)
    {
        var a = RequireEntity(idA);
        var b = RequireEntity(idB);
        if(a.Source != Source.Ancestry || b.Source != Source.Ancestry || !Has("Ancestry_matchTrees"))
        {
            return Array.Empty<CommonAncestorRow>();
        }
        return await ReadAsync(async conn =>
        {
            // join the two trees on surname+given, keeping non-empty surnames
            string sql = """
                WITH tA AS (SELECT * FROM Ancestry_matchTrees WHERE matchid = @ka),
                     tB AS (SELECT * FROM Ancestry_matchTrees WHERE matchid = @kb)
                SELECT tA.surname AS SharedSurname,
                       COALESCE(tA.given, tB.given) AS SharedGiven,
                       tA.birthdate AS ABirth, tB.birthdate AS BBirth,
                       tA.birthplace AS APlace, tB.birthplace AS BPlace
                FROM tA JOIN tB
                ON tA.surname = tB.surname AND tA.given = tB.given
                WHERE tA.surname IS NOT NULL AND tA.surname <> ''
                """;
            var pa = new { ka = a.Key, kb = b.Key };
            var rows = (await conn.QueryAsync(sql, pa))
                .Select(r => new CommonAncestorRow(
                    (string?)r.SharedSurname,
                    (string?)r.SharedGiven,
                    (string?)r.ABirth,
                    (string?)r.BBirth,
                    (string?)r.APlace,
                    (string?)r.BPlace));
            return (IReadOnlyList<CommonAncestorRow>)rows.ToArray();
        }, ct);
    }

    public Task<IReadOnlyList<HubRow>> GetHubsAsync(long profileId, int top, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<HubRow>>(Array.Empty<HubRow>());

    public Task<IReadOnlyList<HubMemberRow>> GetHubMembersAsync(long hubId, int limit, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<HubMemberRow>>(Array.Empty<HubMemberRow>());

    public Task<IReadOnlyList<PersonCandidateRow>> FindPersonCandidatesAsync(string query, int limit, CancellationToken ct = default)
    {
        // Case-insensitive containment over identity names, capped at limit.
        string needle = query.Trim();
        // An empty or whitespace query trims to "", which matches every named identity up to
        // limit. Identities without a name never match.
        IReadOnlyList<PersonCandidateRow> matches = _identities.Where(p => p.Name?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false).Take(limit)
            .Select(p => new PersonCandidateRow(p.Id, p.Name, p.Sex, null, null, false, null))
            .ToList();
        return Task.FromResult(matches);
    }

    public async Task<bool> HasNotesAsync(long personId, CancellationToken ct = default)
        => (await GetNotesAsync(personId, ct)).Count > 0;

    public async Task<IReadOnlyList<NoteRow>> GetNotesAsync(long personId, CancellationToken ct = default)
    {
        var entity = RequireEntity(personId);
        // Each source keeps notes in its own table and column. The names come only from these
        // fixed literals, so they can be spliced into SQL while the key stays a parameter.
        var (table, keyCol, noteCol) = entity.Source switch
        {
            Source.Ancestry => ("Ancestry_matchGroups", "matchGuid", "note"),
            Source.FtDna => ("FTDNA_Matches2", "eKit2", "Note"),
            Source.Myheritage => ("MH_Match", "matchid", "notes"),
            Source.Me23W => ("MeAnd23W_Relatives", "ehid", "Notes"),
            _ => ((string?)null, (string?)null, (string?)null),
        };
        // A source without a mapping, or a database lacking that table, reports no notes.
        if(table is null || !Has(table))
        {
            return Array.Empty<NoteRow>();
        }
        return await ReadAsync(async conn =>
        {
            // Rows with null or empty notes are skipped, so every returned note has text.
            var rows = await conn.QueryAsync<string>($"SELECT {noteCol} FROM {table} WHERE {keyCol} = @key AND {noteCol} IS NOT NULL AND {noteCol} != ''", new { key = entity.Key });
            return rows.Select(text => new NoteRow(null, null, text)).ToList();
        }, ct);
    }

    public async Task<long> CountAncestorEntriesAsync(long personId, CancellationToken ct = default)
    {
        var entity = RequireEntity(personId);
        if(entity.Source != Source.Ancestry || !Has("Ancestry_matchTrees"))
        {
            return 0;
        }
        // This counts every tree row for the profile, including Seq values of zero or less that
        // GetAncestorsAsync leaves out.
        return await ReadAsync(async conn => await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Ancestry_matchTrees WHERE matchid = @key", new { key = entity.Key }), ct);
    }

    public Task<long> CountHubMembershipsAsync(long personId, CancellationToken ct = default)
        => Task.FromResult<long>(0);

    public async ValueTask DisposeAsync()
    {
        // Per-call connections only ever pool; nothing held past a call.
        SqliteConnection.ClearPool(new SqliteConnection(_connectionString));
        await Task.CompletedTask;
    }

    private static string? JoinName(string given, string surname)
    {
        // If one part is empty, the other stands alone, e.g. ("", "Smith") gives "Smith". If both
        // are empty, the result is null instead of "".
        string name = $"{given} {surname}".Trim();
        return name.Length == 0 ? null : name;
    }

    private static long? ExtractYear(string? date)
    {
        if(string.IsNullOrWhiteSpace(date))
        {
            return null;
        }
        string s = date.Trim();
        if(s.Length < 4)
        {
            return null;
        }
        // year is the last four characters
        return long.TryParse(s[^4..], out long y) && y is > 0 and < 3000 ? y : null;
    }

    private static long? NullableYear(object? value)
    {
        long? y = SqlConvert.NullableLong(value);
        // The same 1..2999 window as ExtractYear applies, so 0 or a sentinel year becomes null.
        return y is > 0 and < 3000 ? y : null;
    }

    /// <summary>
    /// This is the generation depth within the pedigree. Seq 1 gives 0, 2..3 give 1, 4..7 give 2,
    /// and 8 gives 3. Null, zero or negative input gives null.
    /// </summary>
    private static long? GenerationLog2(long? seq) => seq is null or <= 0 ? null : (long)Math.Log2(seq.Value);

    /// <summary>
    /// The backslash is doubled first so that the escapes added for % and _ are not escaped again.
    /// "50%_a" becomes "50\%\_a".
    /// </summary>
    private static string EscapeLike(string value) => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    internal static async Task<HashSet<string>> GetTableColumnsAsync(SqliteConnection c, string table)
        => new HashSet<string>(await c.QueryAsync<string>("SELECT name FROM pragma_table_info(@t)", new { t = table }), StringComparer.OrdinalIgnoreCase);

    /// <summary>personId → (source, matchKey, isKit).</summary>
    private sealed partial record Entity(long PersonId, Source Source, string Key, bool IsKit);
}
