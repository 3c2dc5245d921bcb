#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUAROTRO.Core.Gdat;

/// <summary>
/// Who is in a person's ancestry, resolved over the caller's own Tree edges.
///
/// Generation-number convention: the ancestry is derived from Tree's
/// FatherID/MotherID and numbered the ahnentafel way: profile person 1, a
/// father at 2n, a mother at 2n+1. A person can sit at more than one place.
/// A cousin marriage, for example, puts one person on both sides. Each person
/// therefore carries the list of every number at which she is an ancestor,
/// and the consumer lists her under each.
/// </summary>
internal static class AncestryPlaces
{
    /// <summary>
    /// The generation cap. Together with the per-line visited set, it keeps
    /// a malformed tree from recursing without bound.
    /// </summary>
    private const int MaxGenerations = 30;

    /// <summary>
    /// One tree row, normalized to a link by its caller.
    /// </summary>
    internal sealed record Link(string PersonId, string? FatherId, string? MotherId, long StoredSeq);

    /// <summary>
    /// Key = person id, Value = the generation numbers at which they stand
    /// in the ancestry (no duplicates), ascending. A person reached along two
    /// lines carries both numbers.
    ///
    /// A link with an empty PersonId is skipped. A person who closes their
    /// own line (a parent pointing back at his own descendant) is cut off at
    /// the revisit, and the generation cap bounds the rest.
    ///
    /// The walk starts at the link whose StoredSeq is 1. Any link with a
    /// positive StoredSeq that the walk did not already place is then added
    /// under that StoredSeq.
    /// </summary>
    internal static Dictionary<string, List<long>> Resolve(IEnumerable<Link> tree)
    {
        var links = tree.Where(r => !string.IsNullOrEmpty(r.PersonId)).ToList();
        var byPerson = new Dictionary<string, Link>(StringComparer.Ordinal);
        foreach (var r in links)
        {
            // Only the first link per person is walked. Later duplicates still take part in the
            // stored-number pass below.
            byPerson.TryAdd(r.PersonId, r);
        }
        var places = new Dictionary<string, List<long>>(StringComparer.Ordinal);
        // Without a link at StoredSeq 1 there is no walk, and only stored numbers are placed.
        var profile = links.FirstOrDefault(r => r.StoredSeq == 1);
        if (profile is not null)
        {
            Walk(profile.PersonId, 1, 0, byPerson, places, new HashSet<string>(StringComparer.Ordinal));
        }
        // Links the walk did not reach are placed under their stored number,
        // unless the walk already gave that number to someone.
        var placed = places.Values.SelectMany(p => p).ToHashSet();
        // The check is on the number, not the person. A walked person whose own stored number is
        // still free gains it as well, and the first link in list order wins a contested number.
        foreach (var r in links)
        {
            if (r.StoredSeq > 0 && placed.Add(r.StoredSeq))
            {
                if (!places.TryGetValue(r.PersonId, out var m))
                {
                    places[r.PersonId] = m = new List<long>();
                }
                m.Add(r.StoredSeq);
            }
        }
        foreach (var m in places.Values)
        {
            // Stored numbers are appended after walked ones and may be smaller, so the list is
            // sorted here.
            m.Sort();
        }
        return places;
    }

    // The guarded walk: the visited set of the current line plus the
    // generation cap.
    private static void Walk(
        string personId,
        long seq,
        int generation,
        Dictionary<string, Link> byPerson,
        Dictionary<string, List<long>> places,
        HashSet<string> line)
    {
        // A parent id with no link of its own is not placed, and its line ends there.
        if (!byPerson.TryGetValue(personId, out var link))
        {
            return;
        }
        if (!line.Add(personId))
        {
            return;
        }
        if (!places.TryGetValue(personId, out var mine))
        {
            places[personId] = mine = new List<long>();
        }
        if (!mine.Contains(seq))
        {
            mine.Add(seq);
        }
        // A person at generation 30 is placed, but their parents are not. Numbers stay below 2^31,
        // well within long.
        if (generation < MaxGenerations)
        {
            if (!string.IsNullOrEmpty(link.FatherId))
            {
                Walk(link.FatherId, seq * 2, generation + 1, byPerson, places, line);
            }
            if (!string.IsNullOrEmpty(link.MotherId))
            {
                Walk(link.MotherId, seq * 2 + 1, generation + 1, byPerson, places, line);
            }
        }
        // The visited set holds only the current line. Removing on return lets the same person be
        // reached again along another line and receive that number too.
        line.Remove(personId);
    }
}
