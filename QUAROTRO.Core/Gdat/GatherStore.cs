/*
 * Exposes a read-only SQLite database of gathered DNA-match data from up to five vendors through
 * IQuarotroStore. OpenAsync probes the schema once for table names and two optional columns,
 * builds the store, and then loads identities into memory before handing the store out. Each
 * vendor's kits and matches get sequential person ids, and each kit is recorded as a profile.
 * Person and profile lookups are then served from these in-memory maps. Match, summary and ICW
 * queries open a fresh connection through ReadAsync and pick per-vendor SQL from the kit's source
 * code.
 */
using System.Data;
using Dapper;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Tools;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// Read-only view over a AlnoTro gathered database holding the match data of several vendors.
/// Every query is opened with Mode=ReadOnly; the file is never written.
/// </summary>
public sealed partial class GatherStore : IQuarotroStore, IAsyncDisposable
{
    /// <summary>
    /// Vendor source codes. They form half of each _keyToId key, are stored as Entity.Source, and
    /// choose the SQL in MatchSql and the label in SourceLabel. A vendor key is unique only
    /// together with its code.
    /// </summary>
    private const int SrcAncestry = 5, SrcFtdna = 2, SrcMyHeritage = 6, SrcGedmatch = 3, Src23AndMe = 1;

    /// <summary>
    /// Built once in the constructor and used by every ReadAsync call, so all query connections
    /// share its ReadOnly mode and pool.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Table names found by OpenAsync, compared case-insensitively. Has consults this set so that
    /// no query names a table the file lacks.
    /// </summary>
    private readonly HashSet<string> _tables;
    /// <summary>
    /// True when FTDNA_Matches2 has totalCMf. MatchSql then reads the float cM columns through
    /// COALESCE and falls back to the integer columns where the float is null.
    /// </summary>
    private readonly bool _ftdnaHasCmFloat;
    /// <summary>
    /// True when MeAnd23W_Relatives has MaxSegmentLength. Without that column the 23andMe
    /// largest-segment value is selected as NULL.
    /// </summary>
    private readonly bool _m23HasMaxSeg;

    private readonly List<PersonIdentity> _identities = new();               // index + 1 == position == Id
    /// <summary>
    /// Maps a (source code, vendor key) pair to a person id, so the same key under two vendors
    /// yields two persons. Register overwrites a repeated pair, so the later id wins in this map.
    /// </summary>
    private readonly Dictionary<(int Source, string Key), long> _keyToId = new();
    /// <summary>
    /// Reverse map from person id to its source, vendor key and kit flag. RequireEntity and
    /// GetSummaryAsync read it.
    /// </summary>
    private readonly Dictionary<long, Entity> _idToEntity = new();
    private readonly List<ProfileInfo> _profiles = new();
    /// <summary>
    /// Maps a profile id to its kit entity. GetSourcesAsync, MatchSql callers and
    /// GetMatchProfilesAsync index it directly, so each profile in _profiles needs an entry here.
    /// </summary>
    private readonly Dictionary<long, Entity> _profileToKit = new();

