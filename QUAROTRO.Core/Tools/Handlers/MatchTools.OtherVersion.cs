/*
 * Exposes the read-only tools for profiles, matches, shared matches and segments as ToolDefinition
 * values; each expression-bodied property builds a fresh definition on every access. Every handler
 * receives a context, an argument set and a cancellation token. It turns incoming tokens back into
 * ids through the context, queries ctx.Store, and returns an anonymous object in which people,
 * profiles and groups appear only as the anonymizer's tokens. Paged tools share one pattern: a
 * 1-based page and a capped pageSize become an offset and limit for the store, and the store's
 * total is returned alongside the page.
 */
using System.Text.Json;
using QUAROTRO.Core.Gdat;

namespace QUAROTRO.Core.Tools.Handlers;

/// <summary>
/// Handlers for the match / profile / identity read tools. Each builds an anonymized model-facing
/// response in which every identifier is replaced with a stable token.
/// </summary>
internal static class MatchTools
{
    /// <summary>
    /// Takes no arguments. It makes two store calls, one for per-table counts and one for the
    /// profile list, and combines them with the store kind and the configured vendor sources.
    /// </summary>
    public static ToolDefinition GetDatabaseSummary => new(
        Name: "get_database_summary",
        Description: "Overview of the GDAT database: profile list with tokens, per-table counts, and DNA "
            + "vendor sources present. Call this FIRST in a conversation to ground yourself.",
        InputSchema: Schema.Object(new { }),
        Handler: async (ctx, _, ct) =>
        {
            // Both calls are awaited one after the other, so the counts and the profile list come
            // from two separate store reads.
            var summary = await ctx.Store.GetSummaryAsync(ct);
            var profiles = await ctx.Store.GetProfilesAsync(ct);

            // A profile without a PersonId gets a null personId rather than a token, so a kit that
            // is not linked to a person still appears in the list.
            return new
            {
                vendor = ctx.Store.Kind,
                profiles = profiles.Select(p => new
                {
                    profile = ctx.Anonymizer.ProfileToken(p.Id, p.Name),
                    personId = p.PersonId is long pid ? ctx.Anonymizer.PersonToken(pid) : null,
                }),
                counts = new
                {
                    profiles = summary.ProfileCount,
                    testers = summary.TesterCount,
                    ancestors = summary.TreeAncestorCount,
                    matchRows = summary.MatchListRowCount,
                    segments = summary.SegmentMatchCount,
                    icw = summary.IcwCount,
                    treeRows = summary.TreeRowCount,
                },
                vendorSources = ctx.Sources.Values,
            };
        });

    /// <summary>
    /// Issues one match query per profile, so the number of store round trips grows with the number
    /// of kits.
    /// </summary>
    public static ToolDefinition ListProfiles => new(
        Name: "list_profiles",
        Description: "Lists the DNA test kits (profiles) in this database with their tokens and match counts.",
        InputSchema: Schema.Object(new { }),
        Handler: async (ctx, _, ct) =>
        {
            var profiles = await ctx.Store.GetProfilesAsync(ct);
            var rows = new List<object>();
            foreach (var p in profiles)
            {
                // Uses minCm 0, no filters, sort "cm", offset 0 and limit 1. Only the total count
                // (Item2) is used, and the single fetched row is discarded, so the count covers
                // every match regardless of shared cM.
                var matches = await ctx.Store.GetMatchesAsync(p.Id, 0, null, null, null,
                    null, "cm", 0, 1, ct);
                rows.Add(new
                {
                    profile = ctx.Anonymizer.ProfileToken(p.Id, p.Name),
                    personId = p.PersonId is long pid ? ctx.Anonymizer.PersonToken(pid) : null,
                    matches = matches.Item2,
                });
            }
            return new { profiles = rows };
        });

