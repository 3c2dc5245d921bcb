/*
 * Calls each tool on the GDAT sample through session.ToolAsync and checks both the answers and
 * that no real name, place or group leaks into the JSON. RunAsync wraps each call with a substring
 * scan for the sample's real strings, so nearly every assertion also proves the result was
 * anonymized. Tests that expect real text back, such as RealNames mode and the error cases, call
 * ToolAsync directly to skip that scan. Expected values are written as tokens built from the
 * session's Anonymizer for the sample's ids, and session.Map turns tokens back into real values
 * where the test must check what one stands for. Each test opens its own session, so no state is
 * carried between tests.
 */
using System.Text.Json;
using QUAROTRO.Core;
using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Tests;

/// <summary>Each tool on the GDAT sample, called as the chat loop calls it.</summary>
public class GdatToolTests
{
    /// <summary>
    /// Substring checks, so a surname also covers every full name containing it, and the group name
    /// is listed so group tokens must hide it too.
    /// </summary>
    private static readonly string[] RealNames =
    [
        "Marsh", "Quince", "Fairweather", "Ellery", "Wolcott", "Thistlewood", "Kettering", "Drummond",
        "Hargreave", "Wren", "Larkspur", "Ashdown", "Ashcombe", "Millbrook", "Penrith", "Keswick", "Exeter",
        "Quince line", "Bartholomew",
    ];

    /// <summary>
    /// Fails the test if any listed string appears anywhere in the raw JSON, error messages
    /// included, then returns the result for further checks.
    /// </summary>
    private static async Task<JsonElement> RunAsync(QuarotroSession session, string tool, object? args = null)
    {
        var result = await session.ToolAsync(tool, args);
        foreach (var name in RealNames)
            Assert.DoesNotContain(name, result.GetRawText());
        return result;
    }

    private static string Person(QuarotroSession s, long id) => s.Anonymizer.PersonToken(id);

    /// <summary>
    /// GDAT profile tokens take the tester's name; id 1 gets one name and every other id the other,
    /// which only fits a sample with two profiles.
    /// </summary>
    private static string Profile(QuarotroSession s, long id) =>
        s.Anonymizer.ProfileToken(id, id == 1 ? "Helga Marsh" : "Owen Marsh");

    [Fact]
    public async Task DatabaseSummaryCountsTheSampleWithTokensForNames()
    {
        await using var session = await Samples.OpenAsync("gdat");
        var result = await RunAsync(session, "get_database_summary");

        // Counts are expected to match the sample's rows exactly, so adding rows to the sample
        // changes these numbers.
        Assert.Equal("GDAT v3", result.GetProperty("databaseKind").GetString());
        var counts = result.GetProperty("counts");
        Assert.Equal(2, counts.GetProperty("profiles").GetInt64());
        Assert.Equal(12, counts.GetProperty("persons").GetInt64());
        Assert.Equal(3, counts.GetProperty("treeAncestors").GetInt64());
        Assert.Equal(13, counts.GetProperty("matchListRows").GetInt64());
        Assert.Equal(7, counts.GetProperty("segments").GetInt64());
        Assert.Equal(6, counts.GetProperty("icwPairs").GetInt64());
        Assert.Equal(11, counts.GetProperty("treeRows").GetInt64());
        var profile = result.GetProperty("profiles")[0];
        // The profile token is bracketed P plus digits; the tester appears only as a separate
        // token that the map reads back.
        Assert.Matches(@"^\[P\d+\]$", profile.GetProperty("token").GetString());
        Assert.Equal("Helga Marsh", session.Map.TryGetReal(profile.GetProperty("testerToken").GetString()!));
    }

    [Fact]
    public async Task ListProfilesCountsEachKitsWholeMatchList()
    {
        await using var session = await Samples.OpenAsync("gdat");
        var profiles = (await RunAsync(session, "list_profiles")).GetProperty("profiles");

        // Counts cover each kit's whole list with no cM floor: 8 for profile 1, where get_matches
        // returns 7 by default.
        Assert.Equal([8L, 5L], profiles.EnumerateArray().Select(p => p.GetProperty("matches").GetInt64()));
    }

