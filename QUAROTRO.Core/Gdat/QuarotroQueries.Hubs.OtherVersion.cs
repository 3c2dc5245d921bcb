/*
 * Reads a profile's ancestor hubs and one hub's members through Dapper dynamic queries, each run
 * inside database.ReadAsync with the caller's cancellation token. GetHubsAsync lists hubs with the
 * most members first, and its HubId values are what GetHubMembersAsync takes to list that hub's
 * members.
 */
using Dapper;
using Gdat.Data;

namespace QUAROTRO.Core.Gdat;

public sealed partial class QuarotroQueries
{
    public Task<IReadOnlyList<HubRow>> GetHubsAsync(long profileId, int top, CancellationToken ct = default) =>
        database.ReadAsync(async conn =>
        {
            var rows = await conn.QueryAsync(
                """
                SELECT h.Id AS HubId, h.AncestorPersonId, h.Provider, h.MemberCount, h.MinGeneration, h.TopSharedCm
                FROM AncestorHub h
                WHERE h.ProfileId = @profileId
                ORDER BY h.MemberCount DESC
                LIMIT @top
                """,
                new { profileId, top });
            // The cast to IReadOnlyList makes the lambda's result match the declared Task type;
            // only the id and Provider columns are cast directly, the rest pass through
            // SqlConvert.
            return (IReadOnlyList<HubRow>)rows.Select(r => new HubRow(
                (long)r.HubId, (long)r.AncestorPersonId, (string)r.Provider,
                SqlConvert.NullableLong(r.MemberCount), SqlConvert.NullableLong(r.MinGeneration),
                SqlConvert.NullableDouble(r.TopSharedCm))).ToList();
        }, ct);

    public Task<IReadOnlyList<HubMemberRow>> GetHubMembersAsync(long hubId, int limit, CancellationToken ct = default) =>
        database.ReadAsync(async conn =>
        {
            // The ORDER BY casts SharedCm to REAL so members sort by numeric value, largest first,
            // whatever type the column holds.
            var rows = await conn.QueryAsync(
                """
                SELECT m.PersonId, m.ViaAncestorPersonId, m.Generation, m.SharedCm
                FROM AncestorHubMember m
                WHERE m.HubId = @hubId
                ORDER BY CAST(m.SharedCm AS REAL) DESC
                LIMIT @limit
                """,
                new { hubId, limit });
            return (IReadOnlyList<HubMemberRow>)rows.Select(r => new HubMemberRow(
                (long)r.PersonId, SqlConvert.NullableLong(r.ViaAncestorPersonId),
                SqlConvert.NullableLong(r.Generation), SqlConvert.NullableDouble(r.SharedCm))).ToList();
        }, ct);
}
