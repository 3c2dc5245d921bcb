/*
 * Builds a new SQLite sample database on each call by running the sample SQL script copied beside
 * the test assembly, then opens a session on it or runs one of its tools.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using QUAROTRO.Core;
using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Tests;

/// <summary>Builds the sample databases from stubs/*.sql and opens sessions on them.</summary>
internal static class Samples
{
    public static string Build(string name)
    {
        // A new temp directory on every call keeps tests from sharing database files.
        var path = Path.Combine(Directory.CreateTempSubdirectory("quarotro-").FullName, $"sample-{name}.db");
        // With pooling off, disposing the connection releases the file before the session opens
        // it.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "samples", $"sample-{name}.sql"));
        cmd.ExecuteNonQuery();
        return path;
    }

    /// <summary>
    /// Anonymization defaults to Full, and each session gets its own maps directory.
    /// </summary>
    public static Task<QuarotroSession> OpenAsync(string name, AnonymizationMode mode = AnonymizationMode.Full) =>
        QuarotroSession.OpenAsync(Build(name), new RedactionPolicy { Mode = mode },
            Directory.CreateTempSubdirectory("quarotro-maps-").FullName);

    /// <summary>Runs a tool as the chat loop does and parses its JSON result.</summary>
    public static async Task<JsonElement> ToolAsync(this QuarotroSession session, string name, object? args = null)
    {
        // Null arguments are sent as an empty JSON object.
        var json = await session.Tools.ExecuteAsync(name, JsonSerializer.SerializeToElement(args ?? new { }));
        return JsonDocument.Parse(json).RootElement;
    }
}
