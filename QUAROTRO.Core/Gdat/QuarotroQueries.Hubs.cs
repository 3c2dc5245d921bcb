/*
 * Reads ancestor hubs for a profile, and the members of one hub, through Dapper queries run inside
 * database.ReadAsync, then maps the dynamic rows into HubRow and HubMemberRow records. Both
 * methods use parameterized SQL capped by a caller-supplied row count.
 */
using System.Data;
using Dapper;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

public sealed partial class QuarotroQueries
{
    // ---- Hubs ----
    public Task<IReadOnlyList<HubRow>> GetHubsAsync(long profileId, int top, CancellationToken ct = default)
        => database.ReadAsync<IReadOnlyList<HubRow>>(async conn =>
        {
            // Hubs come back largest MemberCount first, so top keeps the biggest ones.
            const string sql = """
                SELECT h.Id AS HubId, h.AncestorPersonId, h.Provider, h.MemberCount, h.MinGeneration, h.TopSharedCm
                FROM AncestorHub h
                WHERE h.ProfileId = @profileId
                ORDER BY h.MemberCount DESC
                LIMIT @top
                """;
            // HubId and AncestorPersonId are cast directly, so these columns are expected to hold
            // values.
            var rows = await conn.QueryAsync(sql, new { profileId, top });
            // Nullable columns go through SqlConvert rather than a direct cast.
            return rows.Select(r => new HubRow(
                (long)r.HubId, (long)r.AncestorPersonId, (string?)r.Provider,
                SqlConvert.NullableLong(r.MemberCount),
                SqlConvert.NullableLong(r.MinGeneration),
                SqlConvert.NullableDouble(r.TopSharedCm))).ToList();
        }, ct);

    public Task<IReadOnlyList<HubMemberRow>> GetHubMembersAsync(long hubId, int limit, CancellationToken ct = default)
        => database.ReadAsync<IReadOnlyList<HubMemberRow>>(async conn =>
        {
            // CAST to REAL sorts SharedCm numerically even if it is stored as text, so '12' ranks
            // above '9.5' instead of below it.
            const string sql = """
                SELECT m.PersonId, m.ViaAncestorPersonId, m.Generation, m.SharedCm
                FROM AncestorHubMember m
                WHERE m.HubId = @hubId
                ORDER BY CAST(m.SharedCm AS REAL) DESC
                LIMIT @limit
                """;
            var rows = await conn.QueryAsync(sql, new { hubId, limit });
            // Only PersonId is cast directly; the other three columns may be null.
            return rows.Select(r => new HubMemberRow(
                (long)r.PersonId,
                SqlConvert.NullableLong(r.ViaAncestorPersonId),
                SqlConvert.NullableLong(r.Generation),
                SqlConvert.NullableDouble(r.SharedCm))).ToList();
        }, ct);
}
