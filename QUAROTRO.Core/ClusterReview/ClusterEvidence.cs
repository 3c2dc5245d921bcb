using System.Collections.Generic;

namespace QUAROTRO.Core.ClusterReview
{
    /// <summary>
    /// The evidence about one cluster: who is in the cluster, who shares matches
    /// with whom, where the shared DNA lies, and which ancestors the members share.
    /// </summary>
    public sealed record ClusterEvidence(
        int Number,
        IReadOnlyList<ClusterMember> Members,
        IReadOnlyList<SharedMatchLink> Links,
        IReadOnlyList<ClusterSegment> Segments,
        IReadOnlyList<ClusterAncestor> Ancestors,
        IReadOnlyList<MemberTreePerson>? TreePeople = null,
        SegmentGroupFocus? SegmentGroup = null);
}
