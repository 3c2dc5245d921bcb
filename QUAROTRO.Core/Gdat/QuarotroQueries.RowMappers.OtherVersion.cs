/*
 * Turns one dynamic query result row into an IcwRow, passing five columns to its constructor in
 * order.
 */
#nullable disable
using Gdat.Data;

namespace QUAROTRO.Core.Gdat
{
    /// <summary>
    /// Raw SQL query implementations for the QUAROTRO database.
    /// </summary>
    public sealed partial class QuarotroQueries
    {
        #region Row Mappers

        /// <summary>
        /// OtherRelativeId is cast straight to long, so it must be non-null; the other four columns
        /// go through SqlConvert so that they may be null.
        /// </summary>
        private static IcwRow MapIcw(dynamic r) => new IcwRow(
            (long)(r.OtherRelativeId),
            SqlConvert.NullableLong(r.MatchSource),
            SqlConvert.NullableDouble(r.cMs),
            SqlConvert.NullableLong(r.NumSegments),
            SqlConvert.NullableDouble(r.LargestSegment));
        #endregion
    }
}
