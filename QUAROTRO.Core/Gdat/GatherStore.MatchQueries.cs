/*
 * Pages match rows for one kit out of SQLite and turns each into a MatchRow, resolving its match
 * key to a relative id through the owning store. Small context objects hold the state that per-row
 * callbacks need, such as the kit, a profile filter or the profile a row belongs to.
 */
using Dapper;
using Gdat.Data;
using Microsoft.Data.Sqlite;

namespace QUAROTRO.Core.Gdat;

public sealed partial class GatherStore : IQuarotroStore, IAsyncDisposable
{
    private sealed partial class MatchQuery
    {
        internal MatchRow MapRow(dynamic r)
        {
            // An unresolved key gives 0 here, and QueryMatchesAsync drops rows with that id.
            var relativeId = Owner.IdFor(Kit.Source, (string)r.MatchKey).GetValueOrDefault();
            var sex = NormalizeSex((string)r.Sex);
            return new MatchRow(
                relativeId,
                sex,
                SqlConvert.NullableDouble(r.SharedCm),
                SqlConvert.NullableDouble(r.LargestCm),
                SqlConvert.NullableLong(r.Segments),
                null,
                (string)r.Side,
                null,
                Kit.Source);
        }

        internal async Task<(IReadOnlyList<MatchRow> rows, long total)> QueryMatchesAsync(SqliteConnection conn)
        {
            var queryParams = new { kit = Kit.Key, minCm, maxCm, side, offset, limit };
            // Sorting and paging happen in SQL before the id filter, so a page can hold fewer than
            // limit rows.
            var rows = (await conn.QueryAsync($"{select} {fromWhere} ORDER BY {orderCol} DESC LIMIT @limit OFFSET @offset", queryParams))
                .Select(MapRow)
                .Where(r => r.RelativeId != 0L)
                .ToList();
            // Uses the same fromWhere and parameters, so the count covers every matching row,
            // including ones dropped for having no id.
            var total = await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) " + fromWhere, queryParams);
            return (rows, total);
        }
    }

    private sealed class MatchProfilesContext
    {
        public GatherStore Owner;
        public Entity entity;
        public Func<ProfileInfo, bool> Filter;

        internal bool IsSameKit(ProfileInfo p)
        {
            // Compares the source of the profile's kit with the entity's source.
            return Owner._profileToKit[p.Id].Source == entity.Source;
        }
    }

    private sealed class ProfileMatchContext
    {
        public ProfileInfo profile;

        /// <summary>
        /// Pairs each row with the id and name of the profile it belongs to.
        /// </summary>
        internal (long, string, MatchRow) ToTuple(MatchRow r)
        {
            return (profile.Id, profile.Name, r);
        }
    }

    private sealed partial class KeyMatchQueryContext
    {
        public string select;
        public string fromWhere;
        public string keyCol;
        public string orderCol;
        public Entity Kit;
        public string matchKey;
        public GatherStore Owner;
        public Func<dynamic, MatchRow> RowMapper;
    }
}
