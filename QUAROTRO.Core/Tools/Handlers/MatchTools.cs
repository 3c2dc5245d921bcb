/*
 * Defines the DNA-match tools the assistant can call. Each public property builds a ToolDefinition
 * from a name, a description, an argument schema and an async handler that reads through ctx.Store
 * and returns an anonymous object for serialization. Handlers turn incoming tokens into database
 * ids with ctx.ResolveProfileId or ctx.ResolvePersonId, and turn outgoing ids back into tokens
 * through ctx.Anonymizer. Paged tools share one scheme: Args.Page and Args.PageSize give a 1-based
 * page and a row count, and the store offset is (page - 1) * pageSize. get_shared_matches uses two
 * private helpers, one to choose the kit to read and one to label it with its token.
 */
using System.Text.Json;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Gdat;

namespace QUAROTRO.Core.Tools.Handlers;

/// <summary>
/// The tool properties are expression-bodied, so every read constructs a new ToolDefinition instead
/// of returning a cached one.
/// </summary>
internal static class MatchTools
{
    /// <summary>
    /// Takes no arguments, since its schema is an empty object, and reports the whole database.
    /// </summary>
    public static ToolDefinition GetDatabaseSummary => new(
        "get_database_summary",
        "Overview of the database: what kind it is, profile list with tokens, " +
        "per-table counts, and DNA vendor sources present. Call this FIRST in a " +
        "conversation to ground yourself.",
        Schema.Object(new { }),
        async (ctx, _, ct) =>
        {
            // The summary and the profile list are two separate awaited store calls, and the first
            // finishes before the second starts.
            var summary = await ctx.Store.GetSummaryAsync(ct);
            var profiles = await ctx.Store.GetProfilesAsync(ct);
            // The counts come from the summary object and the profile entries from the profile
            // list. testerToken is null for a profile with no PersonId.
            return new
            {
                databaseKind = ctx.Store.Kind,
                profiles = profiles.Select(p => new
                {
                    token = ctx.Anonymizer.ProfileToken(p.Id, p.Name),
                    testerToken = p.PersonId is { } pid ? ctx.Anonymizer.PersonToken(pid) : (string?)null,
                    source = ctx.SourceName(p.Source)
                }),
                counts = new
                {
                    profiles = summary.ProfileCount,
                    persons = summary.TesterCount,
                    treeAncestors = summary.TreeAncestorCount,
                    matchListRows = summary.MatchListRowCount,
                    segments = summary.SegmentMatchCount,
                    icwPairs = summary.IcwCount,
                    treeRows = summary.TreeRowCount
                },
                dnaSources = ctx.Sources.Values
            };
        });

    /// <summary>
    /// For each profile, reports its token, its tester token, its vendor name and its number of
    /// match rows.
    /// </summary>
    public static ToolDefinition ListProfiles => new(
        "list_profiles",
        "Lists the DNA test kits (profiles) in this database with their tokens and match counts.",
        Schema.Object(new { }),
        async (ctx, _, ct) =>
        {
            // The rows list is filled one profile at a time, so this tool makes one match-count
            // query per profile.
            var profiles = await ctx.Store.GetProfilesAsync(ct);
            var rows = new List<object>();
            foreach (var p in profiles)
            {
                // This call is made only for the total: minCm 0, no other filters, offset 0 and a
                // page of 1 row. The single row is discarded. The count therefore does not apply
                // the 20 cM default that get_matches uses.
                var (_, total) = await ctx.Store.GetMatchesAsync(p.Id, 0, null, null, null, null,
                    "cm", 0, 1, ct);
                rows.Add(new
                {
                    token = ctx.Anonymizer.ProfileToken(p.Id, p.Name),
                    testerToken = p.PersonId is { } pid ? ctx.Anonymizer.PersonToken(pid) : (string?)null,
                    source = ctx.SourceName(p.Source),
                    matches = total
                });
            }
            return new { profiles = rows };
        });

