// Stand-in for the GDAT program's data library (Gdat.Data): a read-only handle on a GDAT v3
// SQLite file, written from what QUAROTRO.Core calls. See README "Stand-ins".
using Microsoft.Data.Sqlite;

namespace Gdat.Data;

/// <summary>A GDAT database opened read-only; every read runs on a fresh connection.</summary>
public sealed class GdatDatabase : IAsyncDisposable
{
    private readonly string _connectionString;

    private GdatDatabase(string filePath)
    {
        FilePath = filePath;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString();
    }

    public string FilePath { get; }

    /// <summary>Opens the file read-only and checks that SQLite can read it.</summary>
    public static async Task<GdatDatabase> OpenReadOnlyAsync(string path, CancellationToken ct = default)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"GDAT database not found: {fullPath}", fullPath);
        var db = new GdatDatabase(fullPath);
        await db.ReadAsync(async conn => await new SqliteCommand("SELECT COUNT(*) FROM sqlite_master", conn)
            .ExecuteScalarAsync(ct), ct);
        return db;
    }

    public async Task<T> ReadAsync<T>(Func<SqliteConnection, Task<T>> query, CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        return await query(conn);
    }

    public ValueTask DisposeAsync()
    {
        SqliteConnection.ClearPool(new SqliteConnection(_connectionString));
        return ValueTask.CompletedTask;
    }
}
