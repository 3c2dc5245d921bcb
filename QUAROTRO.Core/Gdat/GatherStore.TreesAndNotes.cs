/*
 * Answers tree, note and count queries for one person from the source-specific tables of a Gather
 * SQLite database. Each method that takes a person id resolves it with RequireEntity. It then
 * checks the source and uses Has to check that the table exists, returning an empty list or zero
 * when either does not fit. Queries run through ReadAsync with the cancellation token. Results are
 * mapped into row records, and dates are reduced to years by the helpers at the end.
 */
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
        // Only AncestryDNA profiles have tree rows; other sources get an empty list rather than a
        // query.
        if(entity.Source != SrcAncestry || !Has("Ancestry_matchTrees"))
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
                // Seq also decides sex: 1 (the tester) gets none, even tags are male and odd tags
                // female. For example, 6 (mother's father) gives "M" and 5 (father's mother) gives
                // "F".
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

    public async Task<IReadOnlyList<CommonAncestorRow>> GetCommonAncestorsAsync(long idA, long idB, CancellationToken ct = default)
    {
        var a = RequireEntity(idA);
        var b = RequireEntity(idB);
        if(a.Source != SrcAncestry || b.Source != SrcAncestry || !Has("Ancestry_matchTrees"))
        {
            return Array.Empty<CommonAncestorRow>();
        }
        // People in both trees with the same given name, surname and birth year.
        return await ReadAsync(conn => new CommonAncestorState { FirstEntity = a, SecondEntity = b, Store = this }
            .QueryCommonAncestorsAsync(conn), ct);
    }

    /// <summary>
    /// People of the match trees whose names hold every typed word, with birth year and how many
    /// trees hold them — the tree half of the name picker.
    /// </summary>
    public async Task<IReadOnlyList<TreePersonRow>> SuggestTreePeopleAsync(string partial, int limit, CancellationToken ct = default)
    {
        // Splits on spaces and commas, trims and drops empty pieces, keeping at most four words.
        // For example, "Smith, John" becomes ["Smith", "John"]. Blank input therefore returns an
        // empty list.
        var words = partial.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(4).ToArray();
        if(words.Length == 0 || !Has("Ancestry_matchTrees"))
        {
            return Array.Empty<TreePersonRow>();
        }
        // The full name as given plus surname, with NULL parts treated as empty and the result
        // trimmed. The same expression is used for matching, grouping and output.
        const string Name = "trim(COALESCE(t.given, '') || ' ' || COALESCE(t.surname, ''))";
        var p = new DynamicParameters();
        p.Add("limit", limit);
        // relid > 1 leaves out each tree's owner (Seq 1) and rows with non-positive tags.
        var conds = new List<string> { "CAST(t.relid AS INTEGER) > 1" };
        for(var i = 0; i < words.Length; i++)
        {
            // Each word becomes its own parameter (w0..w3), escaped and wrapped in % for a
            // contains match. Because all conditions are joined with AND, every word must appear.
            p.Add($"w{i}", $"%{EscapeLike(words[i])}%");
            conds.Add($"{Name} LIKE @w{i} ESCAPE '\\'");
        }
        // Rows are grouped by lower-cased name and by the integer cast of the last four characters
        // of the trimmed birth date. MIN picks one spelling per group, and Trees counts distinct
        // matches holding that person. NullableYear turns years outside 1..2999, such as a 0 from
        // a non-numeric cast, into null.
        return await ReadAsync(async conn => (await conn.QueryAsync(
            $"""
            SELECT MIN({Name}) AS Name, CAST(substr(TRIM(t.birthdate), -4) AS INTEGER) AS BirthYear,
                   COUNT(DISTINCT t.matchid) AS Trees
            FROM Ancestry_matchTrees t
            WHERE {string.Join(" AND ", conds)}
            GROUP BY lower({Name}), BirthYear
            ORDER BY Trees DESC, Name
            LIMIT @limit
            """, p)).Select(r => new TreePersonRow((string)r.Name, NullableYear(r.BirthYear), SqlConvert.Long(r.Trees)))
            .ToList(), ct);
    }

    /// <summary>
    /// Hubs are not read from this database; an empty list is always returned.
    /// </summary>
    public Task<IReadOnlyList<HubRow>> GetHubsAsync(long profileId, int top, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<HubRow>>(Array.Empty<HubRow>());

    public Task<IReadOnlyList<HubMemberRow>> GetHubMembersAsync(long hubId, int limit, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<HubMemberRow>>(Array.Empty<HubMemberRow>());

    public Task<IReadOnlyList<PersonCandidateRow>> FindPersonCandidatesAsync(string query, int limit, CancellationToken ct = default)
    {
        // Case-insensitive containment over identity names, capped at limit.
        string needle = query.Trim();
        // Identities with a null name never match, and Take applies after filtering, so up to
        // limit matches are returned.
        IReadOnlyList<PersonCandidateRow> matches = _identities.Where(p => p.Name?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false).Take(limit)
            .Select(p => new PersonCandidateRow(p.Id, p.Name, p.Sex, null, null, false, null))
            .ToList();
        return Task.FromResult(matches);
    }

    /// <summary>
    /// Loads every note and counts them, so it costs as much as GetNotesAsync.
    /// </summary>
    public async Task<bool> HasNotesAsync(long personId, CancellationToken ct = default)
        => (await GetNotesAsync(personId, ct)).Count > 0;

    public async Task<IReadOnlyList<NoteRow>> GetNotesAsync(long personId, CancellationToken ct = default)
    {
        var entity = RequireEntity(personId);
        // Picks table, key column and note column by source. An unrecognised source yields nulls,
        // which leads to the empty result below.
        var (table, keyCol, noteCol) = entity.Source switch
        {
            SrcAncestry => ("Ancestry_matchGroups", "matchGuid", "note"),
            SrcFtdna => ("FTDNA_Matches2", "eKit2", "Note"),
            SrcMyHeritage => ("MH_Match", "matchid", "notes"),
            Src23AndMe => ("MeAnd23W_Relatives", "ehid", "Notes"),
            _ => ((string?)null, (string?)null, (string?)null),
        };
        if(table is null || !Has(table))
        {
            return Array.Empty<NoteRow>();
        }
        return await ReadAsync(async conn =>
        {
            // Table and column names come from the switch above, and only the key is passed as a
            // parameter. NULL and empty notes are left out.
            var rows = await conn.QueryAsync<string>($"SELECT {noteCol} FROM {table} WHERE {keyCol} = @key AND {noteCol} IS NOT NULL AND {noteCol} != ''", new { key = entity.Key });
            return rows.Select(text => new NoteRow(null, null, text)).ToList();
        }, ct);
    }

    public async Task<long> CountAncestorEntriesAsync(long personId, CancellationToken ct = default)
    {
        var entity = RequireEntity(personId);
        if(entity.Source != SrcAncestry || !Has("Ancestry_matchTrees"))
        {
            return 0;
        }
        // Counts every tree row for the profile, including Seq 1 and non-positive tags that
        // GetAncestorsAsync skips.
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
        string name = $"{given} {surname}".Trim();
        // ("", "Smith") gives "Smith", and two empty parts give null instead of an empty string.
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
        // Uses the same 1..2999 range as ExtractYear, so both year paths agree.
        return y is > 0 and < 3000 ? y : null;
    }

    /// <summary>
    /// The truncated base-2 log of the pedigree tag gives the generation: 1 gives 0, 2..3 give 1,
    /// 4..7 give 2. Null or non-positive input gives null.
    /// </summary>
    private static long? GenerationLog2(long? seq) => seq is null or <= 0 ? null : (long)Math.Log2(seq.Value);

    /// <summary>
    /// Backslashes are doubled first so the escapes added for % and _ are not themselves doubled.
    /// This pairs with ESCAPE '\' in the query.
    /// </summary>
    private static string EscapeLike(string value) => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    internal static async Task<HashSet<string>> GetTableColumnsAsync(SqliteConnection c, string table)
        => new HashSet<string>(await c.QueryAsync<string>("SELECT name FROM pragma_table_info(@t)", new { t = table }), StringComparer.OrdinalIgnoreCase);

    /// <summary>personId → (source, matchKey, isKit).</summary>
    private sealed partial record Entity(long PersonId, int Source, string Key, bool IsKit);
}