    [Fact]
    public async Task GetMatchesAppliesEveryFilterInTheQuery()
    {
        await using var session = await Samples.OpenAsync("gdat");
        var p1 = Profile(session, 1);
        // Local helper returning only total, through RunAsync so each filter's result is also
        // scanned for leaks.
        async Task<long> Total(object args) => (await RunAsync(session, "get_matches", args)).GetProperty("total").GetInt64();

        // With no sortBy, person 2 at 2604 cM is the first row.
        var first = (await RunAsync(session, "get_matches", new { profile = p1 })).GetProperty("matches")[0];
        Assert.Equal(Person(session, 2), first.GetProperty("personToken").GetString());
        Assert.Equal(2604, first.GetProperty("cm").GetDouble());
        Assert.Equal(7, await Total(new { profile = p1 }));                    // default minCm 20
        // Setting minCm 0 adds back the one match under 20 cM.
        Assert.Equal(8, await Total(new { profile = p1, minCm = 0 }));
        // Both bounds apply together: four matches lie between 30 and 150 cM.
        Assert.Equal(4, await Total(new { profile = p1, minCm = 30, maxCm = 150 }));
        Assert.Equal(2, await Total(new { profile = p1, source = "Ancestry" }));
        Assert.Equal(2, await Total(new { profile = p1, side = "M" }));
        // The group filter takes the group's token, and an unknown group token is an error, not an
        // empty result.
        var group = session.Anonymizer.GroupToken("Quince line");
        Assert.Equal(2, await Total(new { profile = p1, group }));
        // sortBy segments orders those same four matches by segment count, 7 down to 3.
        var bySegments = (await RunAsync(session, "get_matches", new { profile = p1, minCm = 30, maxCm = 150, sortBy = "segments" }))
            .GetProperty("matches").EnumerateArray().Select(m => m.GetProperty("segments").GetInt64());
        Assert.Equal([7L, 5L, 4L, 3L], bySegments);
        var error = await RunAsync(session, "get_matches", new { profile = p1, group = "[G99]" });
        Assert.Contains("unknown group token", error.GetProperty("error").GetString());
    }

    [Fact]
    public async Task GetMatchDetailGathersEveryProfileTreeHubAndNote()
    {
        await using var session = await Samples.OpenAsync("gdat");
        var detail = await RunAsync(session, "get_match_detail", new { token = Person(session, 3) });

        // A match on both kits is listed once per profile with its cM on each, 210.5 and 198.0.
        Assert.Equal([210.5, 198.0], detail.GetProperty("profiles").EnumerateArray().Select(p => p.GetProperty("cm").GetDouble()));
        Assert.Equal(5, detail.GetProperty("familyTreeAncestors").GetInt64());
        Assert.Equal(1, detail.GetProperty("hubAncestors").GetInt64());
        Assert.True(detail.GetProperty("hasNotes").GetBoolean());
        // The property name is capitalized here and GetProperty is case-sensitive, so the key must
        // be read exactly as BirthYear.
        Assert.Equal(1949, detail.GetProperty("BirthYear").GetInt32());
    }

    [Fact]
    public async Task SharedMatchesCountOnAndOffTheKitAndIntersectForTwoPeople()
    {
        await using var session = await Samples.OpenAsync("gdat");
        // With one token the result belongs to the single kit holding this match, named by
        // profileToken: 3 shared matches, 2 on the kit's list and 1 not.
        var one = await RunAsync(session, "get_shared_matches", new { tokenA = Person(session, 8) });
        Assert.Equal(Profile(session, 1), one.GetProperty("profileToken").GetString());
        Assert.Equal(3, one.GetProperty("allSharedMatches").GetInt64());
        Assert.Equal(2, one.GetProperty("onYourMatchList").GetInt64());
        Assert.Equal(1, one.GetProperty("notOnYourMatchList").GetInt64());
        Assert.Equal(Person(session, 3), one.GetProperty("sharedMatches")[0].GetProperty("personToken").GetString());

        // Bartholomew is on both kits, so the off-list count cannot be tied to one kit.
        var several = await RunAsync(session, "get_shared_matches", new { tokenA = Person(session, 3) });
        // The off-list count is null rather than 0 or a sum, so a reader can tell that it is
        // unknown.
        Assert.Equal(JsonValueKind.Null, several.GetProperty("notOnYourMatchList").ValueKind);

        // With two tokens the tool reports their direct ICW row, 150 cM between them, and each
        // match both share with its cM to the other person.
        var pair = await RunAsync(session, "get_shared_matches", new { tokenA = Person(session, 3), tokenB = Person(session, 7) });
        Assert.Equal(150, pair.GetProperty("directIcw")[0].GetProperty("cmBetween").GetDouble());
        var common = Assert.Single(pair.GetProperty("commonSharedMatches").EnumerateArray());
        Assert.Equal(Person(session, 8), common.GetProperty("personToken").GetString());
        Assert.Equal(33, common.GetProperty("cmWithOther").GetDouble());
    }

