/*
 * Exposes genealogy tools, each a ToolDefinition pairing a name, description and input schema with
 * an async handler that turns argument tokens into internal ids through the ToolContext, queries
 * ctx.Store, and returns an anonymous result object. Every person, surname, place and tree name in
 * a result goes out through ctx.Anonymizer or one of the two private token helpers, so ids and
 * names leave only as tokens unless RealNames mode is on. The ancestor helpers mint tokens in the
 * Ancestor token space under different key prefixes, and TopSharedAsync supplies the shared-cM
 * figure used to rank name candidates. Each property builds a new ToolDefinition every time it is
 * read.
 */
using System.Text.RegularExpressions;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Gdat;

namespace QUAROTRO.Core.Tools.Handlers;

/// <summary>Ancestors: genealogical trees pulled from tested family members.</summary>
internal static class AncestryTools
{
    public static ToolDefinition GetAncestors => new(
        Name: "get_ancestors",
        Description:
            "A person's ancestor tree (ahnentafel). sosa 1 is the person, 2/3 their parents, 4-7 grandparents, etc. — generation = floor(log2(sosa)). Works for match tokens and, via a profile token, the kit owner.",
        InputSchema: Schema.Object(new()
        {
            ["token"] = Schema.String("person token [M…]/[A…], or profile token [P…] for the kit owner"),
            ["maxGen"] = Schema.Integer("deepest generation to return (default 6)")
        }, "token"),
        Handler: async (ctx, args, ct) =>
        {
            // A profile token ([P…]) stands for the kit owner, whose person id needs an async
            // lookup; any other token is treated as a person token and resolved directly.
            var token = Args.ReqString(args, "token");
            var identity = ctx.Map.TryGetIdentity(token);
            long personId = identity is { Space: TokenSpace.Profile }
                ? await ctx.ResolveProfilePersonIdAsync(ctx.ResolveProfileId(token), ct)
                : ctx.ResolvePersonId(token);

            // The generation limit defaults to 6 and is clamped to 1..14, so a caller passing 0 or
            // 50 still gets a bounded tree.
            var maxGen = (int)Math.Clamp(Args.OptLong(args, "maxGen") ?? 6, 1, 14);
            // The last Sosa number of generation maxGen is 2^(maxGen+1)-1. For example, maxGen 2
            // gives (1<<3)-1 = 7, which keeps Sosa 1-7 (person, parents, grandparents); the
            // default 6 keeps up to 127, and the clamp ceiling 14 keeps up to 32767.
            long maxSeq = (1L << (maxGen + 1)) - 1;
            // The full ancestor list is fetched and then filtered in memory, so ancestorCount
            // reports the whole tree while shown counts only the rows at or below maxSeq.
            var all = await ctx.Store.GetAncestorsAsync(personId, ct);
            var shown = all.Where(e => e.Seq <= maxSeq).ToList();
            // Generation is the whole part of log2(sosa): Sosa 5 gives 2.32, which truncates to 2
            // (a grandparent). The name token is keyed on this person and the Sosa number.
            return new
            {
                person = ctx.Anonymizer.PersonToken(personId),
                ancestorCount = all.Count,
                shown = shown.Count,
                maxGen,
                // Sosa numbers are structure, not identity: they reveal nothing sensitive
                // and matter a lot for genealogy.
                ancestors = shown.Select(e => new
                {
                    sosa = e.Seq,
                    generation = (int)Math.Log2(e.Seq),
                    name = AncestorNameToken(ctx, personId, e.Seq, e.Name),
                    surname = ctx.Anonymizer.SurnameToken(e.Surname),
                    sex = e.Sex,
                    birthYear = e.BirthYear,
                    birthPlace = ctx.Anonymizer.PlaceToken(e.BirthPlace),
                    deathYear = e.DeathYear,
                    deathPlace = ctx.Anonymizer.PlaceToken(e.DeathPlace),
                    tree = ctx.Anonymizer.GroupToken(e.GroupName)   // which match's tree
                })
            };
        });