    /// <summary>
    /// Only profile is required. All filters are optional and are passed to one store query.
    /// </summary>
    public static ToolDefinition GetMatches => new(
        "get_matches",
        "Pages through a profile's DNA match list (strongest first by default). " +
        "minCm defaults to 20 — lower it deliberately if you need distant matches, " +
        "and page rather than asking for huge pageSizes.",
        Schema.Object(new
        {
            profile = Schema.String("profile token, e.g. [P1]"),
            minCm = Schema.Number("minimum shared cM (default 20)"),
            maxCm = Schema.Number("maximum shared cM"),
            source = Schema.String("vendor filter by source name, e.g. FTDNA"),
            side = Schema.Enum("parental side filter", "M", "P", "B", "?"),
            group = Schema.String("family-group token filter, e.g. [G3]"),
            sortBy = Schema.Enum("sort order (default cm)", "cm", "segments", "largestSegment"),
            page = Schema.Integer("1-based page (default 1)"),
            pageSize = Schema.Integer("rows per page (default 25, max 100)")
        }, "profile"),
        async (ctx, args, ct) =>
        {
            // An unknown profile token is left to ResolveProfileId to reject before any other
            // argument is read.
            var profileId = ctx.ResolveProfileId(Args.ReqString(args, "profile"));
            var page = Args.Page(args);
            var pageSize = Args.PageSize(args);
            var group = Args.OptString(args, "group");
            // A group token is mapped back to its real group through ctx.Map. If the map has no
            // entry, RealNames mode uses the string as given. Any other mode throws
            // ToolArgumentException. With no group argument, the filter is null.
            var realGroup = group is null ? null
                : ctx.Map.TryGetReal(group) ?? (ctx.Policy.Mode == AnonymizationMode.RealNames ? group
                    : throw new ToolArgumentException($"unknown group token '{group}'"));

            // Defaults are applied here: minCm 20 and sortBy "cm". The source name goes through
            // ctx.SourceCode. Example: page 3 with pageSize 25 gives offset 50, so rows 51 to 75
            // come back.
            var (rows, total) = await ctx.Store.GetMatchesAsync(
                profileId,
                Args.OptDouble(args, "minCm") ?? 20,
                Args.OptDouble(args, "maxCm"),
                ctx.SourceCode(Args.OptString(args, "source")),
                Args.OptString(args, "side"),
                realGroup,
                Args.OptString(args, "sortBy") ?? "cm",
                (page - 1) * pageSize, pageSize, ct);
            // total counts every row matching the filters, not just this page. The caller compares
            // it with page and pageSize to decide whether to page further.
            return new
            {
                total,
                page,
                pageSize,
                matches = rows.Select(r => new
                {
                    personToken = ctx.Anonymizer.PersonToken(r.RelativeId),
                    cm = r.DnaShared,
                    largestSegment = r.LargestSegment,
                    segments = r.Segments,
                    relationship = r.Relationship,
                    side = r.Side,
                    groupToken = ctx.Anonymizer.GroupToken(r.FamilyGroup),
                    source = ctx.SourceName(r.DataSource),
                    sex = r.Sex
                })
            };
        });

    /// <summary>
    /// Gathers one person's record from ctx.Persons, then runs several independent store lookups,
    /// one after another, keyed by the same person id.
    /// </summary>
    public static ToolDefinition GetMatchDetail => new(
        "get_match_detail",
        "Everything known about one person: per-profile shared DNA, groups, tree size, " +
        "hub memberships (GDAT only), whether research notes exist, plus birth/death years.",
        Schema.Object(new { token = Schema.String("person token, [M…] or [A…]") },
            "token"),
        async (ctx, args, ct) =>
        {
            var personId = ctx.ResolvePersonId(Args.ReqString(args, "token"));
            // The result reads fields of person directly, so this relies on Find returning a
            // record for any id that ResolvePersonId accepted.
            var person = ctx.Persons.Find(personId);
            var perProfile = await ctx.Store.GetMatchProfilesAsync(personId, ct);
            var treeSize = await ctx.Store.CountAncestorEntriesAsync(personId, ct);
            // When the store has no ancestor hubs, the count is left null, so the result shows
            // hubAncestors as null and not as 0.
            long? hubCount = ctx.Store.HasAncestorHubs
                ? await ctx.Store.CountHubMembershipsAsync(personId, ct)
                : null;
            var hasNotes = await ctx.Store.HasNotesAsync(personId, ct);
            return new
            {
                token = ctx.Anonymizer.PersonToken(personId),
                person.IsTreeAncestor,
                sex = person.Sex,
                person.BirthYear,
                person.DeathYear,
                profiles = perProfile.Select(p => new
                {
                    profileToken = ctx.Anonymizer.ProfileToken(p.ProfileId, p.ProfileName),
                    cm = p.Match.DnaShared,
                    largestSegment = p.Match.LargestSegment,
                    segments = p.Match.Segments,
                    relationship = p.Match.Relationship,
                    side = p.Match.Side,
                    groupToken = ctx.Anonymizer.GroupToken(p.Match.FamilyGroup),
                    source = ctx.SourceName(p.Match.DataSource)
                }),
                familyTreeAncestors = treeSize,
                hubAncestors = hubCount,
                hasNotes
            };
        });

