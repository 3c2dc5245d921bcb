/*
 * Runs the session's tools against the gather sample, where each kit comes from a different vendor
 * and each vendor's rows are read with their own queries. Tests open the file through
 * Samples.OpenAsync, call ToolAsync with anonymous-object arguments and read counts and tokens
 * from the JSON result. session.Map.TryGetReal turns a token back into its real value, which is
 * how the tests check which person or name a token stands for. Profiles are addressed by tokens
 * built from the profile id and persons by PersonToken ids, so every expected number is tied to
 * the sample's rows. Tools missing for this file kind must answer with a readable error.
 */
using System.Text.Json;
using QUAROTRO.Core;

namespace QUAROTRO.Tests;

/// <summary>The tools on the Gather sample: one kit at each vendor, each vendor's own SQL.</summary>
public class GatherStoreTests
{
    /// <summary>
    /// Gather profiles are tokenized with a null tester name, unlike the GDAT tests, and the tools
    /// look a profile up by exactly this token.
    /// </summary>
    private static string Profile(QuarotroSession s, long id) => s.Anonymizer.ProfileToken(id, null);

    [Fact]
    public async Task SessionOpensAGatherFileWithAProfilePerKit()
    {
        await using var session = await Samples.OpenAsync("gather");
        // One profile per kit comes back in profile-id order, which the vendor-list assertion
        // relies on.
        var summary = await session.ToolAsync("get_database_summary");

        Assert.Equal("AlnoTro gather", summary.GetProperty("databaseKind").GetString());
        Assert.Equal(["Ancestry", "FTDNA", "MyHeritage", "GEDmatch", "23andMe"],
            summary.GetProperty("profiles").EnumerateArray().Select(p => p.GetProperty("source").GetString()));
        var counts = summary.GetProperty("counts");
        Assert.Equal(14, counts.GetProperty("persons").GetInt64());
        Assert.Equal(14, counts.GetProperty("matchListRows").GetInt64());
        Assert.Equal(7, counts.GetProperty("segments").GetInt64());
        Assert.Equal(9, counts.GetProperty("icwPairs").GetInt64());
        // The second kit's tester token maps back to a real name while the raw summary JSON
        // carries no real surname.
        Assert.Equal("Owen Marsh", session.Map.TryGetReal(summary.GetProperty("profiles")[1].GetProperty("testerToken").GetString()!));
        Assert.DoesNotContain("Marsh", summary.GetRawText());
    }

    /// <summary>
    /// Each row is one kit: match total with no cM floor, the first match's cM, that match's
    /// shared-match and segment counts, then a chromosome region and how many of the kit's segments
    /// overlap it.
    /// </summary>
    [Theory]
    [InlineData(1, 5, 212.0, 2, 0, 1, 60_000_000, 61_000_000, 0)]   // Ancestry: no segment data
    [InlineData(2, 3, 64.0, 2, 2, 1, 65_000_000, 66_000_000, 2)]    // FTDNA
    [InlineData(3, 2, 40.5, 1, 1, 3, 30_000_000, 40_000_000, 1)]    // MyHeritage
    [InlineData(4, 2, 48.0, 1, 2, 9, 0, 100_000_000, 1)]            // GEDmatch
    [InlineData(5, 2, 66.96, 1, 1, 1, 60_000_000, 61_000_000, 1)]   // 23andMe
    public async Task EachVendorsMatchIcwSegmentAndOverlapQueriesRun(int profile, int matches, double topCm,
        int sharedWithTop, int segmentsOfTop, int chr, int start, int end, int overlapping)
    {
        await using var session = await Samples.OpenAsync("gather");
        // minCm 0 turns off the default cM floor, so every row on the kit's list counts toward
        // total.
        var list = await session.ToolAsync("get_matches", new { profile = Profile(session, profile), minCm = 0 });
        Assert.Equal(matches, list.GetProperty("total").GetInt64());
        var top = list.GetProperty("matches")[0];
        // Compared to six decimal places, since cM comes back as a double.
        Assert.Equal(topCm, top.GetProperty("cm").GetDouble(), 6);
        var token = top.GetProperty("personToken").GetString();

        // The first match's token drives the shared-match, segment and overlap checks, so all
        // three depend on that row.
        var shared = await session.ToolAsync("get_shared_matches", new { tokenA = token });
        Assert.Equal(sharedWithTop, shared.GetProperty("onYourMatchList").GetInt64());
        var segments = await session.ToolAsync("get_segments", new { token });
        Assert.Equal(segmentsOfTop, segments.GetProperty("total").GetInt64());
        var overlap = await session.ToolAsync("get_chromosome_overlap", new { profile = Profile(session, profile), chr, start, end });
        Assert.Equal(overlapping, overlap.GetProperty("total").GetInt64());
    }

