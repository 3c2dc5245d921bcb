/*
 * Builds the plain-text evidence report for one cluster, or for one segment group when the cluster
 * carries one. Its sections come in a fixed order: header, members, shared-match links, unlinked
 * members, segments and their overlaps, common ancestors, then shared surnames, birthplaces and
 * member trees. Build sorts members by shared cM and keeps the strongest MaxMembers. Every later
 * section filters to those shown keys and names each match through the Label helper, which asks
 * the labels for a pseudonym with the member's name as fallback. The TreeSharing level decides how
 * far the report goes, and ancestor or tree-person names that the dictionary's FindLeak flags are
 * withheld or dropped.
 */
using System.Globalization;
using System.Text;
using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Core.ClusterReview;

/// The evidence pack for a cluster: its match IDs replaced by the shared dictionary's pseudonyms,
/// with the member's own cM for each match, its segment detail, the shared-match links, and the
/// common ancestors the members' trees contain.
public static class ClusterBriefing
{
    /// <summary>
    /// Caps on how many entries each section lists; each capped section adds an "(and N more ...)"
    /// line counting what it left out.
    /// </summary>
    internal const int MaxMembers = 60, MaxLinks = 300, MaxSegments = 150, MaxOverlaps = 80, MaxAncestors = 25;
    internal const int MaxSurnames = 40, MaxPlaces = 30;
    /// How many generations above each member the ancestor lines list.
    internal const int AncestorLineGenerations = 5;
    /// The size past which further member trees are left out of the request.
    internal const int MaxChars = 170000;

    /// Shown in place of an ancestor whose name is also a match's name, so the request never pairs
    /// the dictionary original with an ancestor of that name.
    public const string WithheldAncestor = "(an ancestor whose name is also a match's name; withheld)";

    /// <summary>
    /// Returns the whole report as one string. With DnaOnly sharing it stops after the segment
    /// sections, and only MembersTrees or a higher level calls AppendTrees.
    /// </summary>
    public static string Build(ClusterEvidence cluster, ReviewScope scope, ReviewLabels labels,
        NameDictionary matchNames, TreeSharing sharing = TreeSharing.CommonAncestors)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();

        // Descending cM order gives "strongest first" and decides which members survive the
        // MaxMembers cap; ties keep their input order because OrderByDescending is stable.
        var members = cluster.Members.OrderByDescending(m => m.SharedCm).ToList();
        /// A match key with the dictionary's pseudonym, falling back to the member's name.
        string Label(string key) => labels.For(key,
            members.FirstOrDefault(m => m.Key == key)?.Name ?? key);
        var shown = members.Take(MaxMembers).ToList();
        // Ordinal set of the shown keys; the links, segments, ancestors and tree people of members
        // past the cap are all filtered out against it.
        var shownKeys = shown.Select(m => m.Key).ToHashSet(StringComparer.Ordinal);

        if (cluster.SegmentGroup is { } group)
        {
            sb.Append(inv, $"SEGMENT GROUP: {group.Title} ({scope.Vendor}; segments between {scope.MinCm:0} and {scope.MaxCm:0} cM; {scope.ClusterCount} segment groups in this run)\n");
            sb.Append("The group is a run of segments on this chromosome, sorted by start, whose matches are largely on each other's shared-match lists.\n");
            sb.Append(inv, $"The segments span {Mb(group.SpanStart)}-{Mb(group.SpanEnd)} Mb; ");
            // The common-overlap sentence needs both OverlapStart and OverlapEnd; if either is
            // null the text says the segments do not all overlap one stretch.
            sb.Append(group.OverlapStart is { } os && group.OverlapEnd is { } oe
                ? $"every segment in the group overlaps {Mb(os)}-{Mb(oe)} Mb.\n\n"
                : "the segments do not all overlap one stretch.\n\n");
        }
        else
        {
            sb.Append(inv, $"CLUSTER {cluster.Number} ({scope.Vendor}; matches between {scope.MinCm:0} and {scope.MaxCm:0} cM; {scope.ClusterCount} clusters in this run)\n\n");
        }
        // The count covers all members, not only the shown ones; the note after the loop states
        // the difference.
        sb.Append(inv, $"MEMBERS ({members.Count}, strongest first)\n");
        foreach (var m in shown)
        {
            sb.Append(inv, $"{Label(m.Key)} {m.SharedCm:0.#} cM");
            // Optional figures are added only when positive, so null or zero segment counts and
            // longest cM are left out; the tree note falls through private, then a positive size,
            // then no tree.
            if (m.Segments is > 0) sb.Append(inv, $", {m.Segments} segments");
            if (m.LongestCm is > 0) sb.Append(inv, $", longest {m.LongestCm:0.#} cM");
            if (!string.IsNullOrEmpty(m.Side)) sb.Append(inv, $", side: {m.Side}");
            if (m.TreePrivate) sb.Append(", private tree");
            else if (m.TreeSize is > 0) sb.Append(inv, $", tree of {m.TreeSize} people");
            else sb.Append(", no tree");
            sb.Append('\n');
        }
        if (members.Count > shown.Count)
            sb.Append(inv, $"(and {members.Count - shown.Count} weaker members not listed)\n");

