// Stand-in for the GDAT program's data library (Gdat.Data): one owner's ahnentafel, by Seq.
using Dapper;

namespace Gdat.Data.Repositories;

public sealed record AhnentafelEntry(long Seq, string? Surname, string? Name, string? Sex, long? BirthYear,
    string? BirthPlace, long? DeathYear, string? DeathPlace, string? GroupName);

public sealed class AhnentafelRepository(GdatDatabase db)
{
    public async Task<IReadOnlyList<AhnentafelEntry>> GetForOwnerAsync(long ownerRelativeId, CancellationToken ct = default) =>
        (await db.ReadAsync(conn => conn.QueryAsync("""
            SELECT Seq, Surname, Name, Sex, BirthYear, BirthPlace, DeathYear, DeathPlace, GroupName
            FROM Ahnentafels WHERE RelativeId = @ownerRelativeId
            ORDER BY CAST(Seq AS INTEGER)
            """, new { ownerRelativeId }), ct))
        .Select(r => new AhnentafelEntry(SqlConvert.Long(r.Seq), (string?)r.Surname, (string?)r.Name, (string?)r.Sex,
            SqlConvert.NullableLong(r.BirthYear), (string?)r.BirthPlace, SqlConvert.NullableLong(r.DeathYear),
            (string?)r.DeathPlace, (string?)r.GroupName))
        .ToList();
}
