using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Gdat;
using QUAROTRO.Core.Privacy;
using QUAROTRO.Core.Tools;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core;

/// <summary>
/// One fully-wired session over a QUAROTRO database: the opened tree plus everything
/// the privacy boundary needs (person index, name dictionary, pseudonym map,
/// anonymizer, outbound guard) and the tool registry built on top.
/// </summary>
public sealed class QuarotroSession : IAsyncDisposable
{
    public required IQuarotroStore Store { get; init; }
    public required PersonIndex Persons { get; init; }
    public required NameDictionary Names { get; init; }
    public required PseudonymMap Map { get; init; }
    public required RedactionPolicy Policy { get; init; }
    public required Anonymizer Anonymizer { get; init; }
    public required Deanonymizer Deanonymizer { get; init; }
    public required UserInputScrubber Scrubber { get; init; }
    public required OutboundGuard Guard { get; init; }
    public required ToolRegistry Tools { get; init; }

    /// <param name="mapsDirectory">Override for the persistent-map folder.</param>
    public static async Task<QuarotroSession> OpenAsync(
        string dbPath, RedactionPolicy? policy = null, string? mapsDirectory = null,
        CancellationToken ct = default)
    {
        IQuarotroStore store = SniffIsGather(dbPath)
            ? await GatherStore.OpenAsync(dbPath, ct)
            : await GdatStore.OpenAsync(dbPath, ct);
        return await OpenAsync(store, policy, mapsDirectory, ct);
    }

    /// <summary>Builds a session over a store that is already open.</summary>
    public static async Task<QuarotroSession> OpenAsync(
        IQuarotroStore store, RedactionPolicy? policy = null, string? mapsDirectory = null,
        CancellationToken ct = default)
    {
        policy ??= RedactionPolicy.Default;
        try
        {
            var persons = await store.LoadPersonsAsync(ct);
            var names = await store.BuildNameDictionaryAsync(persons, ct);
            var sources = await store.GetSourcesAsync(ct);
            var map = PseudonymMap.Open(store.FilePath, mapsDirectory);
            var anonymizer = new Anonymizer(map, persons, policy);
            var guard = new OutboundGuard(names) { Enabled = policy.Mode != AnonymizationMode.RealNames };
            var ctx = new ToolContext
            {
                Store = store, Persons = persons, Anonymizer = anonymizer,
                Map = map, Policy = policy, Sources = sources,
            };
            return new QuarotroSession
            {
                Store = store,
                Persons = persons,
                Names = names,
                Map = map,
                Policy = policy,
                Anonymizer = anonymizer,
                Deanonymizer = new Deanonymizer(map),
                Scrubber = new UserInputScrubber(names, persons, anonymizer),
                Guard = guard,
                Tools = new ToolRegistry(ctx),
            };
        }
        catch
        {
            await store.DisposeAsync();
            throw;
        }
    }

    /// <summary>Content sniff: a Gather DB is recognized by at least one of its own
    /// download tables. A database that also holds both canonical tables
    /// (Person and ProfileToRelative) opens as GDAT instead.</summary>
    private static bool SniffIsGather(string dbPath)
    {
        if (!File.Exists(dbPath)) return false;
        try
        {
            var b = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false
            };
            using var conn = new SqliteConnection(b.ToString());
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT
                  SUM(CASE WHEN name IN ('Person','ProfileToRelative') THEN 1 ELSE 0 END),
                  SUM(CASE WHEN name IN ('Ancestry_matchGroups','FTDNA_Matches2','MH_Match','GM_Match','MeAnd23W_Relatives','DNA_Kits') THEN 1 ELSE 0 END)
                FROM sqlite_master WHERE type='table'
                """;
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return false;
            long canonicalPresent = r.IsDBNull(0) ? 0 : r.GetInt64(0);
            long gatherPresent = r.IsDBNull(1) ? 0 : r.GetInt64(1);
            // Both canonical tables present means the database opens as GDAT.
            return gatherPresent > 0 && canonicalPresent < 2;
        }
        catch (SqliteException) { return false; }
    }

    public async ValueTask DisposeAsync()
    {
        Map.Dispose();
        await Store.DisposeAsync();
    }
}
