using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Gdat.Core;
using Gdat.Core.Model;
using Gdat.Data;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// Read-only partner-DNA data surface over a GDAT SQLite database. Nothing is
/// ever written to the file.
/// </summary>
public sealed partial class GatherStore : IQuarotroStore, IAsyncDisposable
{
  /// <summary>
  /// Builds the vendor-specific ICW query as a SELECT and a FROM/WHERE part; null when the vendor
  /// has no ICW table in this file, so callers must handle a missing source.
  /// </summary>
  private (string select, string from)? IcwSql(int source)
  {
    switch (source)
    {
      case 1:
        if (Has("MeAnd23W_ICW"))
        {
          // A pair may be stored with the person in either column, so the CASE returns whichever
          // side is not @key.
          return ("SELECT CASE WHEN i.id1 = @key THEN i.id2 ELSE i.id1 END AS OtherKey,\r\n       i.totalCM AS SharedCm, NULL AS Segments",
            "FROM MeAnd23W_ICW i\r\nWHERE (i.id1 = @key OR i.id2 = @key)\r\n  AND (i.totalCM IS NULL OR CAST(i.totalCM AS REAL) >= @minCm)");
        }
        break;

      case 2:
        if (Has("FTDNA_ICW2"))
        {
          // This table carries no centimorgan column, so @minCm is never applied for this vendor.
          return ("SELECT CASE WHEN i.eKitMatch1 = @key THEN i.eKitMatch2 ELSE i.eKitMatch1 END AS OtherKey,\r\n       NULL AS SharedCm, NULL AS Segments",
            "FROM FTDNA_ICW2 i WHERE (i.eKitMatch1 = @key OR i.eKitMatch2 = @key)");
        }
        break;

      case 3:
        if (Has("GM_ICW"))
        {
          return ("SELECT CASE WHEN i.kita = @key THEN i.kitb ELSE i.kita END AS OtherKey,\r\n       i.totalCM AS SharedCm, NULL AS Segments",
            "FROM GM_ICW i\r\nWHERE (i.kita = @key OR i.kitb = @key)\r\n  AND (i.totalCM IS NULL OR CAST(i.totalCM AS REAL) >= @minCm)");
        }
        break;

      case 5:
        if (Has("Ancestry_ICW"))
        {
          return ("SELECT CASE WHEN i.matchid = @key THEN i.icwid ELSE i.matchid END AS OtherKey,\r\n       i.sharedCentimorgans AS SharedCm, i.numSharedSegments AS Segments",
            "FROM Ancestry_ICW i\r\nWHERE (i.matchid = @key OR i.icwid = @key)\r\n  AND (i.sharedCentimorgans IS NULL OR CAST(i.sharedCentimorgans AS REAL) >= @minCm)");
        }
        break;

      case 6:
        if (Has("MH_ICW"))
        {
          return ("SELECT CASE WHEN i.id1 = @key THEN i.id2 ELSE i.id1 END AS OtherKey,\r\n       i.totalCM AS SharedCm, i.triSegments AS Segments",
            "FROM MH_ICW i\r\nWHERE (i.id1 = @key OR i.id2 = @key)\r\n  AND (i.totalCM IS NULL OR CAST(i.totalCM AS REAL) >= @minCm)");
        }
        break;
    }

    return null;
  }

  /// <summary>
  /// OtherKey that maps to no known id becomes the default id 0 rather than failing.
  /// </summary>
  private IcwRow MapIcw(Entity e, dynamic r) =>
    new IcwRow(IdFor(e.Source, (string)r.OtherKey).GetValueOrDefault(), e.Source, SqlConvert.NullableDouble(r.SharedCm), SqlConvert.NullableLong(r.Segments), LargestSegment: null);

  /// <summary>The ICW row(s) for one directed pair — empty unless A shares with B.</summary>
  public async Task<IReadOnlyList<IcwRow>> GetIcwPairAsync(long idA, long idB, CancellationToken ct = default)
  {
    Entity ea = RequireEntity(idA), eb = RequireEntity(idB);
    // ICW data only links kits within one vendor, so a cross-vendor pair can never match.
    if (ea.Source != eb.Source)
    {
      return Array.Empty<IcwRow>();
    }

    (IReadOnlyList<IcwRow> rows, _) = await GetIcwAsync(idA, minCm: 0, offset: 0, limit: 100_000, ct);
    return rows.Where(r => r.OtherRelativeId == idB).ToList();
  }