    /// <summary>
    /// Has two modes. With tokenA alone it returns one ranked page of shared matches. With tokenB
    /// as well it returns the direct pair report plus the matches both people share.
    /// </summary>
    public static ToolDefinition GetSharedMatches => new(
        "get_shared_matches",
        "Shared matches (in-common-with, ICW) of a person, as seen from one of the user's " +
        "kits. Every row carries cmWithYou (that shared match's own DNA with the kit, which " +
        "rows are sorted by, strongest first) and cmBetweenThem (DNA between the two matches, " +
        "when the vendor provides it; FTDNA never does). So 'top shared matches' is just the " +
        "first page. Counts: allSharedMatches = everything the vendor lists; onYourMatchList = " +
        "those also on the kit's match list (the ranked rows); notOnYourMatchList = the rest, " +
        "with no cM to you. " +
        "With tokenB too: their direct ICW relationship plus the shared matches they have in " +
        "common, ranked the same way.",
        Schema.Object(new
        {
            tokenA = Schema.String("person token"),
            tokenB = Schema.String("optional second person token"),
            profile = Schema.String("optional kit/profile token; default = the kit " +
                                    "sharing the most DNA with tokenA"),
            minCm = Schema.Number("minimum cmWithYou (default 0)"),
            page = Schema.Integer("1-based page"),
            pageSize = Schema.Integer("rows per page (default 25, max 100)")
        }, "tokenA"),
        async (ctx, args, ct) =>
        {
            var idA = ctx.ResolvePersonId(Args.ReqString(args, "tokenA"));
            var page = Args.Page(args);
            var pageSize = Args.PageSize(args);
            // A default of 0 cM is what allows the "not on your match list" counts in
            // single-person mode.
            var minCm = Args.OptDouble(args, "minCm") ?? 0;

            // The kit is chosen before the mode is known, so both modes read shared matches from
            // the same kit.
            var profileId = await SharedMatchProfileAsync(ctx, args, idA, ct);
            var profileToken = await ProfileTokenAsync(ctx, profileId, ct);

            var tokenB = Args.OptString(args, "tokenB");
            if (tokenB is not null)
            {
                // Pair mode reads the direct ICW rows for the two people, then builds the
                // intersection of their shared-match lists.
                var idB = ctx.ResolvePersonId(tokenB);
                // the direct in-common-with pair report
                var direct = await ctx.Store.GetIcwPairAsync(idA, idB, ct);

                // who else does each of them have in common? same ranking as the
                // single-person lookup, intersected, strongest connection first
                var (icwA, _, _) = await ctx.Store.GetSharedMatchesAsync(idA, profileId, minCm,
                    0, 100000, ct);
                // Both lists are fetched in full, with offset 0 and up to 100000 rows. Paging is
                // then applied in memory to the intersection, because the store cannot page an
                // intersection itself.
                var (forB, _, _) = await ctx.Store.GetSharedMatchesAsync(idB, profileId, minCm,
                    0, 100000, ct);
                // This lookup is keyed by OtherRelativeId. It assumes each other relative appears
                // once in B's list, because ToDictionary throws on a duplicate key.
                var inB = forB.ToDictionary(r => r.OtherRelativeId);
                // The filter keeps icwA's order, so the ranking from the store carries through. It
                // drops A and B themselves, since each can appear in the other's list.
                var common = icwA
                    .Where(r => r.OtherRelativeId != idA && r.OtherRelativeId != idB
                                && inB.ContainsKey(r.OtherRelativeId))
                    .ToList();

                // cmBetween comes from A's row and cmWithOther from the matching row in B's list.
                // commonSharedMatchCount is the size of the whole intersection, not of the page.
                return new
                {
                    profileToken,
                    directIcw = direct.Select(d => new
                    {
                        cmBetween = d.SharedCm,
                        segments = d.NumSegments,
                        source = ctx.SourceName(d.MatchSource)
                    }),
                    commonSharedMatchCount = common.Count,
                    commonSharedMatches = common.Skip((page - 1) * pageSize).Take(pageSize)
                        .Select(r => new
                        {
                            personToken = ctx.Anonymizer.PersonToken(r.OtherRelativeId),
                            cmWithYou = r.CmWithProfile,
                            cmBetween = r.CmBetween,
                            cmWithOther = inB[r.OtherRelativeId].CmBetween
                        }),
                    page,
                    pageSize
                };
            }

            // In single-person mode the store returns the page rows, totalAll (the count on the
            // kit's match list) and shownTotal, which is what this tool reports as the count not
            // on the list.
            var (rows, totalAll, shownTotal) = await ctx.Store.GetSharedMatchesAsync(
                idA, profileId, minCm, (page - 1) * pageSize, pageSize, ct);
            // the match list of this kit is the comparison point; if the caller asked for
            // everything (minCm 0), say how many are not there
            var comparable = minCm <= 0 && shownTotal is not null;
            // Example with minCm 0: totalAll 40 and shownTotal 12 give allSharedMatches 52,
            // onYourMatchList 40 and notOnYourMatchList 12. With minCm above 0, the totals are
            // withheld and the note names the cM floor. If shownTotal is null, the note explains
            // the kit ambiguity.
            return new
            {
                profileToken,
                allSharedMatches = comparable ? totalAll + shownTotal!.Value : (long?)null,
                onYourMatchList = totalAll,
                notOnYourMatchList = comparable ? shownTotal : null,
                comparisonNote = minCm > 0
                    ? $"onYourMatchList counts only shared matches at or above {minCm} cM with you"
                    : comparable ? null
                    : "this person is on several of your kits and the vendor does not record " +
                      "which kit each shared match came from, so only shared matches on this " +
                      "kit's list are counted",
                page, pageSize,
                sharedMatches = rows.Select(r => new
                {
                    personToken = ctx.Anonymizer.PersonToken(r.OtherRelativeId),
                    cmWithYou = r.CmWithProfile,
                    largestWithYou = r.LargestWithProfile,
                    segmentsWithYou = r.SegmentsWithProfile,
                    cmBetween = r.CmBetween,
                    source = ctx.SourceName(r.MatchSource)
                })
            };
        });