    /// <summary>
    /// The description states the paging limits, but the handler clamps pageSize through
    /// Args.PageSize (default 25, max 100). Leaving minCm out falls back to 20 in the handler
    /// itself.
    /// </summary>
    public static ToolDefinition GetMatches => new(
        Name: "get_matches",
        Description: "Pages through a profile's DNA match list (strongest first by default). minCm defaults "
            + "to 20 — lower it deliberately if you need distant matches, and page rather than asking for "
            + "huge pageSizes.",
        InputSchema: Schema.Object(new
        {
            profile = Schema.String("profile token, e.g. [P1]"),
            minCm = Schema.Number("minimum shared cM (default 20)"),
            maxCm = Schema.Number("maximum shared cM"),
            source = Schema.String("vendor filter by source name, e.g. FTDNA"),
            side = Schema.Enum("parental side filter", "M", "P", "B", "?"),
            group = Schema.String("family-group token filter, e.g. [G3]"),
            sortBy = Schema.Enum("sort order (default cm)", "cm", "segments", "largestSegment"),
            page = Schema.Integer("1-based page (default 1)"),
            pageSize = Schema.Integer("rows per page (default 25, max 100)"),
        }, "profile"),
        Handler: async (ctx, args, ct) =>
        {
            // The profile token is required. ResolveProfileId turns it back into the store's
            // profile id before any query runs.
            var profileId = ctx.ResolveProfileId(Args.ReqString(args, "profile"));
            var page = Args.Page(args);
            var pageSize = Args.PageSize(args, def: 25, max: 100);
            string? groupFilter = null;
            // A group token must map back to a real family-group value through ctx.Map. An unknown
            // token throws ToolArgumentException instead of silently dropping the filter and
            // returning unfiltered rows.
            if (Args.OptString(args, "group") is { } groupToken)
            {
                groupFilter = ctx.Map.TryGetReal(groupToken)
                    ?? throw new ToolArgumentException($"unknown group token '{groupToken}'");
            }

            // The offset comes from the 1-based page. For example, page 3 with pageSize 25 gives
            // offset (3 - 1) * 25 = 50. The source name is converted to the store's code by
            // ctx.SourceCode, and sortBy defaults to "cm".
            var (rows, total) = await ctx.Store.GetMatchesAsync(
                profileId: profileId,
                minCm: Args.OptDouble(args, "minCm") ?? 20,
                maxCm: Args.OptDouble(args, "maxCm"),
                dataSource: ctx.SourceCode(Args.OptString(args, "source")),
                side: Args.OptString(args, "side"),
                familyGroup: groupFilter,
                sortBy: Args.OptString(args, "sortBy") ?? "cm",
                offset: (page - 1) * pageSize,
                limit: pageSize,
                ct: ct);

            // Each row's RelativeId and FamilyGroup are replaced by tokens, and the data source
            // code is mapped back to a readable name, mirroring the conversions made on the way
            // in.
            return new
            {
                total,
                page,
                pageSize,
                matches = rows.Select(r => new
                {
                    person = ctx.Anonymizer.PersonToken(r.RelativeId),
                    cm = r.DnaShared,
                    largestSegment = r.LargestSegment,
                    segments = r.Segments,
                    relationship = r.Relationship,
                    side = r.Side,
                    group = ctx.Anonymizer.GroupToken(r.FamilyGroup),
                    source = ctx.SourceName(r.DataSource),
                    sex = r.Sex,
                }),
            };
        });

    /// <summary>
    /// Takes a single person token. It gathers facts from several separate store queries rather
    /// than one joined read.
    /// </summary>
    public static ToolDefinition GetMatchDetail => new(
        Name: "get_match_detail",
        Description: "Everything known about one person: per-profile shared DNA, groups, tree size, hub "
            + "memberships, whether research notes exist, plus birth/death years.",
        InputSchema: Schema.Object(new
        {
            token = Schema.String("person token, [M…] or [A…]"),
        }, "token"),
        Handler: async (ctx, args, ct) =>
        {
            // ctx.Persons.Find supplies the in-tree flag, sex and birth/death years. The store
            // calls that follow supply per-profile shared DNA, ancestor-entry count,
            // hub-membership count and a notes flag.
            var personId = ctx.ResolvePersonId(Args.ReqString(args, "token"));
            var person = ctx.Persons.Find(personId);
            var perProfile = await ctx.Store.GetMatchProfilesAsync(personId, ct);
            var treeSize = await ctx.Store.CountAncestorEntriesAsync(personId, ct);
            var hubCount = await ctx.Store.CountHubMembershipsAsync(personId, ct);
            var hasNotes = await ctx.Store.HasNotesAsync(personId, ct);

            // Only whether notes exist is returned, never their content. The per-profile tuples
            // are unpacked as Item1 = profile id, Item2 = profile name and Item3 = match row.
            return new
            {
                person = ctx.Anonymizer.PersonToken(personId),
                inTree = person.IsTreeAncestor,
                sex = person.Sex,
                birthYear = person.BirthYear,
                deathYear = person.DeathYear,
                profiles = perProfile.Select(p => new
                {
                    profile = ctx.Anonymizer.ProfileToken(p.Item1, p.Item2),
                    cm = p.Item3.DnaShared,
                    largestSegment = p.Item3.LargestSegment,
                    segments = p.Item3.Segments,
                    relationship = p.Item3.Relationship,
                    side = p.Item3.Side,
                    group = ctx.Anonymizer.GroupToken(p.Item3.FamilyGroup),
                    source = ctx.SourceName(p.Item3.DataSource),
                }),
                treeEntries = treeSize,
                hubMemberships = hubCount,
                hasNotes,
            };
        });

