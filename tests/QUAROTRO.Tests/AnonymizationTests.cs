/*
 * Checks the anonymization rules directly, using fixed name lists and sample databases built by
 * Samples. Each test builds its own matcher, dictionary or session, so the tests share nothing
 * except temporary folders. The last test reopens one file with one maps folder to show that
 * tokens persist across sessions.
 */
using QUAROTRO.Core;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Privacy;

namespace QUAROTRO.Tests;

/// <summary>The rules the tools and the chat loop rest on: matching, scrubbing, the guard, the map.</summary>
public class AnonymizationTests
{
    [Fact]
    public void MatcherRanksNearerReadingsFirstAndSettlesOnlyClearOnes()
    {
        // The matcher is built from (name, person id) pairs.
        var matcher = new NameMatcher([
            ("Catherine Ellery", 1L), ("Cathy Ellery", 2L), ("Walter Bayley", 3L),
            ("John William Smith", 4L), ("Ignatius Wolcott", 5L)]);
        // Only asserts that a query matches exactly one person and returns that match.
        NameMatch Only(string query) => Assert.Single(matcher.Find(query));

        var cathy = matcher.Find("Cathy Ellery");
        // Results are ordered nearest first: person 2's exact reading ranks ahead of person 1's
        // nickname reading.
        Assert.Equal([(2L, NameMatchKind.Exact), (1L, NameMatchKind.Nickname)], cathy.Select(m => (m.PersonId, m.Kind)));
        Assert.Equal(NameMatchKind.SameWords, matcher.Find("Ellery Cathy")[0].Kind);
        // Person 4 matches by parts; the one extra word is the middle name missing from the query.
        Assert.Equal((4L, NameMatchKind.Parts, 1), (Only("John Smith").PersonId, Only("John Smith").Kind, Only("John Smith").ExtraWords));
        Assert.Equal(NameMatchKind.Prefix, Only("Ignatius Wolc").Kind);
        Assert.Equal(NameMatchKind.Typo, Only("Ignatius Wolcutt").Kind);
        Assert.Equal(NameMatchKind.SoundsAlike, Only("Walter Baily").Kind);

        // SingleClose accepts a typo match. It returns null for a sounds-alike match and for a
        // surname that two people share.
        Assert.Equal(5, matcher.SingleClose("Ignatius Wolcutt")?.PersonId);
        Assert.Null(matcher.SingleClose("Walter Baily"));      // sounding alike is not close
        Assert.Null(matcher.SingleClose("Ellery"));            // two people fit as well
    }

    [Fact]
    public async Task ScrubberReplacesNamesSurnamesMentionsAndTypedNames()
    {
        await using var session = await Samples.OpenAsync("gdat");
        var josiah = session.Anonymizer.TreePersonToken("Josiah Quince", 1820);
        var mention = new NameMention("@Josiah Quince (b. 1820)", josiah, "Josiah Quince");

        // The text mixes a bare surname, a full name, an ambiguous name, a nickname, a misspelling
        // and a typed mention. Each of these should produce its own kind of substitution.
        var (text, subs) = session.Scrubber.Scrub(
            "Quince is a line. Is Bartholomew Quince kin to Cordelia Fairweather, or Peggy Ellery, " +
            "or Cordelia Fairwether? Both Quince and @Josiah Quince (b. 1820) count.", [mention]);

        var bart = session.Anonymizer.PersonToken(3);
        var surname = session.Anonymizer.SurnameToken("Quince");
        // The sentence-initial surname is expected to stay as it is, while the ambiguous full name
        // becomes a token starting with "[M".
        Assert.StartsWith("Quince is a line. Is " + bart + " kin to [M", text);
        Assert.EndsWith($"Both {surname} and {josiah} count.", text);
        Assert.DoesNotContain("Ellery", text);
        Assert.DoesNotContain("Fairwe", text);
        var bySource = subs.ToDictionary(s => s.Original);
        Assert.True(bySource["Cordelia Fairweather"].Ambiguous);
        Assert.True(bySource["@Josiah Quince (b. 1820)"].Picked);
        Assert.Equal("Josiah Quince", bySource["@Josiah Quince (b. 1820)"].ResolvedName);
        Assert.Equal("Margaret Ellery", bySource["Peggy Ellery"].ResolvedName);
        // The map returns the text as typed, not the resolved full name.
        Assert.Equal("Peggy Ellery", session.Map.TryGetReal(bySource["Peggy Ellery"].Token));
        // The misspelt name is flagged as unresolved, yet the assertion above requires that it no
        // longer appear in the text.
        Assert.True(bySource["Cordelia Fairwether"].Unresolved);
    }

    [Fact]
    public void RemovingFixedTextKeepsEveryOtherEntry()
    {
        var names = new NameDictionary();
        names.AddEntry("New York City");
        names.AddEntry("Helga Marsh");
        // Only the entry that appears in the fixed text is dropped. FindLeak reports a hit as the
        // lowercased entry.
        names.RemoveEntriesFoundIn("Matches born in New York City are listed first.");

        Assert.Null(names.FindLeak("born in New York City"));
        Assert.Equal("helga marsh", names.FindLeak("ask Helga Marsh"));
    }

    [Fact]
    public void GuardFindsANameBehindJsonEscapes()
    {
        var names = new NameDictionary();
        names.AddEntry("Helga Marsh");
        var guard = new OutboundGuard(names);

        // A payload holding only tokens passes. The name is still caught when its space is written
        // as a JSON escape, and also when that escape is itself escaped.
        guard.Scan("""{"q":"[M1] and [P2]"}""", "test");
        var once = Assert.Throws<PrivacyViolationException>(() => guard.Scan("""{"q":"Helga\u0020Marsh"}""", "test"));
        Assert.Equal("helga marsh", once.MatchedValue);
        Assert.Throws<PrivacyViolationException>(() => guard.Scan("""{"q":"Helga\\u0020Marsh"}""", "test"));
    }

    [Fact]
    public async Task TokensSurviveReopeningTheSameFile()
    {
        var path = Samples.Build("gdat");
        var maps = Directory.CreateTempSubdirectory("quarotro-maps-").FullName;
        string bart, margaret;
        // Both sessions use the same file and the same maps folder. Tokens issued in the first
        // session must come back in the second, and a newly tokenized person must not reuse any of
        // them.
        await using (var first = await QuarotroSession.OpenAsync(path, mapsDirectory: maps))
        {
            bart = first.Anonymizer.PersonToken(3);
            margaret = first.Anonymizer.PersonToken(7);
        }

        await using var second = await QuarotroSession.OpenAsync(path, mapsDirectory: maps);
        var ignatius = second.Anonymizer.PersonToken(8);
        Assert.Equal(bart, second.Anonymizer.PersonToken(3));
        Assert.DoesNotContain(ignatius, new[] { bart, margaret });
        Assert.Equal("Margaret Ellery", second.Map.TryGetReal(margaret));
    }
}
