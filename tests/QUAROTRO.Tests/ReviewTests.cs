/*
 * Tests cluster review end to end: the briefing goes out with member names replaced by labels such
 * as [M1], the reply comes back with the names restored, and a briefing that still holds a member
 * name is refused before any request is made. Further tests check label restoration and the
 * stripping of markdown and thinking blocks. The hosted review backend is also tested: it refuses
 * without a token, and otherwise submits the job, polls it, downloads the result and deletes the
 * job. Every test uses the shared Cluster and Scope, and Reviewer protects the names of that
 * cluster's members.
 */
using System.Net;
using System.Text;
using QUAROTRO.Core.Ai;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.ClusterReview;
using QUAROTRO.Core.Privacy;

namespace QUAROTRO.Tests;

/// <summary>Cluster review through a backend, and the AlnoTro-hosted review service.</summary>
public class ReviewTests
{
    /// <summary>
    /// Cluster 4 has three named members, two pairwise shares, two chromosome 7 segments and one
    /// ancestor linked to m1 and m2, so it exercises every evidence list.
    /// </summary>
    private static readonly ClusterEvidence Cluster = new(4,
        [new("m1", "Bartholomew Quince", 210.5, 9, 45.2, "P"), new("m2", "Margaret Ellery", 120.3, 7), new("m3", "Ignatius Wolcott", 55)],
        [new("m1", "m2", 150), new("m1", "m3", 40)],
        [new("m1", 7, 12e6, 35e6, 30.5), new("m2", 7, 20e6, 40e6, 25)],
        [new("Josiah Quince", "1820-1889", "Ashcombe, Devon", true, new Dictionary<string, int> { ["m1"] = 3, ["m2"] = 2 })]);

    /// <summary>
    /// The first field is the vendor, which the briefing header prints (see the CLUSTER 4 (FTDNA
    /// assertion).
    /// </summary>
    private static readonly ReviewScope Scope = new("FTDNA", 20, 400, 6);

    /// <summary>
    /// Only this cluster's member names are protected, so both the leak check and name restoration
    /// depend on Cluster.Members.
    /// </summary>
    private static ClusterReviewer Reviewer(IChatBackend backend) =>
        new(backend, backend.DefaultModel, ClusterReviewer.NamesToProtect(Cluster.Members.Select(m => m.Name)));

    [Fact]
    public async Task ClusterGroupAndOverviewReviewsComeBackWithNames()
    {
        using var server = StandIn.Start();
        var reviewer = Reviewer(new OllamaBackend(new OutboundGuard(new NameDictionary()), server.BaseUrl.ToString()));
        // Only Number and SegmentGroup change, so the second briefing starts with a segment group
        // header while the members stay the same.
        var group = Cluster with { Number = 5, SegmentGroup = new SegmentGroupFocus(7, 1, 12e6, 40e6, 20e6, 35e6) };

        var review = await reviewer.ReviewClusterAsync(Cluster, Scope);
        var groupReview = await reviewer.ReviewClusterAsync(group, Scope);
        // The overview is not tied to one cluster, so its ClusterNumber is null.
        var overview = await reviewer.ReviewOverviewAsync([(Cluster, review), (group, groupReview)], Scope);

        // Text has the names restored, LabelledText keeps the labels, and Sent is exactly what
        // went out, which must contain no part of any name.
        Assert.StartsWith("SUMMARY\n", review.Text);
        Assert.Contains("Bartholomew Quince (210.5 cM)", review.Text);
        Assert.Contains("[M1] (210.5 cM)", review.LabelledText);
        Assert.StartsWith("CLUSTER 4 (FTDNA", review.Sent);
        Assert.DoesNotContain("Bartholomew", review.Sent);
        Assert.DoesNotContain("Ellery", review.Sent);
        Assert.StartsWith("SEGMENT GROUP: chromosome 7, group 1", groupReview.Sent);
        Assert.Contains("GROUPS THAT MAY SHARE A LINE", overview.Text);
        Assert.Contains("Margaret Ellery", overview.Text);
        Assert.Null(overview.ClusterNumber);
    }

    [Fact]
    public async Task ABriefingHoldingAMatchNameIsBlockedBeforeSending()
    {
        // This reply would only appear if a request got through; the empty Requests check proves
        // the block came first.
        var backend = new ScriptedBackend(_ => ScriptedBackend.Says("never"));
        // A member name placed in the vendor field reaches the briefing through the scope rather
        // than the member list.
        var leaky = Scope with { Vendor = "Margaret Ellery" };

        await Assert.ThrowsAsync<ReviewBlockedException>(() => Reviewer(backend).ReviewClusterAsync(Cluster, leaky));
        Assert.Empty(backend.Requests);
    }