    /// <summary>
    /// Private because the schema flags must be probed before construction and identities loaded
    /// after it, which OpenAsync does in that order.
    /// </summary>
    private GatherStore(string path, HashSet<string> tables, bool ftdnaHasCmFloat, bool m23HasMaxSeg)
    {
        FilePath = Path.GetFullPath(path);
        _tables = tables;
        _ftdnaHasCmFloat = ftdnaHasCmFloat;
        _m23HasMaxSeg = m23HasMaxSeg;
        // DefaultTimeout is the command timeout in seconds for every query opened from this
        // string.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = true,
            DefaultTimeout = 30,
        }.ToString();
    }

    public string FilePath { get; }
    public string Kind => "AlnoTro gather";
    /// <summary>A Gather database has no hub tables.</summary>
    public bool HasAncestorHubs => false;

    /// <summary>
    /// Steps run in a fixed order: existence check, schema probe on a throwaway connection,
    /// construction with the flags, then the identity load. Any failure throws, and no store is
    /// returned.
    /// </summary>
    public static async Task<GatherStore> OpenAsync(string path, CancellationToken ct = default)
    {
        // A missing file is reported as FileNotFoundException before any connection is opened.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Database file not found: " + path);
        }

        // Not pooled: once the schema is probed this connection closes and nothing of it survives.
        await using var probe = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        await probe.OpenAsync(ct);

        // The set ignores case, so a table stored as ftdna_matches2 still satisfies
        // Has("FTDNA_Matches2").
        var tables = new HashSet<string>(
            await probe.QueryAsync<string>("SELECT name FROM sqlite_master WHERE type='table'"),
            StringComparer.OrdinalIgnoreCase);
        // The && short-circuits, so the column probe runs only when the table exists.
        var ftdnaHasCmFloat = tables.Contains("FTDNA_Matches2") &&
            (await GetTableColumnsAsync(probe, "FTDNA_Matches2")).Contains("totalCMf");
        var m23HasMaxSeg = tables.Contains("MeAnd23W_Relatives") &&
            (await GetTableColumnsAsync(probe, "MeAnd23W_Relatives")).Contains("MaxSegmentLength");
        var store = new GatherStore(path, tables, ftdnaHasCmFloat, m23HasMaxSeg);
        await store.LoadIdentitiesAsync(ct);
        return store;
    }

    private bool Has(string table) => _tables.Contains(table);

    // Every query goes through a fresh ReadOnly connection from one pool, so concurrent tool calls
    // never race on a shared command object and never write.
    private async Task<T> ReadAsync<T>(Func<SqliteConnection, Task<T>> query, CancellationToken ct)
    {
        // Disposed at the end of each call. With pooling on, the underlying SQLite connection
        // returns to the pool rather than closing.
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        // The query has to finish reading inside the delegate, because the connection is disposed
        // as soon as this method returns.
        return await query(conn);
    }

    private async Task LoadIdentitiesAsync(CancellationToken ct)
    {
        await ReadAsync(async conn =>
        {
            // Builds a (company, guid) to kit-name map. Rows with a null guid are dropped, a null
            // company becomes "", and duplicate keys keep the first name read.
            var kitNames = Has("DNA_Kits")
                ? (await conn.QueryAsync<(string Company, string Guid, string Name)>(
                        "SELECT company, guid, name FROM DNA_Kits")).Where(k => k.Guid is not null)
                  .GroupBy(k => (k.Company ?? "", k.Guid), StringTupleComparer.Instance)
                  .ToDictionary(g => g.Key, g => g.First().Name, StringTupleComparer.Instance)
                : new Dictionary<(string, string), string>();
            // Builds a kit_num to name map that ignores case. Null kit numbers are dropped, and
            // for duplicates the first row's name is kept.
            var gmKitNames = Has("GM_Kit")
                ? (await conn.QueryAsync<(string KitNum, string Name)>(
                        "SELECT kit_num, name FROM GM_Kit")).Where(k => k.KitNum is not null)
                  .GroupBy(k => k.KitNum, StringComparer.OrdinalIgnoreCase)
                  .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>();

            // Each vendor is imported only if its match table exists. The calls run in this fixed
            // order, which sets the profile numbering across vendors.
            if (Has("Ancestry_matchGroups"))
            {
                // The first query lists the owner's kit keys and the second lists each match key
                // with its name and sex. With the profile table, the name falls back from
                // managedName to matchName to the display name.
                await ImportKits(SrcAncestry, "az", "Ancestry",
                    "SELECT DISTINCT testGuid FROM Ancestry_matchGroups WHERE testGuid IS NOT NULL AND testGuid != ''",
                    Has("Ancestry_MatchProfile")
                        ? @"SELECT mg.matchGuid AS MatchKey,
       COALESCE(mp.managedName, mp.matchName, mg.matchTestDisplayName) AS MatchName,
       COALESCE(mp.displayGender, mg.subjectGender) AS Sex
FROM Ancestry_matchGroups mg
LEFT JOIN Ancestry_MatchProfile mp ON mp.matchGuid = mg.matchGuid"
                        : "SELECT matchGuid AS MatchKey, matchTestDisplayName AS MatchName, subjectGender AS Sex FROM Ancestry_matchGroups");
            }
            if (Has("FTDNA_Matches2"))
            {
                // The Female flag maps '1', '-1', 'true' or 'yes' to F. Any other value, including
                // NULL, becomes M.
                await ImportKits(SrcFtdna, "ftdna", "FTDNA",
                    "SELECT DISTINCT eKit1 FROM FTDNA_Matches2 WHERE eKit1 IS NOT NULL AND eKit1 != ''",
                    "SELECT eKit2 AS MatchKey, Name AS MatchName, CASE WHEN Female IN ('1','-1','true','yes') THEN 'F' ELSE 'M' END AS Sex FROM FTDNA_Matches2");
            }
            if (Has("MH_Match"))
            {
                await ImportKits(SrcMyHeritage, "mh", "MyHeritage",
                    "SELECT DISTINCT testid FROM MH_Match WHERE testid IS NOT NULL AND testid != ''",
                    "SELECT matchid AS MatchKey, name AS MatchName, gender AS Sex FROM MH_Match");
            }
            if (Has("GM_Match"))
            {
                // Without GM_Kit, the match kit number stands in as its name and sex is NULL.
                await ImportKits(SrcGedmatch, "gm", "GEDmatch",
                    "SELECT DISTINCT kita FROM GM_Match WHERE kita IS NOT NULL AND kita != ''",
                    Has("GM_Kit")
                        ? "SELECT m.kitb AS MatchKey, k.name AS MatchName, k.sex AS Sex FROM GM_Match m LEFT JOIN GM_Kit k ON k.kit_num = m.kitb"
                        : "SELECT kitb AS MatchKey, kitb AS MatchName, NULL AS Sex FROM GM_Match");
            }
            if (Has("MeAnd23W_Relatives"))
            {
                await ImportKits(Src23AndMe, "23", "23andMe",
                    "SELECT DISTINCT psid FROM MeAnd23W_Relatives WHERE psid IS NOT NULL AND psid != ''",
                    "SELECT ehid AS MatchKey, Name AS MatchName, Sex FROM MeAnd23W_Relatives");
            }
            // The value is discarded; it only gives the ReadAsync delegate its required result.
            return 0;

            // Each vendor's kits get a profile numbered in import order, holding the kit's person id.
            Task ImportKits(int source, string prefix, string label, string profileSql, string identitySql) =>
                new IdentityLoadContext { conn = conn, gmKitNames = gmKitNames, kitNames = kitNames, store = this }
                    .ImportKits(source, prefix, label, profileSql, identitySql);
        }, ct);
    }

    /// <summary>
    /// The new id is the list count plus one, so the third registration gets id 3, matching the
    /// index + 1 rule on _identities. The id is then recorded in both lookup maps.
    /// </summary>
    private long Register(int source, string key, string identityGuid, string? name, string? sex, bool isKit)
    {
        var id = _identities.Count + 1;
        _identities.Add(new PersonIdentity(id, identityGuid, name, false, Sex: sex));
        _keyToId[(source, key)] = id;
        _idToEntity[id] = new Entity(id, source, key, isKit);
        return id;
    }

    /// <summary>
    /// Only the first non-blank letter counts. " female" gives "F", "Male" gives "M", and "U", ""
    /// or null give null.
    /// </summary>
    private static string? NormalizeSex(string? sex)
    {
        if (string.IsNullOrWhiteSpace(sex))
        {
            return null;
        }
        return char.ToUpperInvariant(sex.Trim()[0]) switch
        {
            'F' => "F",
            'M' => "M",
            _ => null,
        };
    }

    /// <summary>
    /// Unknown ids throw ToolArgumentException, so callers can use the returned entity without a
    /// null check.
    /// </summary>
    private Entity RequireEntity(long personId) =>
        _idToEntity.GetValueOrDefault(personId) ?? throw new ToolArgumentException("person not found in this database");

    /// <summary>
    /// A null key or an unregistered pair yields null rather than an error.
    /// </summary>
    private long? IdFor(int source, string? key) =>
        key is not null && _keyToId.TryGetValue((source, key), out var id) ? id : null;

    // -------- IQuarotroStore ---------------------------------------------------------------------

    public Task<PersonIndex> LoadPersonsAsync(CancellationToken ct = default)
        => Task.FromResult(PersonIndex.From(_identities));

    /// <summary>
    /// Collects person names, person guids, every vendor key, text from the vendor tables, and the
    /// file path in both full and bare-name form.
    /// </summary>
    public async Task<NameDictionary> BuildNameDictionaryAsync(PersonIndex persons,
        CancellationToken ct = default)
    {
        var dictionary = new NameDictionary();
        foreach (var person in persons.All)
        {
            if (person.Name is not null)
            {
                dictionary.AddEntry(person.Name);
                // The full name is also tied to the person's id, unlike the plain entries.
                dictionary.AddFullName(person.Name, person.Id);
            }
            if (person.PersonGuid is not null)
            {
                dictionary.AddEntry(person.PersonGuid);
            }
        }
        // Keys of both kits and matches are added, not just those of persons with names.
        foreach (var key in _keyToId.Keys)
        {
            dictionary.AddEntry(key.Key);
        }
        // Match names are in the person index already; the vendor tables add e-mails, URLs, tree
        // names and surname lists.
        await ReadAsync(conn => new NameDictionaryBuildContext { dict = dictionary, store = this }.ImportFromDatabase(conn), ct);
        dictionary.AddEntry(FilePath);
        dictionary.AddEntry(Path.GetFileName(FilePath));
        return dictionary;
    }

    public Task<IReadOnlyDictionary<int, string>> GetSourcesAsync(CancellationToken ct = default)
    {
        // Only vendors with at least one profile appear, so a vendor with match rows but no kit
        // listed is absent.
        var labels = _profiles.Select(p => _profileToKit[p.Id].Source).Distinct()
            .ToDictionary(code => code, SourceLabel);
        return Task.FromResult<IReadOnlyDictionary<int, string>>(labels);
    }

    /// <summary>
    /// Unknown codes fall through to a generic label; for example, 9 gives "source 9".
    /// </summary>
    private static string SourceLabel(int code) => code switch
    {
        SrcAncestry => "Ancestry",
        SrcFtdna => "FTDNA",
        SrcMyHeritage => "MyHeritage",
        SrcGedmatch => "GEDmatch",
        Src23AndMe => "23andMe",
        _ => $"source {code}",
    };

    public Task<IReadOnlyList<ProfileInfo>> GetProfilesAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ProfileInfo>>(_profiles);

    /// <summary>
    /// Each count covers only tables present in the file; a missing table adds 0 to its sum.
    /// </summary>
    public async Task<DbSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        return await ReadAsync(async conn =>
        {
            async Task<long> CountRows(string table)
                => Has(table) ? await conn.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM \"{table}\"") : 0L;

            var matches = await CountRows("Ancestry_matchGroups") + await CountRows("FTDNA_Matches2")
                        + await CountRows("MH_Match") + await CountRows("GM_Match") + await CountRows("MeAnd23W_Relatives");
            var segments = await CountRows("FTDNA_Chromo2") + await CountRows("MH_Chromo")
                         + await CountRows("GM_Segment") + await CountRows("MeAnd23W_FIANew");
            var icw = await CountRows("Ancestry_ICW") + await CountRows("FTDNA_ICW2")
                    + await CountRows("MH_ICW") + await CountRows("GM_ICW") + await CountRows("MeAnd23W_ICW");
            var trees = await CountRows("Ancestry_matchTrees");
            return new DbSummary(
                _profiles.Count,
                _identities.Count(p => !_idToEntity[p.Id].IsKit),
                0, // tree ancestors: a Gather database has no Person rows of tree ancestors
                matches, segments, icw, trees);
        }, ct);
    }

    /// <summary>
    /// A non-null familyGroup is rejected and an unknown profile throws. A source filter naming a
    /// different vendor returns no rows with total 0 rather than an error.
    /// </summary>
    public async Task<(IReadOnlyList<MatchRow> Rows, long Total)> GetMatchesAsync(long profileId, double minCm,
        double? maxCm, int? sourceCode, string? side, string? familyGroup, string sortBy,
        int offset, int limit, CancellationToken ct = default)
    {
        if (familyGroup is not null)
        {
            throw new ToolArgumentException("family groups exist only in GDAT databases");
        }
        var kit = _profileToKit.GetValueOrDefault(profileId) ?? throw new ToolArgumentException("profile not found");
        if (sourceCode is not null && sourceCode != kit.Source)
        {
            return (Array.Empty<MatchRow>(), 0);
        }
        var (fromWhere, select, orderCol) = MatchSql(kit.Source, sortBy);
        // The vendor's match key is mapped to the person id the rest of the app uses.
        return await ReadAsync(conn => new MatchQuery
        {
            Kit = kit, minCm = minCm, maxCm = maxCm, side = side, offset = offset, limit = limit,
            select = select, fromWhere = fromWhere, orderCol = orderCol, Owner = this,
        }.QueryMatchesAsync(conn), ct);
    }

    /// <summary>Per-vendor match SQL over vendor-native columns. The caller binds @kit, @minCm, @maxCm and @side.</summary>
    private (string FromWhere, string Select, string OrderCol) MatchSql(int source, string sortBy)
    {
        // Each arm yields the select list, a FROM/WHERE that filters on @kit, @minCm, @maxCm and
        // @side, and the raw columns used for sorting. cM values are cast to REAL before
        // comparison. Only Ancestry derives Side from its maternal and paternal flags (both set
        // gives B); the other vendors always return '?', so a side filter other than '?' matches
        // nothing there. For 23andMe, shared cM is DNAShared times 7440, so 0.01 becomes 74.4
        // before the minCm test. The unscaled sort column keeps the same order because the factor
        // is positive.
        var (select, fromWhere, sharedCol, largestCol, segmentsCol) = source switch
        {
            SrcAncestry => (@"SELECT mg.matchGuid AS MatchKey, mg.subjectGender AS Sex,
       mg.sharedCentimorgans AS SharedCm, mg.longestSegmentCentimorgans AS LargestCm,
       mg.sharedSegment AS Segments,
       CASE WHEN mg.maternal = 1 AND mg.paternal = 1 THEN 'B'
            WHEN mg.maternal = 1 THEN 'M'
            WHEN mg.paternal = 1 THEN 'P' ELSE '?' END AS Side",
                @"FROM Ancestry_matchGroups mg
WHERE mg.testGuid = @kit
  AND CAST(mg.sharedCentimorgans AS REAL) >= @minCm
  AND (@maxCm IS NULL OR CAST(mg.sharedCentimorgans AS REAL) <= @maxCm)
  AND (@side IS NULL OR @side = CASE WHEN mg.maternal = 1 AND mg.paternal = 1 THEN 'B'
       WHEN mg.maternal = 1 THEN 'M' WHEN mg.paternal = 1 THEN 'P' ELSE '?' END)",
                "mg.sharedCentimorgans", "mg.longestSegmentCentimorgans", "mg.sharedSegment"),
            SrcFtdna => (
                $@"SELECT m.eKit2 AS MatchKey,
       CASE WHEN m.Female IN ('1','-1','true','yes') THEN 'F' ELSE 'M' END AS Sex,
       {(_ftdnaHasCmFloat ? "COALESCE(m.totalCMf, m.totalCM)" : "m.totalCM")} AS SharedCm,
       {(_ftdnaHasCmFloat ? "COALESCE(m.longestCentimorgansf, m.longestCentimorgans)" : "m.longestCentimorgans")} AS LargestCm,
       (SELECT COUNT(*) FROM FTDNA_Chromo2 c WHERE c.eKit1 = m.eKit1 AND c.eKit2 = m.eKit2) AS Segments,
       '?' AS Side",
                $@"FROM FTDNA_Matches2 m
WHERE m.eKit1 = @kit
  AND CAST({(_ftdnaHasCmFloat ? "COALESCE(m.totalCMf, m.totalCM)" : "m.totalCM")} AS REAL) >= @minCm
  AND (@maxCm IS NULL OR CAST({(_ftdnaHasCmFloat ? "COALESCE(m.totalCMf, m.totalCM)" : "m.totalCM")} AS REAL) <= @maxCm)
  AND (@side IS NULL OR @side = '?')",
                _ftdnaHasCmFloat ? "COALESCE(m.totalCMf, m.totalCM)" : "m.totalCM",
                _ftdnaHasCmFloat ? "COALESCE(m.longestCentimorgansf, m.longestCentimorgans)" : "m.longestCentimorgans",
                "Segments"),
            SrcMyHeritage => (
                @"SELECT m.matchid AS MatchKey, m.gender AS Sex, m.totalCM AS SharedCm,
       m.largestCM AS LargestCm, m.num_segments AS Segments, '?' AS Side",
                @"FROM MH_Match m
WHERE m.testid = @kit
  AND CAST(m.totalCM AS REAL) >= @minCm
  AND (@maxCm IS NULL OR CAST(m.totalCM AS REAL) <= @maxCm)
  AND (@side IS NULL OR @side = '?')",
                "m.totalCM", "m.largestCM", "m.num_segments"),
            SrcGedmatch => (
                @"SELECT m.kitb AS MatchKey, NULL AS Sex, m.shared AS SharedCm, m.largest AS LargestCm,
       (SELECT COUNT(*) FROM GM_Segment s WHERE s.kita = m.kita AND s.kitb = m.kitb) AS Segments,
       '?' AS Side",
                @"FROM GM_Match m
WHERE m.kita = @kit
  AND CAST(m.shared AS REAL) >= @minCm
  AND (@maxCm IS NULL OR CAST(m.shared AS REAL) <= @maxCm)
  AND (@side IS NULL OR @side = '?')",
                "m.shared", "m.largest", "Segments"),
            Src23AndMe => (
                $@"SELECT m.ehid AS MatchKey, m.Sex AS Sex,
       CAST(m.DNAShared AS REAL) * 7440 AS SharedCm,
       {(_m23HasMaxSeg ? "CAST(m.MaxSegmentLength AS REAL)" : "NULL")} AS LargestCm,
       CAST(m.SegmentsShared AS INTEGER) AS Segments, '?' AS Side",
                @"FROM MeAnd23W_Relatives m
WHERE m.psid = @kit
  AND CAST(m.DNAShared AS REAL) * 7440 >= @minCm
  AND (@maxCm IS NULL OR CAST(m.DNAShared AS REAL) * 7440 <= @maxCm)
  AND (@side IS NULL OR @side = '?')",
                "CAST(m.DNAShared AS REAL)",
                _m23HasMaxSeg ? "m.MaxSegmentLength" : "1",
                "CAST(m.SegmentsShared AS INTEGER)"),
            _ => throw new ToolArgumentException("unsupported vendor"),
        };

        // "segments" and "largestSegment" choose those columns, and any other value sorts by
        // shared cM. For example, "largestSegment" on MyHeritage gives CAST(m.largestCM AS REAL).
        // FTDNA and GEDmatch sort segments by the Segments alias from their correlated COUNT
        // subquery.
        var orderCol = sortBy switch
        {
            "segments" => "CAST(" + segmentsCol + " AS INTEGER)",
            "largestSegment" => "CAST(" + largestCol + " AS REAL)",
            _ => "CAST(" + sharedCol + " AS REAL)",
        };
        return (fromWhere, select, orderCol);
    }

    /// <summary>
    /// Searches every other profile of the person's vendor, since a vendor key means nothing to
    /// other vendors. The kit's own profile is skipped by comparing keys, and the profiles are
    /// queried one after another.
    /// </summary>
    public async Task<IReadOnlyList<(long ProfileId, string ProfileName, MatchRow Match)>> GetMatchProfilesAsync(
        long personId, CancellationToken ct = default)
    {
        var entity = RequireEntity(personId);
        var results = new List<(long, string, MatchRow)>();
        foreach (var profile in from p in _profiles
                                where _profileToKit[p.Id].Source == entity.Source && _profileToKit[p.Id].Key != entity.Key
                                select p)
        {
            // Only the rows are kept; the total from each query is ignored.
            var rows = (await GetMatchesForKeyAsync(profile.Id, entity.Key, ct)).Rows;
            results.AddRange(rows.Select(row => (profile.Id, profile.Name, row)));
        }
        return results;
    }

    private async Task<(IReadOnlyList<MatchRow> Rows, long Total)> GetMatchesForKeyAsync(long profileId,
        string matchKey, CancellationToken ct)
    {
        // Callers here pass ids taken from _profiles. An id missing from the map would throw
        // KeyNotFoundException.
        var kit = _profileToKit[profileId];
        var (fromWhere, select, orderCol) = MatchSql(kit.Source, "cm");
        // keyCol must name the column that MatchSql selects as MatchKey for the same vendor. The
        // default arm serves 23andMe, since MatchSql has already thrown for any other code.
        var keyCol = kit.Source switch
        {
            SrcAncestry => "mg.matchGuid",
            SrcFtdna => "m.eKit2",
            SrcMyHeritage => "m.matchid",
            SrcGedmatch => "m.kitb",
            _ => "m.ehid",
        };
        // Filters are opened wide (0 cM minimum, no maximum, no side) so every row for this key is read.
        return await ReadAsync(conn => new KeyMatchQueryContext
        {
            select = select, fromWhere = fromWhere, keyCol = keyCol, orderCol = orderCol, Kit = kit,
            matchKey = matchKey, Owner = this,
        }.ReadMatchesAsync(conn), ct);
    }

    public async Task<(IReadOnlyList<IcwRow> Rows, long Total)> GetIcwAsync(long personId, double minCm,
        int offset, int limit, CancellationToken ct = default)
    {
        // When IcwSql returns null for the person's vendor, an empty page with total 0 is returned
        // instead of querying.
        var e = RequireEntity(personId);
        var sql = IcwSql(e.Source);
        if (sql is null)
        {
            return (Array.Empty<IcwRow>(), 0);
        }
        return await ReadAsync(conn => new IcwPageQuery
        {
            sql = sql, Subject = e, minCm = minCm, offset = offset, limit = limit, Store = this,
        }.ReadPageAsync(conn), ct);
    }
}