  /// <summary>
  /// Shared segments for one person from the vendor's segment table, filtered by
  /// <paramref name="chr"/> when given.
  /// </summary>
  public async Task<(IReadOnlyList<SegmentRow> Rows, long Total)> GetSegmentsAsync(long personId, int? chr, int offset, int limit, CancellationToken ct = default)
  {
    Entity e = RequireEntity(personId);
    (string select, string from, string matchExpr, string kitExpr, string chrExpr)? sql = SegmentSql(e.Source);
    if (sql is null)
    {
      return (Array.Empty<SegmentRow>(), 0);
    }

    return await ReadAsync(async (SqliteConnection c) =>
    {
      (string select, string from2, string matchExpr, string kitExpr, string chrExpr) = sql.Value;
      // A null @chr turns the chromosome filter off, so one statement serves both cases.
      string where = $"WHERE {matchExpr} = @key AND (@chr IS NULL OR {chrExpr} = @chr)";
      // Ordering by chromosome then start gives stable paging with LIMIT/OFFSET. For an entity id
      // of 1,000,042 and a vendor offset of 1,000,000, @key would be 42.
      IEnumerable<dynamic> page = await c.QueryAsync<dynamic>($"{select}\r\n{from2}\r\n{where} ORDER BY {chrExpr}, StartPoint LIMIT @limit OFFSET @offset",
        new { key = e.Id - VendorOffsets[e.Source], limit, offset, chr });
      // The count reuses the same FROM and WHERE without paging, so Total is the full filtered
      // size.
      long total = await c.ExecuteScalarAsync<long>($"SELECT COUNT(*)\r\n{from2}\r\n{where}", new { key = e.Id - VendorOffsets[e.Source], chr });
      // MatchKey is forced with .Value and will throw if it maps to no id, while KitKey may stay
      // null.
      return ((IReadOnlyList<SegmentRow>)page.Select(r => new SegmentRow(IdFor(e.Source, (string)SqlConvert.NullableString(r.KitKey, "")), IdFor(e.Source, (string)SqlConvert.NullableString(r.MatchKey, ""))!.Value,
        SqlConvert.NullableString(r.Chr, ""), SqlConvert.NullableDouble(r.Cm), SqlConvert.NullableLong(r.StartPoint), SqlConvert.NullableLong(r.EndPoint),
        SqlConvert.NullableLong(r.Snps), e.Source)).ToList(), total);
    }, ct);
  }

  /// <summary>
  /// Returns the select, the source table and the match, kit and chromosome column expressions;
  /// null when the vendor has no segment table.
  /// </summary>
  private (string select, string from, string matchExpr, string kitExpr, string chrExpr)? SegmentSql(int source)
  {
    switch (source)
    {
      case 1:
        if (Has("MeAnd23W_FIANew"))
        {
          return ("SELECT s.ShareID1 AS KitKey, s.ShareID AS MatchKey, s.Chromosome AS Chr, s.StartPoint, s.EndPoint, s.GeneticDistance AS Cm, s.SNPs AS Snps", "FROM MeAnd23W_FIANew s", "s.ShareID", "s.ShareID1", "s.Chromosome");
        }

        break;

      case 2:
        if (Has("FTDNA_Chromo2"))
        {
          return ("SELECT s.eKit1 AS KitKey, s.eKit2 AS MatchKey, s.chromosome AS Chr, s.p1 AS StartPoint, s.p2 AS EndPoint, s.cmfloat AS Cm, s.snpsI AS Snps", "FROM FTDNA_Chromo2 s", "s.eKit2", "s.eKit1", "s.chromosome");
        }

        break;

      case 3:
        if (Has("GM_Segment"))
        {
          return ("SELECT s.kita AS KitKey, s.kitb AS MatchKey, s.chromosome AS Chr, s.p1 AS StartPoint, s.p2 AS EndPoint, s.cm AS Cm, s.snps AS Snps", "FROM GM_Segment s", "s.kitb", "s.kita", "s.chromosome");
        }

        break;

      case 6:
        if (Has("MH_Chromo"))
        {
          return ("SELECT s.guid1 AS KitKey, s.guid2 AS MatchKey, s.chromosome AS Chr, s.start AS StartPoint, s.end AS EndPoint, s.cm AS Cm, s.snps AS Snps", "FROM MH_Chromo s", "s.guid2", "s.guid1", "s.chromosome");
        }

        break;
    }

    return null;
  }
}