    /// <summary>
    /// Which kit's shared-match list to read: the one named, or — when a person is on
    /// several kits — the one they share the most DNA with, since that is the relationship
    /// the answer should be about.
    /// </summary>
    private static async Task<long> SharedMatchProfileAsync(ToolContext ctx, JsonElement args,
        long personId, CancellationToken ct)
    {
        // An explicit profile token always wins over the automatic choice.
        var named = Args.OptString(args, "profile");
        if (named is not null)
            return ctx.ResolveProfileId(named);
        var profiles = await ctx.Store.GetMatchProfilesAsync(personId, ct);
        // A null DnaShared counts as 0 when ranking. Example: kits with 85 cM, null and 40 cM give
        // the 85 cM kit.
        var best = profiles.OrderByDescending(p => p.Match.DnaShared ?? 0).FirstOrDefault();
        // An empty kit list is detected through ProfileName being null on the FirstOrDefault
        // result. In that case the caller is asked to pass a profile.
        return best.ProfileName is null
            ? throw new ToolArgumentException("this person is not on any kit's match list; pass profile")
            : best.ProfileId;
    }

    private static async Task<string?> ProfileTokenAsync(ToolContext ctx, long profileId,
        CancellationToken ct)
    {
        // Reloads the full profile list and searches it for the id. The result is null when the id
        // matches no profile.
        var p = (await ctx.Store.GetProfilesAsync(ct))
            .FirstOrDefault(x => x.Id == profileId);
        return p is null ? null : ctx.Anonymizer.ProfileToken(p.Id, p.Name);
    }