    public static ToolDefinition SearchAncestors => new(
        Name: "search_ancestors",
        Description:
            "Searches every match's uploaded tree for ancestors by surname (accepts an "
            + "[S…] token or literal text), place, and birth-year range. The way to answer "
            + "'which matches have the X line in their tree?'. Pass ancestor (an [A…] token) "
            + "to find one specific person in every tree they appear in - 'which matches have "
            + "[A12] in their tree?'.",
        InputSchema: Schema.Object(new()
        {
            ["ancestor"] = Schema.String("an [A…] token: only this exact person, wherever they appear"),
            ["surname"] = Schema.String("surname to search — an [S…] token or literal text"),
            ["place"] = Schema.String("birth/death place substring — an [L…] token or literal text"),
            ["birthYearFrom"] = Schema.Integer("earliest birth year"),
            ["birthYearTo"] = Schema.Integer("latest birth year"),
            ["profile"] = Schema.String("optional profile token: only search that kit's matches"),
            ["page"] = Schema.Integer("1-based page"),
            ["pageSize"] = Schema.Integer("rows per page (default 25, max 100)")
        }),
        Handler: async (ctx, args, ct) =>
        {
            // A surname argument can be an [S…] token or literal text, and ResolveSurname handles
            // both; when the argument is absent the surname filter stays null.
            var surname = Args.OptString(args, "surname") is { } s ? ctx.ResolveSurname(s) : null;
            // A place token resolves to its real text before the search.
            var place = Args.OptString(args, "place") is { } p
                ? (ctx.Map.TryGetIdentity(p) is { Space: TokenSpace.Place } ? ctx.Map.TryGetReal(p) : p)
                : null;

            (string Name, long? BirthYear)? ancestor = null;
            // An [A…] token narrows the search to one tree person, matched by name and birth year.
            // An unknown token fails the call instead of widening the search.
            if (Args.OptString(args, "ancestor") is { } ancestorToken)
            {
                ancestor = ctx.ResolveTreePerson(ancestorToken)
                    ?? throw new ToolArgumentException($"'{ancestorToken}' is not a known [A…] ancestor token");
            }

            // At least one content filter is required. A profile or page argument on its own does
            // not count, which stops a call from listing every ancestor in every tree.
            if (ancestor is null && surname is null && place is null
                && Args.OptLong(args, "birthYearFrom") is null && Args.OptLong(args, "birthYearTo") is null)
            {
                throw new ToolArgumentException(
                    "provide at least one of ancestor, surname, place, or a birth-year range");
            }

            // The optional profile restricts the search to that kit's matches; a null profile
            // searches all of them.
            var profileId = Args.OptString(args, "profile") is { } pt ? ctx.ResolveProfileId(pt) : (long?)null;
            int page = Args.Page(args);
            // The page size defaults to 25 with a ceiling of 100. Together with the page number it
            // gives the offset passed below.
            int pageSize = Args.PageSize(args, 25, 100);

            // The offset is (page-1)*pageSize, so page 3 at 25 rows skips 50. The birth-year
            // bounds are read again here rather than stored, and total counts every hit across all
            // pages.
            var (rows, total) = await ctx.Store.SearchAncestorsAsync(
                surname, place,
                Args.OptLong(args, "birthYearFrom"), Args.OptLong(args, "birthYearTo"),
                profileId, (page - 1) * pageSize, pageSize, ct,
                personName: ancestor?.Name, personBirthYear: ancestor?.BirthYear);

            // Here generation is guarded so that a Sosa of 0 or below reports 0 instead of taking
            // a logarithm. Name tokens are keyed on the owning match and the Sosa number, so the
            // same Sosa in two matches' trees gets separate tokens.
            return new
            {
                total,
                page,
                pageSize,
                matches = rows.Select(r => new
                {
                    match = ctx.Anonymizer.PersonToken(r.OwnerRelativeId),
                    sosa = r.Seq,
                    generation = r.Seq > 0 ? (int)Math.Log2(r.Seq) : 0,
                    name = AncestorNameToken(ctx, r.OwnerRelativeId, r.Seq, r.Name),
                    surname = ctx.Anonymizer.SurnameToken(r.Surname),
                    sex = r.Sex,
                    birthYear = r.BirthYear,
                    birthPlace = ctx.Anonymizer.PlaceToken(r.BirthPlace),
                    deathYear = r.DeathYear,
                    deathPlace = ctx.Anonymizer.PlaceToken(r.DeathPlace)
                })
            };
        });

