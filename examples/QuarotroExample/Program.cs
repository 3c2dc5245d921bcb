// The library calls the app does not make, run against the model stand-in:
//   dotnet run --project examples/QuarotroExample -- <sample-gdat.db> [stand-in base URL]
// L1 ChatSession over Ollama and Anthropic (ANTHROPIC_BASE_URL at the stand-in), L2 NamePicker,
// L3 ClusterReviewer, L4 the AlnoTro review service (refused: not signed in).
using System.Text;
using QUAROTRO.Core;
using QUAROTRO.Core.Ai;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.ClusterReview;

var baseUrl = args.Length > 1 ? args[1] : "http://127.0.0.1:11434";
await using var session = await QuarotroSession.OpenAsync(args[0]);

// L1: one question through each backend; the answer arrives with real names.
Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") ?? baseUrl.TrimEnd('/'));
foreach (IChatBackend backend in new IChatBackend[] { new OllamaBackend(session.Guard, baseUrl), new AnthropicBackend(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") ?? "stand-in") })
{
    var model = (await backend.ListModelsAsync())[0].Id;
    Console.WriteLine($"== L1 {backend.Name} ({model})");
    await Ask(new ChatSession(session, backend, model), "Which kits are in this database?");
}

// L2: the "@" picker: suggestions, a picked mention, and a message that carries its token.
Console.WriteLine("== L2 NamePicker");
var suggestions = await session.Picker.SuggestAsync("Quin");
foreach (var s in suggestions) Console.WriteLine($"  {s.Kind,-8} {s.MentionText,-32} {s.Detail}");
var match = session.Picker.Pick(suggestions.First(s => !s.IsTreePerson));
var ancestor = NamePicker.Distinct(session.Picker.Pick(suggestions.First(s => s.IsTreePerson)), [match]);
Console.WriteLine($"  picked {match.Text} -> {match.Token}, {ancestor.Text} -> {ancestor.Token}");
await Ask(new ChatSession(session, new OllamaBackend(session.Guard, baseUrl)),
    $"search_ancestors {{\"ancestor\":\"{ancestor.Token}\"}} is {ancestor.Text} in the tree of {match.Text}?", [match, ancestor]);

// L3: a cluster and a segment group from the sample, reviewed, then an overview of both.
Console.WriteLine("== L3 ClusterReviewer");
var (rows, _) = await session.Store.GetMatchesAsync(1, 40, 300, null, null, null, "cm", 0, 10);
var members = rows.Select(r => new ClusterMember(r.RelativeId.ToString(), session.Persons.Find(r.RelativeId)!.Name!,
    r.DnaShared ?? 0, (int?)r.Segments, r.LargestSegment, r.Side)).ToList();
var links = new List<SharedMatchLink>();
foreach (var a in rows) foreach (var b in rows.Where(b => b.RelativeId > a.RelativeId))
    links.AddRange((await session.Store.GetIcwPairAsync(a.RelativeId, b.RelativeId)).Select(i => new SharedMatchLink($"{a.RelativeId}", $"{b.RelativeId}", i.SharedCm)));
var segments = new List<ClusterSegment>();
foreach (var m in rows)
    segments.AddRange((await session.Store.GetSegmentsAsync(m.RelativeId, null, 0, 50)).Rows.Where(s => s.RelativeId1 == 1)
        .Select(s => new ClusterSegment($"{m.RelativeId}", (int)s.Chr, s.StartPoint, s.EndPoint, s.Cm ?? 0)));
var scope = new ReviewScope("GDAT sample", 40, 300, 2);
var cluster = new ClusterEvidence(1, members, links, segments, []);
var group = cluster with { Number = 2, SegmentGroup = new SegmentGroupFocus(7, 1, 12e6, 40e6, 20e6, 35e6) };
var reviewer = new ClusterReviewer(new OllamaBackend(session.Guard, baseUrl), "standin-llama:8b",
    ClusterReviewer.NamesToProtect(members.Select(m => m.Name)));
var reports = new List<(ClusterEvidence, ReviewReport)>();
foreach (var evidence in new[] { cluster, group })
{
    var report = await reviewer.ReviewClusterAsync(evidence, scope);
    reports.Add((evidence, report));
    Console.WriteLine($"-- review {evidence.Number}:\n{report.Text}");
}
Console.WriteLine($"-- overview:\n{(await reviewer.ReviewOverviewAsync(reports, scope)).Text}");

// L4: the AlnoTro-hosted review needs a Gold sign-in; the stand-in refuses like the service.
Console.WriteLine("== L4 AlnoTro AI service");
using var alnotro = new AlnotroReviewBackend(baseUrl, () => null, session.Guard);
try { await new ClusterReviewer(alnotro, alnotro.DefaultModel, session.Names).ReviewClusterAsync(cluster, scope); }
catch (HttpRequestException e) { Console.WriteLine($"  refused: {e.Message}"); }

async Task Ask(ChatSession chat, string question, IReadOnlyList<NameMention>? mentions = null)
{
    var answer = new StringBuilder();
    await foreach (var e in chat.SendAsync(question, mentions))
    {
        switch (e)
        {
            case SessionEvent.AssistantText t: answer.Append(t.Text); break;
            case SessionEvent.ToolCall c: Console.WriteLine($"  tool {c.Name} {c.ArgumentsJson}"); break;
            case SessionEvent.InputScrubbed s: Console.WriteLine($"  sent as: {string.Join(", ", s.Substitutions.Select(x => $"{x.Original} -> {x.Token}"))}"); break;
            case SessionEvent.Failed f: Console.WriteLine($"  blocked: {f.Message}"); break;
            case SessionEvent.Completed d: Console.WriteLine($"  answer: {answer}\n  ({d.StopReason}, {d.Usage?.InputTokens} in / {d.Usage?.OutputTokens} out)"); break;
        }
    }
}
