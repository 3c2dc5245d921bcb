/*
 * Builds per-vendor SQL for in-common-with (ICW) lists and shared segments over the Gather tables,
 * and runs paged reads with it. IcwSql and SegmentSql return SQL fragments only when the vendor's
 * table exists. Otherwise they return null, and the public methods then return empty results.
 * GetSharedMatchesAsync joins the ICW fragment with the kit's match-list SQL from MatchSql as
 * common table expressions. GetSegmentsAsync hands its fragments to SegmentPageQuery, which reads
 * one page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Gdat.Data;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// Read-only partner-DNA data surface over a Gather SQLite database. Nothing is
/// ever written to the file.
/// </summary>
public sealed partial class GatherStore : IQuarotroStore, IAsyncDisposable
{
  private (string select, string from)? IcwSql(int source)
  {
    switch (source)
    {
      case Src23AndMe:
        if (Has("MeAnd23W_ICW"))
        {
          return ("SELECT CASE WHEN i.id1 = @key THEN i.id2 ELSE i.id1 END AS OtherKey,\r\n       i.totalCM AS SharedCm, NULL AS Segments",
            "FROM MeAnd23W_ICW i\r\nWHERE (i.id1 = @key OR i.id2 = @key)\r\n  AND (i.totalCM IS NULL OR CAST(i.totalCM AS REAL) >= @minCm)");
        }
        break;

      case SrcFtdna:
        if (Has("FTDNA_ICW2"))
        {
          return ("SELECT CASE WHEN i.eKitMatch1 = @key THEN i.eKitMatch2 ELSE i.eKitMatch1 END AS OtherKey,\r\n       NULL AS SharedCm, NULL AS Segments",
            "FROM FTDNA_ICW2 i WHERE (i.eKitMatch1 = @key OR i.eKitMatch2 = @key)");
        }
        break;

      case SrcGedmatch:
        if (Has("GM_ICW"))
        {
          return ("SELECT CASE WHEN i.kita = @key THEN i.kitb ELSE i.kita END AS OtherKey,\r\n       i.totalCM AS SharedCm, NULL AS Segments",
            "FROM GM_ICW i\r\nWHERE (i.kita = @key OR i.kitb = @key)\r\n  AND (i.totalCM IS NULL OR CAST(i.totalCM AS REAL) >= @minCm)");
        }
        break;

      case SrcAncestry:
        if (Has("Ancestry_ICW"))
        {
          return ("SELECT CASE WHEN i.matchid = @key THEN i.icwid ELSE i.matchid END AS OtherKey,\r\n       i.sharedCentimorgans AS SharedCm, i.numSharedSegments AS Segments",
            "FROM Ancestry_ICW i\r\nWHERE (i.matchid = @key OR i.icwid = @key)\r\n  AND (i.sharedCentimorgans IS NULL OR CAST(i.sharedCentimorgans AS REAL) >= @minCm)");
        }
        break;

      case SrcMyHeritage:
        if (Has("MH_ICW"))
        {
          return ("SELECT CASE WHEN i.id1 = @key THEN i.id2 ELSE i.id1 END AS OtherKey,\r\n       i.totalCM AS SharedCm, i.triSegments AS Segments",
            "FROM MH_ICW i\r\nWHERE (i.id1 = @key OR i.id2 = @key)\r\n  AND (i.totalCM IS NULL OR CAST(i.totalCM AS REAL) >= @minCm)");
        }
        break;
    }

    // Reached for an unknown source or a missing table; callers treat null as having no ICW data.
    return null;
  }

  /// <summary>
  /// An OtherKey that IdFor cannot resolve becomes id 0 through GetValueOrDefault. LargestSegment
  /// is always null here.
  /// </summary>
  private IcwRow MapIcw(Entity e, dynamic r) =>
    new IcwRow(IdFor(e.Source, (string)r.OtherKey).GetValueOrDefault(), e.Source, SqlConvert.NullableDouble(r.SharedCm), SqlConvert.NullableLong(r.Segments), LargestSegment: null);

  /// <summary>The ICW row(s) for one directed pair — empty unless A shares with B.</summary>
  public async Task<IReadOnlyList<IcwRow>> GetIcwPairAsync(long idA, long idB, CancellationToken ct = default)
  {
    Entity ea = RequireEntity(idA), eb = RequireEntity(idB);
    // ICW rows only link kits of one vendor, so a cross-vendor pair cannot match.
    if (ea.Source != eb.Source)
    {
      return Array.Empty<IcwRow>();
    }

    (IReadOnlyList<IcwRow> rows, _) = await GetIcwAsync(idA, minCm: 0, offset: 0, limit: 100_000, ct);
    // The list is read with minCm 0 and filtered here for idB, so only the first 100,000 rows are
    // searched.
    return rows.Where(r => r.OtherRelativeId == idB).ToList();
  }

  /// <summary>
  /// The person's in-common-with list on their vendor, each row joined to the kit's own match row for
  /// the cM with the kit, which minCm applies to; strongest first. Unlisted counts the in-common people
  /// missing from the kit's list, when the person is on exactly one kit.
  /// </summary>
  public async Task<(IReadOnlyList<SharedMatchRow> Rows, long Total, long? Unlisted)> GetSharedMatchesAsync(
    long personId, long profileId, double minCm, int offset, int limit, CancellationToken ct = default)
  {
    Entity e = RequireEntity(personId);
    // An unknown profile throws instead of returning an empty page.
    Entity kit = _profileToKit.GetValueOrDefault(profileId) ?? throw new Tools.ToolArgumentException("profile not found");
    // ICW data only links kits within one vendor.
    if (kit.Source != e.Source || IcwSql(e.Source) is not { } icw)
    {
      return (Array.Empty<SharedMatchRow>(), 0, null);
    }

    var (fromWhere, select, _) = MatchSql(kit.Source, "cm");
    // Unlisted is counted only for a person on exactly one kit; otherwise it is returned as null.
    bool onOneKit = (await GetMatchProfilesAsync(personId, ct)).Count == 1;
    return await ReadAsync(async conn =>
    {
      // o: the person's in-common list, one row per other match; k: the kit's whole match list.
      string with = $"WITH o AS (SELECT OtherKey, MAX(CAST(SharedCm AS REAL)) AS CmBetween, MAX(Segments) AS SegsBetween\r\n" +
                    $"           FROM ({icw.select} {icw.from}) GROUP BY OtherKey),\r\n     k AS ({select} {fromWhere})\r\n";
      // The inner join keeps only in-common people who are also on the kit's own list with at
      // least minCm to the kit. The subject is excluded. People missing from the kit's list are
      // counted separately as unlisted.
      string join = "FROM o JOIN k ON k.MatchKey = o.OtherKey\r\nWHERE o.OtherKey <> @key AND CAST(k.SharedCm AS REAL) >= @cmWithKit";
      // minCm is bound as 0 so the ICW fragment inside o filters nothing. The caller's threshold
      // applies only as @cmWithKit, against the cM with the kit.
      var args = new { key = e.Key, kit = kit.Key, minCm = 0.0, maxCm = (double?)null, side = (string?)null, cmWithKit = minCm, limit, offset };
      // o takes the MAX per OtherKey, so duplicate ICW rows collapse into one. For example, rows
      // of 40 and 55 cM for the same person give a CmBetween of 55. Ties on cM with the kit are
      // broken by OtherKey, which keeps the paging order stable.
      var rows = (await conn.QueryAsync($"{with}SELECT o.OtherKey, k.SharedCm, k.LargestCm, k.Segments, o.CmBetween, o.SegsBetween\r\n{join}\r\n" +
                                        "ORDER BY CAST(k.SharedCm AS REAL) DESC, o.OtherKey LIMIT @limit OFFSET @offset", args))
        .Select(r => new SharedMatchRow(IdFor(e.Source, (string)r.OtherKey).GetValueOrDefault(), e.Source,
          SqlConvert.NullableDouble(r.SharedCm), SqlConvert.NullableDouble(r.LargestCm), SqlConvert.NullableLong(r.Segments),
          SqlConvert.NullableDouble(r.CmBetween), SqlConvert.NullableLong(r.SegsBetween)))
        .ToList();
      // Reuses the same CTEs and join without LIMIT and OFFSET, so Total counts every qualifying
      // row, not just this page.
      long total = await conn.ExecuteScalarAsync<long>($"{with}SELECT COUNT(*) {join}", args);
      // Counts in-common people from o whose key is absent from k's MatchKey column, again
      // excluding the subject.
      long? unlisted = onOneKit
        ? await conn.ExecuteScalarAsync<long>($"{with}SELECT COUNT(*) FROM o WHERE o.OtherKey <> @key AND o.OtherKey NOT IN (SELECT MatchKey FROM k)", args)
        : null;
      return ((IReadOnlyList<SharedMatchRow>)rows, total, unlisted);
    }, ct);
  }

  /// <summary>
  /// Shared segments for one person from the vendor's segment table, filtered by
  /// <paramref name="chr"/> when given.
  /// </summary>
  public async Task<(IReadOnlyList<SegmentRow> Rows, long Total)> GetSegmentsAsync(long personId, int? chr, int offset, int limit, CancellationToken ct = default)
  {
    Entity e = RequireEntity(personId);
    (string select, string from, string matchExpr, string kitExpr, string chrExpr)? sql = SegmentSql(e.Source);
    // The vendor has no segment table in this database.
    if (sql is null)
    {
      return (Array.Empty<SegmentRow>(), 0);
    }

    // ReadAsync supplies the connection. The query object carries the fragments, the optional
    // chromosome filter and the paging values.
    return await ReadAsync(conn => new SegmentPageQuery
    {
      sql = sql, Subject = e, Chromosome = chr, offset = offset, limit = limit, Store = this, personId = personId,
    }.ReadPageAsync(conn), ct);
  }

  /// <summary>
  /// The select aliases every vendor's columns to the same names. The three extra expressions are
  /// the raw match, kit and chromosome columns for use in WHERE clauses. There is no Ancestry case,
  /// so Ancestry people always get an empty segment list.
  /// </summary>
  private (string select, string from, string matchExpr, string kitExpr, string chrExpr)? SegmentSql(int source)
  {
    switch (source)
    {
      case Src23AndMe:
        if (Has("MeAnd23W_FIANew"))
        {
          return ("SELECT s.ShareID1 AS KitKey, s.ShareID AS MatchKey, s.Chromosome AS Chr, s.StartPoint, s.EndPoint, s.GeneticDistance AS Cm, s.SNPs AS Snps", "FROM MeAnd23W_FIANew s", "s.ShareID", "s.ShareID1", "s.Chromosome");
        }

        break;

      case SrcFtdna:
        if (Has("FTDNA_Chromo2"))
        {
          return ("SELECT s.eKit1 AS KitKey, s.eKit2 AS MatchKey, s.chromosome AS Chr, s.p1 AS StartPoint, s.p2 AS EndPoint, s.cmfloat AS Cm, s.snpsI AS Snps", "FROM FTDNA_Chromo2 s", "s.eKit2", "s.eKit1", "s.chromosome");
        }

        break;

      case SrcGedmatch:
        if (Has("GM_Segment"))
        {
          return ("SELECT s.kita AS KitKey, s.kitb AS MatchKey, s.chromosome AS Chr, s.p1 AS StartPoint, s.p2 AS EndPoint, s.cm AS Cm, s.snps AS Snps", "FROM GM_Segment s", "s.kitb", "s.kita", "s.chromosome");
        }

        break;

      case SrcMyHeritage:
        if (Has("MH_Chromo"))
        {
          return ("SELECT s.guid1 AS KitKey, s.guid2 AS MatchKey, s.chromosome AS Chr, s.start AS StartPoint, s.end AS EndPoint, s.cm AS Cm, s.snps AS Snps", "FROM MH_Chromo s", "s.guid2", "s.guid1", "s.chromosome");
        }

        break;
    }

    // Returned for unsupported sources and for vendors whose segment table is absent.
    return null;
  }
}