    [Fact]
    public async Task SegmentsListTheOtherSideAndFilterByChromosome()
    {
        await using var session = await Samples.OpenAsync("gdat");
        // Segments are given from the other side: personToken is the kit's tester, person 1, not
        // the queried match.
        var all = await RunAsync(session, "get_segments", new { token = Person(session, 3) });
        var chr7 = await RunAsync(session, "get_segments", new { token = Person(session, 3), chromosome = 7 });

        Assert.Equal(3, all.GetProperty("total").GetInt64());
        // The chromosome filter keeps 2 of the match's 3 segments.
        Assert.Equal(2, chr7.GetProperty("total").GetInt64());
        var segment = chr7.GetProperty("segments")[0];
        Assert.Equal(Person(session, 1), segment.GetProperty("personToken").GetString());
        Assert.Equal(12000000, segment.GetProperty("start").GetDouble());
        Assert.Equal(30.5, segment.GetProperty("cm").GetDouble());
    }

    [Fact]
    public async Task ChromosomeOverlapFindsTheTestersSegmentsInTheRegion()
    {
        await using var session = await Samples.OpenAsync("gdat");
        // Only profile 1's segments on chromosome 7 that overlap 30 to 36 Mb come back, persons 3
        // and 7 in the order asserted.
        var result = await RunAsync(session, "get_chromosome_overlap",
            new { profile = Profile(session, 1), chr = 7, start = 30_000_000, end = 36_000_000 });

        Assert.Equal([Person(session, 3), Person(session, 7)],
            result.GetProperty("segments").EnumerateArray().Select(s => s.GetProperty("personToken").GetString()));
    }

    [Fact]
    public async Task AncestorsAreCutAtMaxGenAndReadForAProfileOwner()
    {
        await using var session = await Samples.OpenAsync("gdat");
        // maxGen 1 keeps sosa 1 to 3, 3 of 5 ancestors, while ancestorCount still counts the whole
        // tree.
        var tree = await RunAsync(session, "get_ancestors", new { token = Person(session, 3), maxGen = 1 });
        Assert.Equal(5, tree.GetProperty("ancestorCount").GetInt32());
        Assert.Equal(3, tree.GetProperty("shown").GetInt32());
        // Index 2 is sosa 3, the mother; her name and birth place are both tokens that the map
        // reads back.
        var mother = tree.GetProperty("ancestors")[2];
        Assert.Equal("Edith Larkspur", session.Map.TryGetReal(mother.GetProperty("name").GetString()!));
        Assert.Equal("Ashcombe, Devon, England", session.Map.TryGetReal(mother.GetProperty("birthPlace").GetString()!));

        // A profile token is accepted as well and resolves to the kit owner, person 2.
        var owner = await RunAsync(session, "get_ancestors", new { token = Profile(session, 2) });
        Assert.Equal(Person(session, 2), owner.GetProperty("person").GetString());
    }