    public static ToolDefinition ResolvePerson => new(
        Name: "resolve_person",
        Description:
            "Finds the people a name could mean. Runs locally against real data, so pass the user's words or tokens "
            + "exactly as you received them ([N…] and [S…] tokens are read back locally). Tolerates misspellings, "
            + "nicknames, missing middle names and word order. Each candidate says how it matched (matchedBy). "
            + "If 'use' is set, that single person is the clear match: use it and tell the user who you assumed. "
            + "Otherwise ask the user which candidate they mean, naming each by its token plus cM and source.",
        InputSchema: Schema.Object(new() { ["query"] = Schema.String("name, partial name or token(s) as the user typed them") }, "query"),
        Handler: async (ctx, args, ct) =>
        {
            // Expand tokens the model echoes back into their real text before matching.
            string query = Regex.Replace(Args.ReqString(args, "query"), @"\[[A-Z]\d+\]",
                m => ctx.Map.TryGetReal(m.Value) ?? m.Value);

            // The matcher returns up to 40 candidates. SingleClose separately decides whether
            // exactly one person is a clear match, and that person becomes 'use' in the result.
            IReadOnlyList<NameMatch> matches = ctx.Matcher.Find(query, 40);
            NameMatch? single = ctx.Matcher.SingleClose(query);

            // Rank holds the numeric value of the match kind, and a lower rank sorts first; the
            // substring fallback uses 99.
            var rows = new List<(long PersonId, string MatchedBy, int Rank, double? Cm, string? Source)>();

            // Each candidate costs its own awaited store call for its best match profile, and
            // these calls run one after another.
            foreach (var m in matches)
            {
                var (cm, src) = await TopSharedAsync(ctx, m.PersonId, ct);
                rows.Add((m.PersonId, m.Kind.ToString(), (int)m.Kind, cm, src));
            }

            // Fallback for anything the matcher did not catch: a raw substring match
            // (recall protection). Ranked last, and its match reason says it is not confident.
            if (rows.Count == 0)
            {
                // The substring search runs only when the matcher found nothing, so every row then
                // has rank 99 and only shared cM orders them. The cM from the candidate row is
                // used when the profile lookup gives none.
                var raw = await ctx.Store.FindPersonCandidatesAsync(query, 15, ct);
                foreach (var c in raw)
                {
                    var (cm, src) = await TopSharedAsync(ctx, c.PersonId, ct);
                    rows.Add((c.PersonId, "Contains", 99, cm ?? c.TopSharedCm, src));
                }
            }

            // A missing cM sorts as -1, below a real 0, within each rank. Only 15 rows are
            // returned, while 'candidates' in the result still reports the full row count.
            var candidates = rows
                .OrderBy(r => r.Rank)
                .ThenByDescending(r => r.Cm ?? -1)
                .Take(15)
                .Select(r =>
                {
                    // Candidates with no entry in ctx.Persons still appear, with null sex, years
                    // and tree-ancestor flag.
                    var person = ctx.Persons.Find(r.PersonId);
                    return new
                    {
                        token = ctx.Anonymizer.PersonToken(r.PersonId),
                        matchedBy = r.MatchedBy,
                        isTreeAncestor = person?.IsTreeAncestor,
                        sex = person?.Sex,
                        birthYear = person?.BirthYear,
                        deathYear = person?.DeathYear,
                        topSharedCm = r.Cm,
                        source = r.Source
                    };
                })
                .ToList();

            // One name rendered at several vendors, or several kits on one site. The same
            // individual, not different relations: say so, so the model answers once rather
            // than asking which record of the same man.
            var closeNames = matches.Where(m => m.IsClose)
                .Select(m => NameMatcher.NameKey(ctx.Persons.Find(m.PersonId)?.Name))
                .Distinct()
                .ToList();
            // sameName holds only when no single clear match exists, more than one close match
            // exists, and every close match reduces to the same name key. Two close records for
            // one name and vendor-split kits meet this; one close record does not.
            bool sameName = single is null
                && closeNames.Count == 1
                && matches.Count(m => m.IsClose) > 1;

            // The note is chosen in a fixed order: no rows, then a single clear match, then the
            // same-name case, and otherwise a request to ask the user.
            return new
            {
                use = single is null ? null : ctx.Anonymizer.PersonToken(single.PersonId),
                sameName = sameName ? true : (bool?)null,
                candidates = rows.Count,
                results = candidates,
                note = rows.Count == 0
                    ? "no local person is close to this text; the name may be absent from this database"
                    : single is not null
                        ? "one clear match: use it and say who you assumed"
                        : sameName
                            ? "these records all carry the same name - most likely one individual tested at several vendors or kits. Do not ask which: answer for each record and say which source each figure comes from"
                            : "several possible people: ask the user which one they mean"
            };
        });

