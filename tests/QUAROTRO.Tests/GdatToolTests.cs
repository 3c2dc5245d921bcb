using System.Text.Json;
using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Tests;

public class GdatToolTests
{
    [Fact]
    public async Task DatabaseSummaryCountsTheSampleWithTokensForNames()
    {
        await using var session = await Samples.OpenAsync("gdat");
        var result = await session.ToolAsync("get_database_summary");

        Assert.Equal("GDAT v3", result.GetProperty("databaseKind").GetString());
        var counts = result.GetProperty("counts");
        Assert.Equal(2, counts.GetProperty("profiles").GetInt64());
        Assert.Equal(12, counts.GetProperty("persons").GetInt64());
        Assert.Equal(3, counts.GetProperty("voltemRows").GetInt64());
        Assert.Equal(13, counts.GetProperty("matchListRows").GetInt64());
        Assert.Equal(7, counts.GetProperty("segments").GetInt64());
        Assert.Equal(6, counts.GetProperty("icwPairs").GetInt64());
        Assert.Equal(11, counts.GetProperty("treeRows").GetInt64());
        var profile = result.GetProperty("profiles")[0];
        Assert.Matches(@"^\[P\d+\]$", profile.GetProperty("token").GetString());
        Assert.Equal("Helga Marsh", session.Map.TryGetReal(profile.GetProperty("testerToken").GetString()!));
        Assert.DoesNotContain("Marsh", result.GetRawText());
    }
}