    /// <summary>
    /// Lists segments in which this person is one side of the pair. Each row reports the person on
    /// the other side.
    /// </summary>
    public static ToolDefinition GetSegments => new(
        "get_segments",
        "Chromosome segment data (Chr, start, end, cM, SNPs) for a person's shared segments. " +
        "Note: Ancestry provides no segment data — expect segments only from FTDNA, " +
        "MyHeritage, 23andMe, and GEDmatch kits.",
        Schema.Object(new
        {
            token = Schema.String("person token whose segments to list"),
            chromosome = Schema.Integer("optional chromosome filter (1-23)"),
            page = Schema.Integer("1-based page"),
            pageSize = Schema.Integer("rows per page (default 25, max 100)")
        }, "token"),
        async (ctx, args, ct) =>
        {
            var personId = ctx.ResolvePersonId(Args.ReqString(args, "token"));
            var page = Args.Page(args);
            var pageSize = Args.PageSize(args);
            // The chromosome filter arrives as a long and is narrowed to int?, so the filter is
            // null when the argument is omitted.
            var (rows, total) = await ctx.Store.GetSegmentsAsync(personId,
                (int?)Args.OptLong(args, "chromosome"), (page - 1) * pageSize, pageSize, ct);
            return new
            {
                total,
                page,
                pageSize,
                segments = rows.Select(r =>
                {
                    // A segment row stores two relative ids in either order. Whichever one is not
                    // the requested person becomes the reported personToken.
                    var otherId = r.RelativeId1 == personId ? r.RelativeId2 : r.RelativeId1;
                    return new
                    {
                        personToken = ctx.Anonymizer.PersonToken(otherId),
                        chr = r.Chr,
                        start = r.StartPoint,
                        end = r.EndPoint,
                        cm = r.Cm,
                        snps = r.Snps,
                        source = ctx.SourceName(r.MatchSource)
                    };
                })
            };
        });

    /// <summary>
    /// Region queries are pinned to the kit's own tester, because segments are stored per tester.
    /// </summary>
    public static ToolDefinition GetChromosomeOverlap => new(
        "get_chromosome_overlap",
        "Finds a profile's matches whose shared segments overlap a chromosome region — " +
        "the building block for triangulation questions.",
        Schema.Object(new
        {
            profile = Schema.String("profile token"),
            chr = Schema.Integer("chromosome number (1-23)"),
            start = Schema.Number("region start position (base pairs)"),
            end = Schema.Number("region end position (base pairs)"),
            minCm = Schema.Number("minimum segment cM (default 0)"),
            page = Schema.Integer("1-based page"),
            pageSize = Schema.Integer("rows per page (default 25, max 100)")
        }, "profile", "chr", "start", "end"),
        async (ctx, args, ct) =>
        {
            var profileId = ctx.ResolveProfileId(Args.ReqString(args, "profile"));
            // segments are stored per tester, so the query is pinned to this profile's
            // own tester
            var profilePersonId = await ctx.ResolveProfilePersonIdAsync(profileId, ct);
            var page = Args.Page(args);
            var pageSize = Args.PageSize(args);
            // chr, start and end are required by the schema, yet they are checked again here. The
            // Opt readers return null for a missing value, and the explicit throws turn that into
            // a ToolArgumentException. minCm defaults to 0, so every overlapping segment is
            // returned.
            var (rows, total) = await ctx.Store.GetChromosomeOverlapAsync(profilePersonId,
                (int)(Args.OptLong(args, "chr") ?? throw new ToolArgumentException("missing required argument 'chr'")),
                Args.OptDouble(args, "start") ?? throw new ToolArgumentException("missing required argument 'start'"),
                Args.OptDouble(args, "end") ?? throw new ToolArgumentException("missing required argument 'end'"),
                Args.OptDouble(args, "minCm") ?? 0,
                (page - 1) * pageSize, pageSize, ct);
            return new
            {
                total,
                page,
                pageSize,
                segments = rows.Select(r => new
                {
                    personToken = ctx.Anonymizer.PersonToken(
                        r.RelativeId1 == profilePersonId ? r.RelativeId2 : r.RelativeId1),
                    chr = r.Chr,
                    start = r.StartPoint,
                    end = r.EndPoint,
                    cm = r.Cm,
                    snps = r.Snps,
                    source = ctx.SourceName(r.MatchSource)
                })
            };
        });
}
