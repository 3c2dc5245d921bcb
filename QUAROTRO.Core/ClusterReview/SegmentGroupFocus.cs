using System.Globalization;
using Gdat.Data;

namespace QUAROTRO.Core.ClusterReview
{
    /// <summary>
    /// A shared-segment group on one chromosome that a review focuses on.
    /// </summary>
    /// <param name="Chromosome">Chromosome 1 to 22, or 23 for X.</param>
    /// <param name="GroupNumber">
    /// Which group on that chromosome, in position order.
    /// </param>
    /// <param name="SpanStart">The group's first position in megabases.</param>
    /// <param name="SpanEnd">The group's last position in megabases.</param>
    /// <param name="OverlapStart">Where an overlapping run starts on the same
    /// chromosome, or <see langword="null"/> when there is none.</param>
    /// <param name="OverlapEnd">The matching end of that run.</param>
    public sealed record SegmentGroupFocus(
        int Chromosome,
        int GroupNumber,
        double SpanStart,
        double SpanEnd,
        double? OverlapStart,
        double? OverlapEnd)
    {
        /// <summary>The chromosome as people write it: 1-22, or X for 23.</summary>
        public string ChromosomeLabel =>
            Chromosome == 23
                ? "X"
                : Chromosome.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// How the group is referred to, e.g. "chromosome 7, group 1".
        /// </summary>
        public string Title => $"chromosome {ChromosomeLabel}, group {GroupNumber}";
    }
}