    [Fact]
    public async Task SharedMatchesCountTheOnesMissingFromTheKitsList()
    {
        await using var session = await Samples.OpenAsync("gather");
        var ignatius = session.Anonymizer.PersonToken(5);     // A-M-04, in common with A-M-99
        // With only tokenA the shared matches are split into those also on the kit's own list and
        // those that are not; here that is 2 and 1.
        var shared = await session.ToolAsync("get_shared_matches", new { tokenA = ignatius });

        Assert.Equal("Ignatius Wolcott", session.Map.TryGetReal(ignatius));
        Assert.Equal(2, shared.GetProperty("onYourMatchList").GetInt64());
        Assert.Equal(1, shared.GetProperty("notOnYourMatchList").GetInt64());
        // cmWithYou is the shared match's cM with the kit's tester.
        Assert.Equal(212, shared.GetProperty("sharedMatches")[0].GetProperty("cmWithYou").GetDouble());
    }

    [Fact]
    public async Task AncestryTreesAnswerAncestorSearchAndCommonAncestorTools()
    {
        await using var session = await Samples.OpenAsync("gather");
        var bart = session.Anonymizer.PersonToken(2);
        var margaret = session.Anonymizer.PersonToken(3);

        // Ancestors come back by sosa number: 1 the match, 2 the father, 8 and 9 the father's
        // paternal grandparents.
        var tree = await session.ToolAsync("get_ancestors", new { token = bart });
        Assert.Equal([1L, 2L, 8L, 9L], tree.GetProperty("ancestors").EnumerateArray().Select(a => a.GetProperty("sosa").GetInt64()));
        // Index 2 is sosa 8, born 1820.
        Assert.Equal(1820, tree.GetProperty("ancestors")[2].GetProperty("birthYear").GetInt64());

        // A plain place name is accepted, and the year bounds and profile narrow the search to one
        // kit's matches.
        var search = await session.ToolAsync("search_ancestors",
            new { place = "Ashcombe", birthYearFrom = 1800, birthYearTo = 1830, profile = Profile(session, 1) });
        Assert.Equal(4, search.GetProperty("total").GetInt64());
        // The tree of a match no longer on any list is neither listed nor counted.
        var everyKit = await session.ToolAsync("search_ancestors", new { place = "Ashcombe" });
        // Total and the array length must agree, so the unlisted match's tree is dropped before
        // counting as well as before listing.
        Assert.Equal(4, everyKit.GetProperty("total").GetInt64());
        Assert.Equal(4, everyKit.GetProperty("matches").GetArrayLength());
        // A tree-person token from name and birth year finds the two matches whose trees hold that
        // ancestor, in the order asserted.
        var hannah = await session.ToolAsync("search_ancestors", new { ancestor = session.Anonymizer.TreePersonToken("Hannah Wren", 1824) });
        Assert.Equal([bart, margaret], hannah.GetProperty("matches").EnumerateArray().Select(m => m.GetProperty("match").GetString()));

        // Common ancestors are mapped to real names and sorted before comparing, so the tool's own
        // order does not matter to that check.
        var common = (await session.ToolAsync("get_common_ancestors", new { tokenA = bart, tokenB = margaret })).GetProperty("ancestors");
        Assert.Equal(["Hannah Wren", "Josiah Quince"],
            common.EnumerateArray().Select(a => session.Map.TryGetReal(a.GetProperty("ancestor").GetString()!)).Order());
        // For the first entry as returned, generationA 3 and generationB 2 give its depth in each
        // match's tree.
        Assert.Equal(3, common[0].GetProperty("generationA").GetInt64());
        Assert.Equal(2, common[0].GetProperty("generationB").GetInt64());
        // Tokens from get_ancestors and get_common_ancestors find the same person in both trees.
        foreach (var ancestor in new[] { tree.GetProperty("ancestors")[2].GetProperty("name").GetString(), common[0].GetProperty("ancestor").GetString() })
            Assert.Equal(2, (await session.ToolAsync("search_ancestors", new { ancestor })).GetProperty("total").GetInt64());
    }

    [Fact]
    public async Task WhatAGatherFileLacksIsRefusedOrLeftOut()
    {
        await using var session = await Samples.OpenAsync("gather");
        await using var gdat = await Samples.OpenAsync("gdat");
        // Reads the error string the tools return in place of throwing.
        string? Error(JsonElement result) => result.GetProperty("error").GetString();

        // Hub analysis is not offered for this file, and calling it anyway is refused as an
        // unknown tool.
        Assert.DoesNotContain(session.Tools.Available, t => t.Name == "get_ancestor_hubs");
        Assert.Contains("unknown tool", Error(await session.ToolAsync("get_ancestor_hubs", new { profile = Profile(session, 1) })));
        // A group filter is refused with a reason, not silently ignored.
        Assert.Contains("family groups exist only in GDAT",
            Error(await session.ToolAsync("get_matches", new { profile = Profile(session, 1), group = session.Anonymizer.GroupToken("Quince line") })));
        // A person token from the GDAT session's anonymizer is refused by this session.
        Assert.Contains("not a known person token",
            Error(await session.ToolAsync("get_notes", new { token = gdat.Anonymizer.PersonToken(3) })));
        Assert.Contains("not a known profile token",
            Error(await session.ToolAsync("get_matches", new { profile = "[P9]" })));
        // Notes are still served where the vendor's data has them; here exactly one.
        var note = await session.ToolAsync("get_notes", new { token = session.Anonymizer.PersonToken(8) });   // FTDNA's Ambrose Kettering
        Assert.Single(note.GetProperty("notes").EnumerateArray());
    }
}