    /// <summary>The candidate's single best connection - answering who someone is means answering how close to the user.</summary>
    private static async Task<(double? Cm, string? Source)> TopSharedAsync(
        ToolContext ctx, long personId, CancellationToken ct)
    {
        // Profiles are ranked by shared cM with a missing value counted as 0. For example,
        // profiles with 45 cM and null put the 45 cM one first.
        var profiles = await ctx.Store.GetMatchProfilesAsync(personId, ct);
        // A missing DnaShared counts as 0 for ordering. With no profiles, FirstOrDefault gives a
        // default whose ProfileName is null, so the method returns (null, null).
        var best = profiles.OrderByDescending(p => p.Match.DnaShared ?? 0).FirstOrDefault();
        // A null ProfileName marks the default value that FirstOrDefault gives for an empty list,
        // so a person with no match profiles yields no cM and no source.
        return best.ProfileName is null
            ? (null, null)
            : (best.Match.DnaShared, ctx.SourceName(best.Match.DataSource));
    }

    public static ToolDefinition GetCommonAncestors => new(
        Name: "get_common_ancestors",
        Description:
            "Known common ancestors between two people, from People-Truth results when present, "
            + "falling back to intersecting their local trees (same given name, surname and birth year) — "
            + "fallback results are candidates to verify, not proof.",
        InputSchema: Schema.Object(new()
        {
            ["tokenA"] = Schema.String("first person token"),
            ["tokenB"] = Schema.String("second person token")
        }, "tokenA", "tokenB"),
        Handler: async (ctx, args, ct) =>
        {
            // Both tokens must resolve to person ids before the store is queried for their shared
            // ancestors.
            long a = ctx.ResolvePersonId(Args.ReqString(args, "tokenA"));
            long b = ctx.ResolvePersonId(Args.ReqString(args, "tokenB"));
            var rows = await ctx.Store.GetCommonAncestorsAsync(a, b, ct);
            // A positive AncestorPersonId marks a roster person. IsMrca is stored as an integer,
            // and only the value 1 reads as true.
            return new
            {
                ancestors = rows.Select(r => new
                {
                    // A real roster person carries an [M…] token; a tree-intersection row has
                    // no person id, so it gets a synthesized ancestor token.
                    ancestor = r.AncestorPersonId > 0
                        ? ctx.Anonymizer.PersonToken(r.AncestorPersonId)
                        : SynthesizedAncestorToken(ctx, r),
                    provider = r.Provider,
                    generationA = r.GenerationA,
                    generationB = r.GenerationB,
                    isMrca = r.IsMrca == 1,
                    relationshipLabel = r.RelationshipLabel
                })
            };
        });

    public static ToolDefinition GetAncestorHubs => new(
        Name: "get_ancestor_hubs",
        Description:
            "Ancestral hubs for a profile: ancestors that many matches descend from "
            + "(computed by People-Truth). Pass hubAncestor to drill into one hub's member matches.",
        InputSchema: Schema.Object(new()
        {
            ["profile"] = Schema.String("profile token"),
            ["top"] = Schema.Integer("how many hubs to list (default 10)"),
            ["hubAncestor"] = Schema.String("optional [A…] token of a hub's ancestor: list that hub's members")
        }, "profile"),
        Handler: async (ctx, args, ct) =>
        {
            // The hub count defaults to 10 and is clamped to 1..100 before the store query.
            long profileId = ctx.ResolveProfileId(Args.ReqString(args, "profile"));
            var hubs = await ctx.Store.GetHubsAsync(profileId, (int)Math.Clamp(Args.OptLong(args, "top") ?? 10, 1, 100), ct);

            // The drill-in looks only among the hubs just fetched, so a hub ancestor outside the
            // requested top count is reported as not a hub for this profile.
            if (Args.OptString(args, "hubAncestor") is { } hub)
            {
                long ancestorId = ctx.ResolvePersonId(hub);
                var h = hubs.FirstOrDefault(x => x.AncestorPersonId == ancestorId)
                    ?? throw new ToolArgumentException($"{hub} is not a hub ancestor for this profile (list hubs first)");

                // At most 100 members are listed, while memberCount gives the hub's full size.
                // viaAncestor is tokenized only when present.
                var members = await ctx.Store.GetHubMembersAsync(h.HubId, 100, ct);
                return new
                {
                    ancestor = ctx.Anonymizer.PersonToken(ancestorId),
                    memberCount = h.MemberCount,
                    members = members.Select(m => new
                    {
                        match = ctx.Anonymizer.PersonToken(m.PersonId),
                        viaAncestor = m.ViaAncestorPersonId is { } via ? ctx.Anonymizer.PersonToken(via) : null,
                        generation = m.Generation,
                        sharedCm = m.SharedCm
                    })
                };
            }

            // Without hubAncestor, the call lists the hubs themselves with their size, closest
            // generation and strongest shared cM.
            return new
            {
                hubs = hubs.Select(h => new
                {
                    ancestor = ctx.Anonymizer.PersonToken(h.AncestorPersonId),
                    provider = h.Provider,
                    memberCount = h.MemberCount,
                    minGeneration = h.MinGeneration,
                    topSharedCm = h.TopSharedCm
                })
            };
        },
        RequiresAncestorHubs: true);