    [Fact]
    public async Task SearchAncestorsReadsSurnamePlaceAndAncestorTokensBack()
    {
        await using var session = await Samples.OpenAsync("gdat");
        async Task<long> Total(object args) => (await RunAsync(session, "search_ancestors", args)).GetProperty("total").GetInt64();

        // Surname and place filters take their tokens, and the place filter combines with the year
        // bounds.
        Assert.Equal(4, await Total(new { surname = session.Anonymizer.SurnameToken("Quince") }));
        Assert.Equal(4, await Total(new { place = session.Anonymizer.PlaceToken("Ashcombe"), birthYearFrom = 1800, birthYearTo = 1830 }));
        // A plain surname is accepted too, and a profile limits the search to that kit's matches:
        // 2 on profile 1, none on profile 2.
        Assert.Equal(2, await Total(new { surname = "Fairweather", profile = Profile(session, 1) }));
        Assert.Equal(0, await Total(new { surname = "Fairweather", profile = Profile(session, 2) }));
        // Josiah Quince as the picker, get_ancestors (sosa 4 in [M7]'s tree) and get_common_ancestors name him.
        var fromTree = (await RunAsync(session, "get_ancestors", new { token = Person(session, 7) })).GetProperty("ancestors")[1];
        var fromCommon = (await RunAsync(session, "get_common_ancestors", new { tokenA = Person(session, 7), tokenB = Person(session, 3) }))
            .GetProperty("ancestors")[0];
        // All three tokens must find the same two matches, so they are read back to the same
        // ancestor.
        foreach (var ancestor in new[] { session.Anonymizer.TreePersonToken("Josiah Quince", 1820),
                     fromTree.GetProperty("name").GetString(), fromCommon.GetProperty("ancestor").GetString() })
        {
            var josiah = await RunAsync(session, "search_ancestors", new { ancestor });
            Assert.Equal([Person(session, 3), Person(session, 7)],
                josiah.GetProperty("matches").EnumerateArray().Select(m => m.GetProperty("match").GetString()));
        }
        // A profile alone is refused, since it narrows a search but is not a search criterion.
        Assert.Contains("at least one of", (await RunAsync(session, "search_ancestors", new { profile = Profile(session, 1) }))
            .GetProperty("error").GetString());
    }

    [Fact]
    public async Task ResolvePersonReadsNicknamesSlipsSameNamesTokensAndSubstrings()
    {
        await using var session = await Samples.OpenAsync("gdat");
        async Task<JsonElement> Resolve(string query) => await RunAsync(session, "resolve_person", new { query });

        // A nickname resolves to person 7 and a misspelt surname still matches; matchedBy tells
        // which rule found each.
        var peggy = await Resolve("Peggy Ellery");
        Assert.Equal(Person(session, 7), peggy.GetProperty("use").GetString());
        Assert.Equal("Nickname", peggy.GetProperty("results")[0].GetProperty("matchedBy").GetString());
        Assert.Equal("Typo", (await Resolve("Ignatius Wolcutt")).GetProperty("results")[0].GetProperty("matchedBy").GetString());

        // Two people share this name, so use is null and candidates counts them instead of
        // choosing one.
        var cordelia = await Resolve("Cordelia Fairweather");
        Assert.Equal(JsonValueKind.Null, cordelia.GetProperty("use").ValueKind);
        Assert.True(cordelia.GetProperty("sameName").GetBoolean());
        Assert.Equal(2, cordelia.GetProperty("candidates").GetInt32());

        // A typed-name token is read back to its text before resolving, landing on person 3.
        var typed = session.Anonymizer.TypedNameToken("Bart Quince");
        Assert.Equal(Person(session, 3), (await Resolve(typed)).GetProperty("use").GetString());

        // A fragment from inside a surname falls back to Contains matching and finds person 9.
        var contains = await Resolve("istlew");
        Assert.Equal("Contains", contains.GetProperty("results")[0].GetProperty("matchedBy").GetString());
        Assert.Equal(Person(session, 9), contains.GetProperty("results")[0].GetProperty("token").GetString());
    }

    [Fact]
    public async Task CommonAncestorsComeFromStoredRowsElseFromBothTrees()
    {
        await using var session = await Samples.OpenAsync("gdat");
        // Persons 7 and 3 have a stored common-ancestor row, returned with its MRCA flag set.
        var stored = (await RunAsync(session, "get_common_ancestors", new { tokenA = Person(session, 7), tokenB = Person(session, 3) }))
            .GetProperty("ancestors")[0];
        Assert.Equal(Person(session, 20), stored.GetProperty("ancestor").GetString());
        Assert.True(stored.GetProperty("isMrca").GetBoolean());

        // Persons 4 and 5 have no stored row, so both trees are compared and the result is marked
        // local-trees.
        var fallback = (await RunAsync(session, "get_common_ancestors", new { tokenA = Person(session, 4), tokenB = Person(session, 5) }))
            .GetProperty("ancestors")[0];
        Assert.Equal(Person(session, 22), fallback.GetProperty("ancestor").GetString());
        Assert.Equal("local-trees", fallback.GetProperty("provider").GetString());
    }