        /// Links between two different shown members, strongest first.
        var links = cluster.Links
            .Where(l => shownKeys.Contains(l.KeyA) && shownKeys.Contains(l.KeyB) && l.KeyA != l.KeyB)
            .OrderByDescending(l => l.SharedCm ?? 0).ToList();
        // The header counts every qualifying pair even when only MaxLinks of them are listed.
        sb.Append(inv, $"\nSHARED MATCHES WITHIN THE {(cluster.SegmentGroup is null ? "CLUSTER" : "GROUP")} ({links.Count} pairs who are on each other's match lists; cM between them where known)\n");
        foreach (var link in links.Take(MaxLinks))
            sb.Append(inv, $"{Label(link.KeyA)}-{Label(link.KeyB)}{(link.SharedCm is > 0 ? string.Create(inv, $" {link.SharedCm:0.#} cM") : "")}\n");
        if (links.Count > MaxLinks)
            sb.Append(inv, $"(and {links.Count - MaxLinks} weaker pairs not listed)\n");

        // Built from all links, not only the listed ones, so a member whose only link falls past
        // the MaxLinks cap still counts as linked.
        var linked = links.SelectMany(l => new[] { l.KeyA, l.KeyB }).ToHashSet(StringComparer.Ordinal);
        var isolated = shown.Where(m => !linked.Contains(m.Key)).Select(m => Label(m.Key)).ToList();
        if (isolated.Count > 0)
            sb.Append($"Members with no shared-match link to another member: {string.Join(", ", isolated)}\n");

        var segments = cluster.Segments.Where(s => shownKeys.Contains(s.MemberKey)).ToList();
        if (segments.Count == 0)
        {
            sb.Append("\nSEGMENTS: no segment data for these members.\n");
        }
        else
        {
            sb.Append("\nSEGMENTS SHARED WITH THE TESTER (chromosome, start-end in Mb, cM)\n");
            // Takes the MaxSegments largest segments by cM first, then re-sorts just those for
            // display by chromosome and start.
            foreach (var s in segments.OrderByDescending(s => s.Cm).Take(MaxSegments).OrderBy(s => s.Chromosome).ThenBy(s => s.Start))
                sb.Append(inv, $"chr {s.Chromosome}: {Label(s.MemberKey)} {Mb(s.Start)}-{Mb(s.End)} {s.Cm:0.#} cM\n");
            if (segments.Count > MaxSegments)
                sb.Append(inv, $"(and {segments.Count - MaxSegments} smaller segments not listed)\n");

            // Overlaps are computed over all shown members' segments, including ones past the
            // MaxSegments cap.
            var overlaps = Overlaps(segments).ToList();
            sb.Append("\nOVERLAPPING SEGMENTS (two members' segments covering the same stretch; overlap in Mb)\n");
            if (overlaps.Count == 0) sb.Append("none\n");
            foreach (var (a, b, chr, from, to) in overlaps.Take(MaxOverlaps))
            {
                // A pair's key order follows which segment starts first, so the lookup tests both
                // directions over the full link list.
                var linkedBoth = links.Any(l => (l.KeyA == a && l.KeyB == b) || (l.KeyA == b && l.KeyB == a));
                sb.Append(inv, $"chr {chr} {Mb(from)}-{Mb(to)}: {Label(a)} and {Label(b)}{(linkedBoth ? " (shared matches of each other)" : " (NOT shared matches of each other)")}\n");
            }
            if (overlaps.Count > MaxOverlaps)
                sb.Append(inv, $"(and {overlaps.Count - MaxOverlaps} more overlaps not listed)\n");
        }

        // Keeps ancestors found in at least one shown member's tree, with those flagged
        // IsMostRecent first, then those in the most members' trees.
        var ancestors = cluster.Ancestors.Where(a => a.GenerationsByMember.Keys.Any(shownKeys.Contains))
            .OrderByDescending(a => a.IsMostRecent).ThenByDescending(a => a.GenerationsByMember.Count)
            .ToList();
        /// DNA-only sharing stops before any tree data.
        if (sharing == TreeSharing.DnaOnly)
        {
            sb.Append("\nTREES: not shared (the tester chose to send DNA evidence only).\n");
            // Returning here leaves out the ancestor section and every tree section.
            return sb.ToString();
        }
        if (ancestors.Count == 0)
        {
            sb.Append("\nCOMMON ANCESTORS: none found in the members' trees.\n");
        }
        else
        {
            sb.Append(inv, $"\nCOMMON ANCESTORS FOUND IN MEMBERS' TREES ({ancestors.Count})\n");
            foreach (var a in ancestors.Take(MaxAncestors))
            {
                // A name the dictionary flags is replaced by the withheld text, and the birthplace
                // is then left out as well.
                var name = matchNames.FindLeak(a.Name) is null ? a.Name.Trim() : WithheldAncestor;
                sb.Append(name);
                if (!string.IsNullOrWhiteSpace(a.Years)) sb.Append(inv, $" ({a.Years.Trim()})");
                if (!string.IsNullOrWhiteSpace(a.BirthPlace) && name != WithheldAncestor) sb.Append(inv, $", born {a.BirthPlace.Trim()}");
                if (a.IsMostRecent) sb.Append(", most recent common ancestor");
                sb.Append("; in the trees of ");
                // Only shown members are named, nearest generation first; a generation count of
                // zero or below prints the label alone.
                sb.Append(string.Join(", ", a.GenerationsByMember.Where(g => shownKeys.Contains(g.Key))
                    .OrderBy(g => g.Value)
                    .Select(g => g.Value > 0 ? $"{Label(g.Key)} ({g.Value} generations up)" : Label(g.Key))));
                sb.Append('\n');
            }
            if (ancestors.Count > MaxAncestors)
                sb.Append(inv, $"(and {ancestors.Count - MaxAncestors} more ancestors not listed)\n");
        }

        // The >= test compares the enum's underlying values, so it depends on the sharing levels
        // being declared in increasing order.
        if (sharing >= TreeSharing.MembersTrees) AppendTrees(sb, cluster, shown, sharing, Label, matchNames);
        return sb.ToString();
    }

    /// The shown members' tree people, leaving out anyone whose name is also a match's name: the
    /// surnames and birthplaces in two or more trees, then at the deeper sharing levels each
    /// member's tree, ordered by generation (parents first) and number.
    private static void AppendTrees(StringBuilder sb, ClusterEvidence cluster, List<ClusterMember> shown,
        TreeSharing sharing, Func<string, string> label, NameDictionary matchNames)
    {
        var inv = CultureInfo.InvariantCulture;
        // Maps each shown key to its rank in strength order; it both filters tree people to shown
        // members and orders every per-member list.
        var order = shown.Select((m, i) => (m.Key, i)).ToDictionary(x => x.Key, x => x.i, StringComparer.Ordinal);
        // A null TreePeople counts as empty. Entries at generation 0, nameless entries and names
        // FindLeak flags are dropped before any counting, so they affect neither the shared
        // surnames nor the trees.
        var people = (cluster.TreePeople ?? [])
            .Where(p => p.Generation != 0 && order.ContainsKey(p.MemberKey) && !string.IsNullOrWhiteSpace(p.Name))
            .Where(p => matchNames.FindLeak(p.Name) is null)
            .ToList();
        if (people.Count == 0)
        {
            sb.Append("\nMEMBERS' TREES: no tree people loaded for these members.\n");
            return;
        }

        // Lists member labels in strength order, capped at eight: eleven keys give the first eight
        // followed by " and 3 more".
        string JoinLabelsCapped(IEnumerable<string> keys)
        {
            var all = keys.OrderBy(k => order[k]).Select(label).ToList();
            return all.Count <= 8 ? string.Join(", ", all) : string.Concat(string.Join(", ", all.Take(8)), $" and {all.Count - 8} more");
        }

        // Surnames are grouped case-insensitively and each group shows the first spelling met. A
        // member counts once per surname, and only surnames in two or more distinct members' trees
        // are kept, most widely shared first, then alphabetically. For example, "John SMITH" in
        // one tree and "Mary Smith" in another both give "Smith", listed as 2 trees.
        var bySurname = people.Select(p => (Key: Surname(p.Name), p.MemberKey)).Where(x => x.Key.Length > 1)
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Name: g.First().Key, Keys: g.Select(x => x.MemberKey).Distinct().ToList()))
            .Where(g => g.Keys.Count >= 2).OrderByDescending(g => g.Keys.Count).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
        sb.Append(inv, $"\nSURNAMES IN TWO OR MORE MEMBERS' TREES ({bySurname.Count})\n");
        if (bySurname.Count == 0) sb.Append("none\n");
        foreach (var (name, keys) in bySurname.Take(MaxSurnames))
            sb.Append(inv, $"{name}: {keys.Count} trees ({JoinLabelsCapped(keys)})\n");
        if (bySurname.Count > MaxSurnames)
            sb.Append(inv, $"(and {bySurname.Count - MaxSurnames} more surnames not listed)\n");

