using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Anonymize;

/// <summary>
/// Per-gdat real-value <-> pseudonym map, at {maps directory}\{sha256(gdat file path)}.db.
/// Keyed on the gdat FILE PATH, not file contents, so re-running against the
/// same file always finds the same map.
/// </summary>
public sealed class PseudonymMap : IDisposable
{
    private readonly SqliteConnection _conn;
    public string MapPath { get; }

    /// <summary>
    /// Token lookups ignore case, so "n1" finds "N1". Identity keys below compare exactly, so
    /// "N|Smith" and "N|smith" get separate tokens.
    /// </summary>
    private readonly Dictionary<string, string> _tokenToReal = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _identityToToken = new();
    /// <summary>Reverse lookup: token -> identity key ("N|Smith" etc.).</summary>
    private readonly Dictionary<string, string> _tokenToIdentity = new(StringComparer.OrdinalIgnoreCase);

    private PseudonymMap(SqliteConnection conn, string mapPath)
    {
        _conn = conn;
        MapPath = mapPath;
    }

    /// <summary>Open (or create) the map for a gdat file. Every run of the same file lands on the same map.</summary>
    public static PseudonymMap Open(string gdatPath, string? mapsDirectory = null)
    {
        mapsDirectory ??= DefaultMapsDirectory();
        Directory.CreateDirectory(mapsDirectory);
        // The SHA is OF THE FILE PATH, not of its contents or its folder.
        var fullPath = Path.GetFullPath(gdatPath);
        // The full path string is hashed, so relative and absolute forms of one file share a map,
        // but any other textual difference in the path gives a different map.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(fullPath))).ToLowerInvariant();
        var mapPath = Path.Combine(mapsDirectory, $"{hash}.db");

        var conn = new SqliteConnection(new SqliteConnectionStringBuilder {
            DataSource = mapPath, Pooling = false }.ToString());
        conn.Open();
        conn.Execute("""
            CREATE TABLE IF NOT EXISTS MapMeta (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                GdatPath TEXT NOT NULL,
                CreatedAt TEXT NOT NULL,
                LastOpenedAt TEXT NOT NULL );
            CREATE TABLE IF NOT EXISTS Counters (
                Space TEXT PRIMARY KEY,
                NextValue INTEGER NOT NULL );
            CREATE TABLE IF NOT EXISTS PseudonymMap (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Token TEXT NOT NULL UNIQUE,
                Space TEXT NOT NULL,
                IdentityKey TEXT NOT NULL UNIQUE,
                RealValue TEXT NOT NULL,
                CreatedAt TEXT NOT NULL );
            """);
        var now = DateTime.UtcNow.ToString("O");
        // Only one meta row can exist (Id = 1); reopening refreshes LastOpenedAt and keeps the
        // first GdatPath and CreatedAt.
        conn.Execute("""
            INSERT INTO MapMeta (Id, GdatPath, CreatedAt, LastOpenedAt) VALUES (1, @p, @now, @now)
            ON CONFLICT (Id) DO UPDATE SET LastOpenedAt = @now
            """, new { p = fullPath, now });

        var map = new PseudonymMap(conn, mapPath);
        foreach (var row in conn.Query<(string Token, string IdentityKey, string RealValue)>(
            "SELECT Token, IdentityKey, RealValue FROM PseudonymMap"))
        {
            map._tokenToReal[row.Token] = row.RealValue;
            map._identityToToken[row.IdentityKey] = row.Token;
            map._tokenToIdentity[row.Token] = row.IdentityKey;
        }
        return map;
    }

    /// <summary>The configured maps directory (QUAROTRO.Core.Config) - portability lever.</summary>
    public static string DefaultMapsDirectory() => Config.QuarotroSettings.MapsDirectory;

    /// <summary>Get-or-mint a token for an identity. Counters are per-space, persisted in the map.</summary>
    public string GetOrMint(TokenSpace space, string identityKey, string realValue)
    {
        // The space letter prefix keeps equal keys in different spaces apart. TryGetIdentity
        // relies on the letter at index 0 and the '|' at index 1.
        var full = $"{space.Letter()}|{identityKey}";
        // An already-mapped identity returns its old token, and the new realValue is ignored.
        if (_identityToToken.TryGetValue(full, out var existing)) return existing;

        // The counter bump and the row insert commit together. If the insert throws, the counter
        // is not consumed and the caches stay untouched.
        using var txn = _conn.BeginTransaction();
        // A space with no counter row starts at 1, so the first token is the letter plus 1, and 2
        // is stored as the next value.
        var next = _conn.ExecuteScalar<long?>("SELECT NextValue FROM Counters WHERE Space = @s",
            new { s = space.Letter().ToString() }, txn) ?? 1;
        _conn.Execute("""
            INSERT INTO Counters (Space, NextValue) VALUES (@s, @v)
            ON CONFLICT (Space) DO UPDATE SET NextValue = @v
            """, new { s = space.Letter().ToString(), v = next + 1 }, txn);

        var token = $"{space.Letter()}{next}"; // human-readable, not opaque UUID
        _conn.Execute("""
            INSERT INTO PseudonymMap (Token, Space, IdentityKey, RealValue, CreatedAt)
            VALUES (@token, @s, @key, @real, @now)
            """, new { token, s = space.Letter().ToString(), key = full, real = realValue, now = DateTime.UtcNow.ToString("O") }, txn);
        txn.Commit();

        _identityToToken[full] = token;
        _tokenToReal[token] = realValue;
        _tokenToIdentity[token] = full;
        return token;
    }

    /// <summary>Resolve a token to its space and identity key. Token brackets optional.</summary>
    public (TokenSpace Space, string IdentityKey)? TryGetIdentity(string token)
    {
        // Every leading '[' and trailing ']' is stripped, so "[N3]" becomes "N3".
        token = token.Trim().TrimStart('[').TrimEnd(']');
        if (!_tokenToIdentity.TryGetValue(token, out var key)) return null;
        var space = key[0].FromLetter();
        // A letter that FromLetter does not recognise yields null.
        return space is null ? null : (space.Value, key[2..]);
    }

    /// <summary>Resolve a token to the real value (safety-rail reverse fill). Token brackets optional.</summary>
    public string? TryGetReal(string token)
    {
        token = token.Trim().TrimStart('[').TrimEnd(']');
        return _tokenToReal.TryGetValue(token, out var v) ? v : null;
    }

    /// <summary>
    /// Unlike the TryGet methods, this neither trims nor strips brackets.
    /// </summary>
    public bool TokenExists(string token) => _tokenToReal.ContainsKey(token);
    public int Count => _tokenToReal.Count;

    public void Dispose() => _conn.Dispose();
}