    [Fact]
    public async Task AncestorHubsListTopHubsAndOneHubsMembers()
    {
        await using var session = await Samples.OpenAsync("gdat");
        var hubs = (await RunAsync(session, "get_ancestor_hubs", new { profile = Profile(session, 1) })).GetProperty("hubs");
        // Hubs come back by member count, largest first.
        Assert.Equal([3L, 2L], hubs.EnumerateArray().Select(h => h.GetProperty("memberCount").GetInt64()));

        // Naming a hub ancestor returns that hub's members instead of the top hubs.
        var hub = await RunAsync(session, "get_ancestor_hubs", new { profile = Profile(session, 1), hubAncestor = Person(session, 20) });
        Assert.Equal([Person(session, 3), Person(session, 7), Person(session, 8)],
            hub.GetProperty("members").EnumerateArray().Select(m => m.GetProperty("match").GetString()));
    }

    [Fact]
    public async Task NotesAreWithheldUnlessFreeTextIsAllowed()
    {
        await using var session = await Samples.OpenAsync("gdat");
        // Note text is replaced by RedactionPolicy.WithheldText in this mode, while the updated
        // date is still sent.
        var note = (await RunAsync(session, "get_notes", new { token = Person(session, 3) })).GetProperty("notes")[0];
        Assert.Equal(RedactionPolicy.WithheldText, note.GetProperty("text").GetString());
        Assert.Equal("2024-05-02", note.GetProperty("updated").GetString());
    }

    [Fact]
    public async Task RealNamesModeSendsNamesAndReadsThemBack()
    {
        // RealNames mode puts names where tokens would go and accepts names as arguments, so
        // RunAsync's leak scan is skipped here.
        await using var session = await Samples.OpenAsync("gdat", AnonymizationMode.RealNames);
        var summary = await session.ToolAsync("get_database_summary");
        Assert.Equal("Helga Marsh", summary.GetProperty("profiles")[0].GetProperty("token").GetString());

        var matches = await session.ToolAsync("get_matches", new { profile = "Helga Marsh", group = "Quince line" });
        Assert.Equal("Bartholomew Quince", matches.GetProperty("matches")[0].GetProperty("personToken").GetString());
        var notes = await session.ToolAsync("get_notes", new { token = "Bartholomew Quince" });
        Assert.StartsWith("Met Bartholomew Quince", notes.GetProperty("notes")[0].GetProperty("text").GetString());
        var hub = await session.ToolAsync("get_ancestor_hubs", new { profile = "Helga Marsh", hubAncestor = "Josiah Quince" });
        Assert.Equal(3, hub.GetProperty("members").GetArrayLength());
        // A tree-person token is still read back in this mode.
        var search = await session.ToolAsync("search_ancestors", new { ancestor = session.Anonymizer.TreePersonToken("Josiah Quince", 1820) });
        Assert.Equal(2, search.GetProperty("total").GetInt64());
        // A name shared by several people is refused with an error instead of a guess.
        Assert.Contains("several people", (await session.ToolAsync("get_match_detail", new { token = "Cordelia Fairweather" }))
            .GetProperty("error").GetString());
    }

    [Fact]
    public async Task BadCallsComeBackAsErrorsTheModelCanRead()
    {
        await using var session = await Samples.OpenAsync("gdat");
        // Every bad call must come back as a JSON error string; a throw would fail the test.
        async Task<string?> Error(string tool, object args) => (await session.ToolAsync(tool, args)).GetProperty("error").GetString();

        Assert.Contains("unknown tool", await Error("drop_tables", new { }));
        Assert.Contains("missing required argument 'token'", await Error("get_segments", new { }));
        Assert.Contains("not a known person token", await Error("get_notes", new { token = "[M999]" }));
        Assert.Contains("not a known profile token", await Error("get_matches", new { profile = Person(session, 3) }));
        Assert.Contains("unknown source 'Nope'", await Error("get_matches", new { profile = Profile(session, 1), source = "Nope" }));
        // A non-numeric minCm is reported, not ignored or taken as the default.
        Assert.Contains("must be a number", await Error("get_matches", new { profile = Profile(session, 1), minCm = "lots" }));
    }
}