        // Birthplaces are compared by their last three comma parts from Region, and are otherwise
        // grouped and ranked the same way as surnames.
        var byPlace = people.Select(p => (Key: Region(p.BirthPlace), p.MemberKey)).Where(x => x.Key.Length > 0)
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Name: g.First().Key, Keys: g.Select(x => x.MemberKey).Distinct().ToList()))
            .Where(g => g.Keys.Count >= 2).OrderByDescending(g => g.Keys.Count).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
        sb.Append(inv, $"\nBIRTHPLACES IN TWO OR MORE MEMBERS' TREES ({byPlace.Count})\n");
        if (byPlace.Count == 0) sb.Append("none\n");
        foreach (var (name, keys) in byPlace.Take(MaxPlaces))
            sb.Append(inv, $"{name}: {keys.Count} trees ({JoinLabelsCapped(keys)})\n");
        if (byPlace.Count > MaxPlaces)
            sb.Append(inv, $"(and {byPlace.Count - MaxPlaces} more places not listed)\n");

        // MembersTrees sharing ends after the surname and birthplace summaries; only deeper levels
        // list individual trees.
        if (sharing <= TreeSharing.MembersTrees) return;

        /// Full-tree sharing lists everyone; otherwise only the generations up to
        /// AncestorLineGenerations above the member.
        var deepest = sharing == TreeSharing.FullTrees ? int.MaxValue : AncestorLineGenerations;
        sb.Append(sharing == TreeSharing.FullTrees
            ? "\nMEMBERS' TREES (everyone in each member's tree; generation 1 = the member's parents, 2 = grandparents; #2 father, #3 mother, even numbers on the father's side of that person)\n"
            : $"\nMEMBERS' TREES (each member's ancestors up to {AncestorLineGenerations} generations; generation 1 = the member's parents, 2 = grandparents; #2 father, #3 mother, even numbers on the father's side of that person)\n");
        var truncated = 0;
        // Trees come in member strength order; the generation filter also lets negative
        // generations through.
        foreach (var treeGroup in people.Where(p => p.Generation <= deepest).GroupBy(p => p.MemberKey).OrderBy(g => order[g.Key]))
        {
            var block = new StringBuilder();
            block.Append(inv, $"{label(treeGroup.Key)}:\n");
            // Negative generations are pushed after all numbered ones, then people within a
            // generation go by their number.
            foreach (var p in treeGroup.OrderBy(p => p.Generation < 0 ? int.MaxValue : p.Generation).ThenBy(p => p.Number))
            {
                // Positive generations print as g plus the generation and, when the number is
                // positive, # and the number; other entries print the name alone.
                if (p.Generation > 0)
                    block.Append(inv, $"  g{p.Generation}{(p.Number > 0 ? $" #{p.Number}" : "")} {p.Name.Trim()}");
                else
                    block.Append("  ").Append(p.Name.Trim());
                if (!string.IsNullOrWhiteSpace(p.Years)) block.Append(inv, $" ({p.Years.Trim()})");
                if (!string.IsNullOrWhiteSpace(p.BirthPlace)) block.Append(inv, $", b. {p.BirthPlace.Trim()}");
                // Death places appear only at FullTrees.
                if (sharing == TreeSharing.FullTrees && !string.IsNullOrWhiteSpace(p.DeathPlace)) block.Append(inv, $", d. {p.DeathPlace.Trim()}");
                block.Append('\n');
            }
            // Each member's block is built separately so it can be dropped whole if it would push
            // the report past MaxChars. The loop continues, so a later, smaller tree can still
            // fit, while skipped ones are counted.
            if (sb.Length + block.Length > MaxChars) { truncated++; continue; }
            sb.Append(block);
        }
        if (truncated > 0)
            sb.Append(inv, $"(the trees of {truncated} more members were left out to keep the request within its size limit)\n");
    }

    /// <summary>
    /// Takes the last space-separated word of a name, strips surrounding commas, periods, brackets
    /// and quotes, and title-cases it: "John SMITH" gives "Smith". A one-word name, a last word
    /// shorter than two characters, or "unknown" gives an empty string, which the caller drops.
    /// </summary>
    internal static string Surname(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2) return string.Empty;
        var s = parts[^1].Trim(',', '.', '(', ')', '"');
        if (s.Length < 2 || s.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        return char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();
    }

    /// <summary>
    /// Keeps the last three comma-separated parts of a place, trimmed: "A, B, C, D" gives "B, C,
    /// D", and a place with fewer parts is kept whole. Null, empty or whitespace input gives an
    /// empty string, which the caller drops.
    /// </summary>
    internal static string Region(string? place)
    {
        if (string.IsNullOrWhiteSpace(place)) return string.Empty;
        var parts = place.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(", ", parts.Skip(Math.Max(0, parts.Length - 3)));
    }

    /// <summary>
    /// Values above 1000 are taken as base positions and scaled to megabases, while smaller ones
    /// are treated as already in Mb. Both are rounded to one decimal, so 12,345,678 prints as 12.3
    /// and 45.67 as 45.7.
    /// </summary>
    private static string Mb(double position) => (position > 1000 ? position / 1_000_000 : position).ToString("0.#", CultureInfo.InvariantCulture);

    /// Pairs of this cluster's members' segments that overlap on the same chromosome, the largest
    /// overlap first. Segments of the same member are not paired.
    internal static IEnumerable<(string KeyA, string KeyB, int Chr, double From, double To)> Overlaps(
        IReadOnlyList<ClusterSegment> segments)
    {
        var found = new List<(string KeyA, string KeyB, int Chr, double From, double To)>();
        // Only segments on the same chromosome are compared, and each chromosome's segments are
        // sorted by start.
        foreach (var chromosome in segments.GroupBy(s => s.Chromosome))
        {
            var sorted = chromosome.OrderBy(s => s.Start).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                // Later segments start no earlier, so the inner loop stops at the first one
                // starting at or after segment i's end, since none beyond it can overlap i. For
                // example, i at 10-30 and j at 20-25 give an overlap of 20-25, while a segment
                // starting at 30 ends the scan.
                for (int j = i + 1; j < sorted.Count && sorted[j].Start < sorted[i].End; j++)
                {
                    if (sorted[i].MemberKey == sorted[j].MemberKey) continue;
                    // Segment j starts no earlier than i, so the overlap begins at j's start and
                    // ends at the nearer of the two ends.
                    var from = sorted[j].Start;
                    var to = Math.Min(sorted[i].End, sorted[j].End);
                    // The to > from check drops empty overlaps. The same member pair can appear
                    // several times, once per overlapping segment pair.
                    if (to > from) found.Add((sorted[i].MemberKey, sorted[j].MemberKey, chromosome.Key, from, to));
                }
            }
        }
        // Sorting by overlap length means Build's MaxOverlaps cap keeps the longest overlaps.
        return found.OrderByDescending(o => o.To - o.From);
    }
}
