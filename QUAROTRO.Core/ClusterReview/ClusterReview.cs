using System;
using QUAROTRO.Core.Ai;

namespace QUAROTRO.Core.ClusterReview
{
    /// <summary>
    /// Scope of a review request: the vendor, the cM filter and the number of clusters.
    /// </summary>
    public sealed record ReviewScope(
        string Vendor,
        double MinCm,
        double MaxCm,
        int ClusterCount);

    /// <summary>
    /// A review: the answer plus the model that wrote it and its token usage.
    /// <see cref="ClusterNumber"/> names the cluster it was written about;
    /// <see cref="LabelledText"/> may be null.
    /// </summary>
    public sealed record ReviewReport(
        int? ClusterNumber,
        string Text,
        string? LabelledText,
        string Model,
        TokenUsage Usage,
        string Sent);

    /// <summary>
    /// How much of the members' trees a review request may carry, least first.
    /// </summary>
    public enum TreeSharing
    {
        DnaOnly,
        CommonAncestors,
        MembersTrees,
        AncestorLines,
        FullTrees,
    }

    /// <summary>
    /// Raised when a match's real name is found in a review request; nothing is sent.
    /// </summary>
    public sealed class ReviewBlockedException()
        : Exception("A match's real name was found in the review request, so nothing was sent.");
}
