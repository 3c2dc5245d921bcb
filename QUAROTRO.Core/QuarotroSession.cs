using System.Linq;
using System.Text.Json;
using QUAROTRO.Core.Ai;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Gdat;
using QUAROTRO.Core.Privacy;
using QUAROTRO.Core.Tools;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core;

/// <summary>
/// One open research database with the assistant's local-side services built around it:
/// the store + person index, anonymizer, deanonymizer, outbound guard, and the QUAROTRO tool
/// dispatcher. The name dictionary is computed once at open.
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
    public required NameMatcher Matcher { get; init; }
    public required OutboundGuard Guard { get; init; }

    // Created on first use.
    private NamePicker? _picker;
    public NamePicker Picker => _picker ??= new NamePicker(this);
    public required ToolRegistry Tools { get; init; }

    /// <summary>
    /// Opens the store at <paramref name="dbPath"/> — a desktop GDAT file, or a mobile Gather
    /// database (detected by its signature tables) — loads the person index and builds the
    /// session.
    /// </summary>
    public static async Task<QuarotroSession> OpenAsync(string dbPath,
        RedactionPolicy? policy = null, string? mapsDirectory = null, CancellationToken ct = default)
    {
        // The store type is chosen by reading the file's tables first, so both desktop and mobile
        // databases can share one extension.
        IQuarotroStore store = SniffIsGather(dbPath)
            ? await GatherStore.OpenAsync(dbPath, ct).ConfigureAwait(false)
            : await GdatStore.OpenAsync(dbPath, ct).ConfigureAwait(false);
        return await OpenAsync(store, policy, mapsDirectory, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Detects a mobile Gather database by its signature tables: at least one DNA-source match
    /// table, and not both of the <c>Person</c> and <c>ProfileToRelative</c> tables.
    /// Read-only, so tells apart a mobile database from a GDAT file of the same extension.
    /// </summary>
    private static bool SniffIsGather(string dbPath)
    {
        // A missing path is not sniffed and goes on to GdatStore.OpenAsync.
        if (!File.Exists(dbPath)) return false;
        try
        {
            var csb = new SqliteConnectionStringBuilder
                { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var conn = new SqliteConnection(csb.ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT
                  SUM(CASE WHEN name IN ('Person','ProfileToRelative') THEN 1 ELSE 0 END),
                  SUM(CASE WHEN name IN ('Ancestry_matchGroups','FTDNA_Matches2','MH_Match','GM_Match','MeAnd23W_Relatives','DNA_Kits') THEN 1 ELSE 0 END)
                FROM sqlite_master WHERE type='table'
                """;
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return false;
            // SUM over no matching rows gives NULL, so a database with no tables counts as zero
            // here.
            long gdatTables = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
            long gatherTables = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
            // A file with Person, ProfileToRelative and MH_Match has both GDAT tables and stays GDAT.
            // A file with only DNA_Kits has no GDAT table and one Gather table, so it is Gather.
            return gatherTables > 0 && gdatTables < 2;
        }
        catch (SqliteException)
        {
            // A file SQLite cannot read is treated as GDAT.
            return false;
        }
    }

    public static async Task<QuarotroSession> OpenAsync(IQuarotroStore store,
        RedactionPolicy? policy = null, string? mapsDirectory = null, CancellationToken ct = default)
    {
        policy ??= RedactionPolicy.Default;
        PseudonymMap? map = null;
        try
        {
            var persons = await store.LoadPersonsAsync(ct).ConfigureAwait(false);
            var names = await store.BuildNameDictionaryAsync(persons, ct).ConfigureAwait(false);
            var sources = await store.GetSourcesAsync(ct).ConfigureAwait(false);

            // Names in the fixed prompt text (system prompt + tool schemas) must reach the
            // model verbatim, so the dictionary drops any entry that's part of that text.
            var fixedPromptText = SystemPromptBuilder.Build(policy, store) + "\n"
                + string.Join("\n", ToolRegistry.AllTools.Select(
                    t => $"{t.Name} {t.Description} {t.InputSchema.GetRawText()}"));
            // This must run before the matcher, guard and scrubber are built from the dictionary,
            // so that they all see the trimmed entries.
            names.RemoveEntriesFoundIn(fixedPromptText);

            var matcher = new NameMatcher(names.FullNames);
            map = PseudonymMap.Open(store.FilePath, mapsDirectory);

            // Stable profile keys by profile id, for the anonymizer.
            var profiles = await store.GetProfilesAsync(ct).ConfigureAwait(false);
            var profileKeys = profiles
                .Where(p => p.StableKey != null)
                .ToDictionary(p => p.Id, p => p.StableKey!);
            var anonymizer = new Anonymizer(map, persons, policy) { ProfileKeys = profileKeys };
            var guard = new OutboundGuard(names)
                { Enabled = policy.Mode != AnonymizationMode.RealNames };
            var toolContext = new ToolContext
            {
                Store = store, Persons = persons, Anonymizer = anonymizer, Map = map,
                Matcher = matcher, Policy = policy, Sources = sources, Profiles = profiles,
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
                Scrubber = new UserInputScrubber(names, persons, anonymizer, matcher),
                Matcher = matcher,
                Guard = guard,
                Tools = new ToolRegistry(toolContext),
            };
        }
        catch
        {
            // On failure the caller gets no session to dispose, so the map and the store are released
            // here. The bare throw keeps the original exception.
            map?.Dispose();
            await store.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        Map.Dispose();
        await Store.DisposeAsync().ConfigureAwait(false);
    }
}
