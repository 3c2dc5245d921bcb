/*
 * Imports data from a SQLite database through Dapper into GatherStore by way of small context
 * classes, each of whose fields must be set before its methods run because they start as null!.
 * IdentityLoadContext registers a source's kits, giving each one a profile, and then registers
 * that source's matches, skipping keys already known for the source. NameDictionaryBuildContext
 * uses QueryRunner to feed emails, URLs, kit ids, names and surnames into a NameDictionary,
 * reading only from those listed tables that exist. SummaryCountContext counts a table's rows, and
 * MatchQuery carries the settings of one match query.
 */
using QUAROTRO.Core.Anonymize;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

public sealed partial class GatherStore
{
    private sealed partial record Entity;

    /// <summary>
    /// Pairs compare equal ignoring case, so ("Ab", "x") equals ("aB", "X"); the hash lowercases
    /// both parts so that equal pairs also hash equally.
    /// </summary>
    private sealed class StringTupleComparer : IEqualityComparer<(string, string)>
    {
        public static readonly StringTupleComparer Instance = new();

        public bool Equals((string, string) x, (string, string) y) =>
            string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string, string) obj) =>
            HashCode.Combine(obj.Item1.ToLowerInvariant(), obj.Item2.ToLowerInvariant());
    }

    /// <summary>
    /// Registers one provider's kits (with a profile each) and its matches.
    /// </summary>
    private sealed class IdentityLoadContext
    {
        public SqliteConnection conn = null!;
        /// <summary>
        /// Kit names keyed by kit alone, read only for the GEDmatch source.
        /// </summary>
        public Dictionary<string, string> gmKitNames = null!;
        public Dictionary<(string, string), string> kitNames = null!;
        public GatherStore store = null!;

        /// <summary>
        /// kitsSql must return one string column of kit ids; matchesSql rows must expose MatchKey,
        /// MatchName and Sex columns.
        /// </summary>
        internal async Task ImportKits(
            int source, string vendorPrefix, string company, string kitsSql, string matchesSql)
        {
            foreach (var kit in await conn.QueryAsync<string>(kitsSql))
            {
                // Blank kits and kits already registered under this source are skipped, so a
                // repeated import adds no second profile.
                if (string.IsNullOrWhiteSpace(kit) ||
                    store._keyToId.ContainsKey((source, kit))) continue;
                // GEDmatch looks names up by kit alone; every other source needs the (company,
                // kit) pair.
                var name = source == SrcGedmatch
                    ? gmKitNames.GetValueOrDefault(kit)
                    : kitNames.GetValueOrDefault((company, kit));
                long id = store.Register(source, kit,
                    $"kit:{vendorPrefix}:{kit}", name ?? $"kit {kit}", null, true);
                // Profile numbers are sequential from 1: with three profiles already stored, the
                // new kit gets profile 4.
                int profile = store._profiles.Count + 1;
                store._profiles.Add(new ProfileInfo(profile, name ?? $"{company} kit {kit}", id, source));
                // Links the profile to the entity just registered for the kit.
                store._profileToKit[profile] = store._idToEntity[id];
            }
            foreach (var row in await conn.QueryAsync(matchesSql))
            {
                string? key = (string?)row.MatchKey;
                if (string.IsNullOrWhiteSpace(key) ||
                    store._keyToId.ContainsKey((source, key))) continue;
                // Match keys get the bare vendor prefix, while kits use "kit:" before it, so a
                // match and a kit sharing a key stay apart.
                store.Register(source, key, $"{vendorPrefix}:{key}",
                    (string?)row.MatchName ?? $"match {key}",
                    NormalizeSex((string?)row.Sex), false);
            }
        }
    }

    /// <summary>
    /// Adds the identifying strings of the collected tables to the dictionary.
    /// </summary>
    private sealed class NameDictionaryBuildContext
    {
        public NameDictionary dict = null!;
        public GatherStore store = null!;

        /// <summary>
        /// Each block reads only if its table is present, so any subset of the sources can be
        /// imported.
        /// </summary>
        internal async Task<int> ImportFromDatabase(SqliteConnection conn)
        {
            var runner = new QueryRunner { owner = this, conn = conn };

            if (store.Has("FTDNA_Matches2"))
            {
                await runner.AddEntriesFromQuery("SELECT Email FROM FTDNA_Matches2 WHERE Email IS NOT NULL");
                await runner.AddEntriesFromQuery(
                    "SELECT familyTreeUrl FROM FTDNA_Matches2 WHERE familyTreeUrl IS NOT NULL");
                foreach (var value in await runner.conn.QueryAsync<string>(
                    "SELECT userSurnames FROM FTDNA_Matches2 WHERE userSurnames IS NOT NULL"))
                {
                    // FTDNA userSurnames is a comma/semicolon/slash-separated list.
                    foreach (var part in (value ?? "").Split([',', ';', '/'],
                                 StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        dict.AddSurname(part);
                }
            }
            if (store.Has("MH_Match"))
            {
                await runner.AddEntriesFromQuery("SELECT person_url FROM MH_Match WHERE person_url IS NOT NULL");
                await runner.AddEntriesFromQuery("SELECT tree_url FROM MH_Match WHERE tree_url IS NOT NULL");
            }
            if (store.Has("GM_Kit"))
            {
                await runner.AddEntriesFromQuery("SELECT email FROM GM_Kit WHERE email IS NOT NULL");
                await runner.AddEntriesFromQuery("SELECT id_ged FROM GM_Kit WHERE id_ged IS NOT NULL");
            }
            if (store.Has("MeAnd23W_Relatives"))
            {
                await runner.AddEntriesFromQuery("SELECT url FROM MeAnd23W_Relatives WHERE url IS NOT NULL");
            }
            if (store.Has("Ancestry_matchTrees"))
            {
                foreach (var (given, surname) in await runner.conn.QueryAsync<(string?, string?)>(
                    "SELECT given, surname FROM Ancestry_matchTrees GROUP BY given, surname"))
                {
                    if (given is not null && surname is not null)
                        dict.AddEntry($"{given} {surname}");
                    // The surname is added even when the given name is missing.
                    dict.AddSurname(surname);
                }
            }
            // Returns 0 whatever was added.
            return 0;
        }
    }

    private sealed class QueryRunner
    {
        public SqliteConnection conn = null!;
        public NameDictionaryBuildContext owner = null!;

        /// <summary>
        /// Every string the query returns in its first column is added as one entry.
        /// </summary>
        internal async Task AddEntriesFromQuery(string sql)
        {
            foreach (var name in await conn.QueryAsync<string>(sql))
                owner.dict.AddEntry(name);
        }
    }

    private sealed class SummaryCountContext
    {
        public SqliteConnection conn = null!;
        public GatherStore store = null!;

        /// <summary>
        /// Double quotes in the table name are doubled before quoting, so a"b becomes "a""b"; a
        /// missing table returns 0 without querying.
        /// </summary>
        internal async Task<long> CountRows(string table) =>
            store.Has(table)
                ? await conn.ExecuteScalarAsync<long>(
                    "SELECT COUNT(*) FROM \"" + table.Replace("\"", "\"\"") + "\"")
                : 0L;
    }

    private sealed partial class MatchQuery
    {
        public Entity Kit = null!;
        public double minCm;
        /// <summary>
        /// Null leaves the centimorgan range open above minCm.
        /// </summary>
        public double? maxCm;
        public string? side;
        /// <summary>
        /// offset and limit page through the results.
        /// </summary>
        public int offset;
        public int limit;
        public string select = null!;
        public string fromWhere = null!;
        public string orderCol = null!;
        public GatherStore Owner = null!;
        /// <summary>
        /// Turns one raw result row into a MatchRow.
        /// </summary>
        public Func<object, MatchRow> mapRow = null!;
    }
}