    [Fact]
    public void LabelsRestoreBracketedAndBareFormsOnly()
    {
        // Labels are numbered in the order keys first appear, and a repeated key gets its first
        // label whatever name comes with it.
        var labels = new ReviewLabels();
        Assert.Equal("[M1]", labels.For("k1", "Helga Marsh"));
        Assert.Equal("[M2]", labels.For("k2", "Owen Marsh"));
        Assert.Equal("[M1]", labels.For("k1", "someone else"));

        // Only known labels, bracketed or bare as whole words, are restored: AM2 and M2b are parts
        // of other words, and [M3] and M07 match no label, so all four stay unchanged.
        Assert.Equal("Helga Marsh, Owen Marsh, AM2, M2b, [M3], M07",
            labels.Restore("[M1], M2, AM2, M2b, [M3], M07"));
    }

    [Fact]
    public void ReviewsLoseThinkingAndMarkdown()
    {
        // The think block, heading markers and bold or underline marks are removed, but a # inside
        // the text, as in #3, is kept.
        Assert.Equal("SUMMARY\nEvidence: Cluster #3 holds [M1].",
            ClusterReviewer.Plain("<think>\nweigh **this**\n</think>\n## **SUMMARY**\n### Evidence: Cluster #3 holds __[M1]__."));
    }

    [Fact]
    public async Task TheAlnotroServiceRefusesWithoutGold()
    {
        using var server = StandIn.Start();
        // A token provider that returns null means the review is not signed in.
        using var alnotro = new AlnotroReviewBackend(server.BaseUrl.ToString(), () => null, new OutboundGuard(new NameDictionary()));

        var refusal = await Assert.ThrowsAsync<HttpRequestException>(() => Reviewer(alnotro).ReviewClusterAsync(Cluster, Scope));
        Assert.Contains("signed in with Gold", refusal.Message);
    }

    [Fact]
    public async Task TheAlnotroServiceIsSubmittedPolledDownloadedAndDeleted()
    {
        var service = new SignedInService();
        // A zero poll interval lets the running-then-done sequence finish without waiting.
        using var alnotro = new AlnotroReviewBackend("https://service.invalid/api", () => "gold-token",
            new OutboundGuard(new NameDictionary()), service, pollInterval: TimeSpan.Zero);
        var statuses = new List<string>();
        alnotro.StatusChanged += statuses.Add;

        var report = await Reviewer(alnotro).ReviewClusterAsync(Cluster, Scope);

        Assert.Equal("SUMMARY\nMargaret Ellery leads.", report.Text);
        Assert.Equal(new TokenUsage(120, 30), report.Usage);
        Assert.Equal(["running"], statuses);
        // Two polls come before the result. The result is fetched without authorization, and the
        // job is deleted last, with authorization.
        Assert.Equal(["POST jobs auth", "GET jobs/j7 auth", "GET jobs/j7 auth", "GET blob/r7 none", "DELETE jobs/j7 auth"], service.Calls);
        Assert.Contains("\"Name\":\"review\"", service.Submitted);
        // The submitted body carries labels, not names, and the label in the reply comes back
        // restored as a name.
        Assert.Contains("[M1] 210.5 cM", service.Submitted);
    }

    /// <summary>Plays the signed-in AlnoTro service for one job.</summary>
    private sealed class SignedInService : HttpMessageHandler
    {
        /// <summary>
        /// Counts status requests so the first reports running and later ones report done.
        /// </summary>
        private int _polls;
        public List<string> Calls { get; } = [];
        public string Submitted { get; private set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Removing the /api/ prefix makes service paths and blob paths compare alike, for
            // example /api/jobs/j7 becomes jobs/j7 and /blob/r7 becomes blob/r7.
            var path = request.RequestUri!.AbsolutePath.Replace("/api/", "").TrimStart('/');
            Calls.Add($"{request.Method} {path} {(request.Headers.Authorization is null ? "none" : "auth")}");
            if (request.Content is not null) Submitted = await request.Content.ReadAsStringAsync(ct);
            // Any other request, such as the DELETE, gets 200 with an empty body.
            var body = (request.Method.Method, path) switch
            {
                ("POST", "jobs") => """{"jobId":"j7"}""",
                ("GET", "jobs/j7") => _polls++ == 0 ? """{"status":"running"}""" : """{"status":"done","resultUrl":"https://blob.invalid/blob/r7"}""",
                ("GET", "blob/r7") => """{"report":"SUMMARY\n[M2] leads.","usage":{"input":120,"output":30}}""",
                _ => "",
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }
}