    /// <summary>
    /// Has two modes chosen by whether tokenB is present. With tokenA alone it pages the store's
    /// ICW list. With both tokens it reports the direct pair record plus the matches both people
    /// share.
    /// </summary>
    public static ToolDefinition GetSharedMatches => new(
        Name: "get_shared_matches",
        Description: "In-common-with (shared match) lists. With only tokenA: everyone ICW that person. With "
            + "tokenB too: their direct ICW relationship plus the matches they are BOTH in common with.",
        InputSchema: Schema.Object(new
        {
            tokenA = Schema.String("person token"),
            tokenB = Schema.String("optional second person token"),
            minCm = Schema.Number("minimum ICW shared cM (default 0)"),
            page = Schema.Integer("1-based page"),
            pageSize = Schema.Integer("rows per page (default 25, max 100)"),
        }, "tokenA"),
        Handler: async (ctx, args, ct) =>
        {
            var idA = ctx.ResolvePersonId(Args.ReqString(args, "tokenA"));
            var page = Args.Page(args);
            var pageSize = Args.PageSize(args, def: 25, max: 100);
            // The minCm default here is 0, unlike get_matches, so every ICW row is included unless
            // the caller raises it.
            var minCm = Args.OptDouble(args, "minCm") ?? 0;

            // Pair mode pages in memory over the computed intersection, whereas single mode passes
            // offset and limit to the store.
            if (Args.OptString(args, "tokenB") is { } tokenB)
            {
                var idB = ctx.ResolvePersonId(tokenB);
                var direct = await ctx.Store.GetIcwPairAsync(idA, idB, ct);

                // The Collins-report set: people ICW with BOTH. Computed by intersecting each side's list.
                var icwA = (await ctx.Store.GetIcwAsync(idA, minCm, 0, 10000, ct)).Item1;
                // Each side's list is fetched with offset 0 and limit 10000, so the intersection
                // covers at most the first 10000 ICW rows of each person.
                var icwB = (await ctx.Store.GetIcwAsync(idB, minCm, 0, 10000, ct)).Item1;
                // Intersect yields distinct ids. The filter then removes A and B themselves, since
                // each can appear in the other's ICW list. bothIcwTotal counts this whole filtered
                // set before paging.
                var both = icwA.Select(r => r.OtherRelativeId)
                    .Intersect(icwB.Select(r => r.OtherRelativeId))
                    .Where(id => id != idA && id != idB)
                    .ToList();

                return new
                {
                    directIcw = direct.Select(d => new
                    {
                        cm = d.SharedCm,
                        segments = d.NumSegments,
                        source = ctx.SourceName(d.MatchSource),
                    }),
                    bothIcwTotal = both.Count,
                    bothIcw = both.Skip((page - 1) * pageSize).Take(pageSize)
                        .Select(id => ctx.Anonymizer.PersonToken(id)),
                    page,
                    pageSize,
                };
            }

            // Without tokenB, the store returns one page of tokenA's ICW rows and the overall
            // total in a single call.
            var (rows, total) = await ctx.Store.GetIcwAsync(
                idA, minCm, (page - 1) * pageSize, pageSize, ct);
            return new
            {
                total,
                page,
                pageSize,
                icw = rows.Select(r => new
                {
                    person = ctx.Anonymizer.PersonToken(r.OtherRelativeId),
                    sharedCm = r.SharedCm,
                    segments = r.NumSegments,
                    largestSegment = r.LargestSegment,
                    source = ctx.SourceName(r.MatchSource),
                }),
            };
        });