    /// <summary>
    /// SendsNotes marks this tool as returning the user's free-text notes, which the description
    /// says are withheld on cloud AI unless the user opts in.
    /// </summary>
    public static ToolDefinition GetNotes => new(
        Name: "get_notes",
        Description:
            "The user's research notes about a person. Notes are free text and stay local by default; "
            + "on cloud AI they are withheld unless the user has opted in.",
        InputSchema: Schema.Object(new() { ["token"] = Schema.String("person token") }, "token"),
        SendsNotes: true,
        Handler: async (ctx, args, ct) =>
        {
            // The notes are fetched by person id, and each note's text passes through FreeText on
            // the way out.
            long personId = ctx.ResolvePersonId(Args.ReqString(args, "token"));
            var notes = await ctx.Store.GetNotesAsync(personId, ct);
            return new
            {
                forPerson = ctx.Anonymizer.PersonToken(personId),
                notes = notes.Select(n => new
                {
                    created = n.Created,
                    updated = n.Updated,
                    text = ctx.Anonymizer.FreeText(n.Text) // names inside the note are tokenized like everything else
                })
            };
        });

    /// <summary>
    /// The token for a synthesized ancestor — in Anonymized mode keyed on the resolved
    /// AncestorKey, so both sides of an exact-key cousin row get the same alias, and in
    /// RealNames mode the mapping table is left untouched (RealNames writes nothing).
    /// </summary>
    private static string SynthesizedAncestorToken(ToolContext ctx, CommonAncestorRow r)
    {
        // A row without a key or name cannot be tokenized consistently, so it gets the fixed
        // placeholder.
        if (r.AncestorKey is null || r.AncestorName is null) return "[unknown]";
        // RealNames mode returns the stored name and never calls GetOrMint, so no mapping entry is
        // written.
        if (ctx.Policy.Mode == AnonymizationMode.RealNames) return r.AncestorName;
        // The "ahnname:" prefix keeps these key-based entries apart from the "ahn:owner:sosa" keys
        // that AncestorNameToken mints in the same Ancestor space.
        return $"[{ctx.Map.GetOrMint(TokenSpace.Ancestor, "ahnname:" + r.AncestorKey, r.AncestorName)}]";
    }

    /// <summary>
    /// The token for a tree ancestor — keyed on (owner, sosa), because one Ahnentafel
    /// can name different people at the same Sosa for different users. In RealNames
    /// mode the real name is returned verbatim and the token registry is left alone.
    /// </summary>
    private static string AncestorNameToken(ToolContext ctx, long ownerRelativeId, long seq, string? name)
    {
        // Blank or whitespace-only names get the placeholder instead of a token minted for empty
        // text.
        if (string.IsNullOrWhiteSpace(name)) return "[unknown]";
        if (ctx.Policy.Mode == AnonymizationMode.RealNames) return name.Trim();
        // The key combines owner and Sosa; for example, owner 42 at Sosa 5 becomes "ahn:42:5". The
        // same name in another owner's tree therefore gets a different token, and trimming keeps
        // padded names from minting a second entry.
        return $"[{ctx.Map.GetOrMint(TokenSpace.Ancestor, $"ahn:{ownerRelativeId}:{seq}", name.Trim())}]";
    }
}