    /// <summary>
    /// Lists segments for one person token, with an optional chromosome filter and the usual
    /// paging.
    /// </summary>
    public static ToolDefinition GetSegments => new(
        Name: "get_segments",
        Description: "Chromosome segment data (Chr, start, end, cM, SNPs) for a person's shared segments. "
            + "Note: Ancestry provides no segment data — expect segments only from FTDNA, MyHeritage, "
            + "23andMe, and GEDmatch kits.",
        InputSchema: Schema.Object(new
        {
            token = Schema.String("person token whose segments to list"),
            chromosome = Schema.Integer("optional chromosome filter (1-23)"),
            page = Schema.Integer("1-based page"),
            pageSize = Schema.Integer("rows per page (default 25, max 100)"),
        }, "token"),
        Handler: async (ctx, args, ct) =>
        {
            var personId = ctx.ResolvePersonId(Args.ReqString(args, "token"));
            var page = Args.Page(args);
            var pageSize = Args.PageSize(args, def: 25, max: 100);

            // The optional chromosome arrives as a long and is cast to int?, so an omitted value
            // stays null and the store receives no chromosome filter.
            var (rows, total) = await ctx.Store.GetSegmentsAsync(
                personId, (int?)Args.OptLong(args, "chromosome"), (page - 1) * pageSize, pageSize, ct);
            return new
            {
                total,
                page,
                pageSize,
                segments = rows.Select(r => new
                {
                    otherPerson = ctx.Anonymizer.PersonToken(r.RelativeId1 == personId ? r.RelativeId2 : r.RelativeId1),
                    chr = r.Chr,
                    start = r.StartPoint,
                    end = r.EndPoint,
                    cm = r.Cm,
                    snps = r.Snps,
                    source = ctx.SourceName(r.MatchSource),
                }),
            };
        });

    /// <summary>
    /// Takes a profile token plus a required chromosome region and returns the profile's matches
    /// whose segments overlap that region, paged.
    /// </summary>
    public static ToolDefinition GetChromosomeOverlap => new(
        Name: "get_chromosome_overlap",
        Description: "Finds a profile's matches whose shared segments overlap a chromosome region — the "
            + "building block for triangulation questions.",
        InputSchema: Schema.Object(new
        {
            profile = Schema.String("profile token"),
            chr = Schema.Integer("chromosome number (1-23)"),
            start = Schema.Number("region start position (base pairs)"),
            end = Schema.Number("region end position (base pairs)"),
            minCm = Schema.Number("minimum segment cM (default 0)"),
            page = Schema.Integer("1-based page"),
            pageSize = Schema.Integer("rows per page (default 25, max 100)"),
        }, "profile", "chr", "start", "end"),
        Handler: async (ctx, args, ct) =>
        {
            var profileId = ctx.ResolveProfileId(Args.ReqString(args, "profile"));
            // Segment rows are keyed by person ids, not profile ids, so the profile is first
            // resolved to its own person id. That id is then used both for the query and for
            // choosing the other side of each row.
            var profilePerson = await ctx.ResolveProfilePersonIdAsync(profileId, ct);
            var page = Args.Page(args);
            var pageSize = Args.PageSize(args, def: 25, max: 100);

            // chr, start and end are read as optional values but throw ToolArgumentException when
            // absent, so the handler enforces them even if the schema's required list is not
            // checked before the call. chr is narrowed from long to int.
            var (rows, total) = await ctx.Store.GetChromosomeOverlapAsync(
                profilePerson,
                (int)(Args.OptLong(args, "chr") ?? throw new ToolArgumentException("missing required argument 'chr'")),
                Args.OptDouble(args, "start") ?? throw new ToolArgumentException("missing required argument 'start'"),
                Args.OptDouble(args, "end") ?? throw new ToolArgumentException("missing required argument 'end'"),
                Args.OptDouble(args, "minCm") ?? 0,
                (page - 1) * pageSize,
                pageSize,
                ct);

            return new
            {
                total,
                page,
                pageSize,
                segments = rows.Select(r => new
                {
                    person = ctx.Anonymizer.PersonToken(r.RelativeId1 == profilePerson ? r.RelativeId2 : r.RelativeId1),
                    chr = r.Chr,
                    start = r.StartPoint,
                    end = r.EndPoint,
                    cm = r.Cm,
                    snps = r.Snps,
                    source = ctx.SourceName(r.MatchSource),
                }),
            };
        });
}
