using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QUAROTRO.Core.Ai;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Privacy;

namespace QUAROTRO.Core.ClusterReview;

/// <summary>
/// Asks the tester's chosen backend to review a cluster of DNA matches: who the cluster
/// most likely descends from, what the evidence is, and what to research next.
///
/// <para><see cref="ReviewClusterAsync"/> builds the anonymised text, checks it against
/// <see cref="Guard"/>, and only then hands it to the backend.</para>
/// </summary>
public sealed partial class ClusterReviewer
{
    /// <remarks>
    /// Reasoning models count their <c>&lt;think&gt;</c> text against the same window as the
    /// briefing and the report.
    /// </remarks>
    public const int ContextTokens = 32768;

    /// <summary>Widest window this class will ask for. The cap is about memory use; a
    /// cluster bigger than this fits in the window only if the briefing thins itself down,
    /// and if it does not, the model's own error reaches the tester.</summary>
    private const int MaxContextTokens = 131072;

    /// <summary>What a review may take to write, well clear of the longest observed one.</summary>
    private const int MaxReportTokens = 4000;

    private readonly IChatBackend _backend;
    private readonly string _model;
    private readonly OutboundGuard _guard;
    private readonly NameDictionary _matchNames;
    private TokenUsage? _lastUsage;

    /// <summary>
    /// This block is shared by all four prompts, so a change here alters every review and both
    /// overviews. The labels it mentions must match the form Labels produces for Restore to work.
    /// </summary>
    internal const string Rules =
        """
        Match names are replaced with labels such as [M1] and [M2]. Always refer to matches by
        their label, exactly as written, brackets included. Never invent a name for a match.
        "The tester" is the person whose match list this is.
        Ancestor names and places are real; use them as written.
        Surnames and birthplaces that recur in several members' trees point to a shared line
        even where no common ancestor was found. In MEMBERS' TREES, generation 1 is that member's
        parents; recent generations may be living people, so name them only where it helps.
        Base every statement on the evidence given. Say so when the evidence is thin.
        Plain text only: no tables, no markdown symbols such as # or **.

        Shared cM and likely relationship (overlapping ranges; endogamy raises them):
        over 1300 cM: parent, child, sibling, grandparent, aunt or uncle;
        about 550 to 1300 cM: first cousin or a half-relationship of that level;
        about 200 to 550 cM: first cousin once removed or second cousin;
        about 75 to 200 cM: second cousin once removed to third cousin;
        about 30 to 75 cM: third to fourth cousin;
        under 30 cM: fourth cousin or more distant, and small segments may be by chance.
        Two members who share over 1300 cM with each other are close family of each other,
        such as a parent and child or two siblings: count them as one line of evidence, not two.
        """;

    internal const string ClusterPrompt =
        """
        You are an experienced genetic genealogist reviewing one cluster of DNA matches for the
        tester. A cluster is a group of matches who share DNA with the tester and are largely on
        each other's shared-match lists, so they usually descend from one ancestral couple or line.
        """ + "\n\n" +
        Rules + "\n\n" +
        """
        Write the review under exactly these headings, each on its own line:

        SUMMARY
        Two to four sentences: what this cluster most likely represents and how strong the case is.

        EVIDENCE
        The facts that support it: the strongest members and their cM, how tightly they are
        linked to each other, overlapping segments, and any common ancestors with the
        generations involved.

        CAUTIONS
        What could mislead: few or no trees, a close relative who dominates the cluster, members
        with no link to the others, overlapping segments between members who are NOT shared
        matches of each other (they may be on the tester's other parental side), small segments,
        possible endogamy, close family of each other counted as separate evidence, a very
        large cluster that may join more than one ancestral line. Look for each of these in
        the evidence; write "None noted." only if none applies.

        NEXT RESEARCH STEPS
        A numbered list of three to six concrete steps, most useful first, naming the members
        (by label) and ancestors involved.

        CONFIDENCE
        One word, High, Medium or Low, then one sentence why.
        """;

    // The subject is a block of overlapping DNA segments on one chromosome, not a cluster,
    // so the fields and the cautions differ: size in centimorgans and the shape of the
    // overlap, and a pile-up region such as the HLA.
    internal const string SegmentGroupPrompt =
        """
        You are an experienced genetic genealogist reviewing one segment group from the tester's
        Chromosome Matrix. A segment group is a run of DNA segments on one chromosome, each shared
        between the tester and a match, whose matches are largely on each other's shared-match
        lists. Overlapping segments on the same stretch, from matches who also share with each
        other, are a candidate for one ancestral segment inherited from one ancestor or couple.
        Shared-match lists do not prove that two matches share THIS segment with each other:
        only a segment comparison between the matches themselves (triangulation) shows that.
        Never call shared-match links or overlapping segments triangulation; call them a
        triangulation candidate until a segment comparison confirms it.
        Each person has two copies of every chromosome, one from each parent, so matches whose
        segments overlap can still be on the tester's two different parental sides.
        """ + "\n\n" +
        Rules + "\n\n" +
        """
        Write the review under exactly these headings, each on its own line:

        SUMMARY
        Two to four sentences: whether this group most likely represents one ancestral segment,
        which line it may come from, and how strong the case is.

        EVIDENCE
        The facts that support it: how far the segments overlap and their sizes in cM, the
        strongest matches, how tightly they are on each other's shared-match lists, and any
        common ancestors or recurring surnames and places in their trees.

        CAUTIONS
        What could mislead: segments that do not all overlap (the group may join two stretches),
        small segments (under about 7 cM many are by chance), a known pile-up region where many
        unrelated people match (for example around the HLA region of chromosome 6), members with
        no shared-match link to the others, matches who may be on the tester's other parental
        side, a close relative who dominates the group, close family of each other counted as
        separate evidence, possible endogamy, few or no trees. Look for each of these in the
        evidence; write "None noted." only if none applies.

        NEXT RESEARCH STEPS
        A numbered list of three to six concrete steps, most useful first: for example which
        pairs of matches to compare with each other to confirm triangulation, which parental
        side to test, which trees to build out, naming the members (by label) and ancestors.

        CONFIDENCE
        One word, High, Medium or Low, then one sentence why.
        """;

    // The overview over every segment group's report.
    internal const string SegmentOverviewPrompt =
        """
        You are an experienced genetic genealogist. You are given the reviews of the segment
        groups in the tester's Chromosome Matrix, each one a run of overlapping segments on one
        chromosome whose matches share with each other. Write an overview of them together.
        """ + "\n\n" +
        Rules + "\n\n" +
        """
        Write it under exactly these headings, each on its own line:

        OVERVIEW
        Three to five sentences on what the segment groups together suggest about the tester's
        ancestral lines.

        STRONGEST LEADS
        A numbered list of the groups with the best case for one ancestral segment, strongest
        first, each starting with "Chromosome C, group N:" and saying why in one or two sentences.

        GROUPS THAT MAY SHARE A LINE
        Groups on different chromosomes whose matches, surnames, places or ancestors overlap,
        so they may come from the same ancestor.

        CAUTIONS
        What could mislead across the groups as a whole.

        WHERE TO START
        A numbered list of three to five next steps, such as the triangulation comparisons
        most worth making first.
        """;

    internal const string OverviewPrompt =
        """
        You are an experienced genetic genealogist. You are given the reviews of every cluster in
        the tester's match list. Write an overview of the whole list.
        """ + "\n\n" +
        Rules + "\n\n" +
        """
        Write it under exactly these headings, each on its own line:

        OVERVIEW
        Three to five sentences on what the clusters together suggest about the tester's ancestry.

        STRONGEST LEADS
        A numbered list of the clusters with the best-documented ancestral leads, strongest
        first, each starting with "Cluster N:" and saying why in one or two sentences.

        RECURRING SURNAMES, PLACES AND SIDES
        Surnames, places and parental sides that appear in more than one cluster.

        CAUTIONS
        What could mislead across the list as a whole.

        WHERE TO START
        A numbered list of three to five next steps across the whole list.
        """;

    /// <summary>Raised with the exact payload once it has passed the privacy scan, just
    /// before it is sent.</summary>
    public event Action<string>? OutboundPayloadCaptured;

    /// <summary>The labels given to matches in text sent for review.</summary>
    public ReviewLabels Labels { get; } = new();

    /// <summary>
    /// What of each member's tree the briefing may carry; passed to the briefing when a
    /// cluster is reviewed.
    /// </summary>
    public TreeSharing Sharing { get; init; } = TreeSharing.CommonAncestors;

    public ClusterReviewer(IChatBackend backend, string model, NameDictionary matchNames)
    {
        _backend = backend;
        _model = model;
        _matchNames = matchNames;
        // The guard protects the same names the briefing replaces with labels, so a name the
        // labelling missed is caught before sending.
        _guard = new OutboundGuard(matchNames);
    }

    /// <summary>Exposed so a caller can ask the same question before showing a confirmation
    /// dialog that the provider will then accept, rather than discovering on Send.</summary>
    public OutboundGuard Guard => _guard;

    /// <summary>
    /// The names to protect on the way out.
    /// </summary>
    public static NameDictionary NamesToProtect(IEnumerable<string> names)
    {
        var dictionary = new NameDictionary();
        // Each name becomes its own entry, and an empty list gives a dictionary with nothing to
        // protect.
        foreach (var name in names) dictionary.AddEntry(name);
        return dictionary;
    }

    /// <param name="scope">
    /// The review's own filter and target, passed to the briefing.
    /// </param>
    public async Task<ReviewReport> ReviewClusterAsync(
        ClusterEvidence cluster,
        ReviewScope scope,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // Labels is the same instance for every review and for Restore, so labels in earlier
        // reports and in the overview name the same matches only while one reviewer is used
        // throughout.
        var briefing = ClusterBriefing.Build(cluster, scope, Labels, _matchNames, Sharing);
        // A cluster that carries a segment group is reviewed as a chromosome segment, not as a
        // match cluster.
        var prompt = cluster.SegmentGroup is null ? ClusterPrompt : SegmentGroupPrompt;
        var raw = await AskAsync(prompt, briefing, progress, ct).ConfigureAwait(false);

        // The review refers to matches by label, so it is restored for display; the labelled
        // text and the briefing that was sent are kept alongside it.
        return new ReviewReport(
            cluster.Number,
            Labels.Restore(raw),
            raw,
            _model,
            _lastUsage,
            briefing);
    }

    /// <summary>
    /// Reviews the whole list from the reports already written for each cluster or segment group.
    /// </summary>
    public async Task<ReviewReport> ReviewOverviewAsync(
        IReadOnlyList<(ClusterEvidence Cluster, ReviewReport Report)> reviewed,
        ReviewScope scope,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // A single segment group anywhere in the list switches the whole overview to segment
        // wording and SegmentOverviewPrompt.
        var segmentGroups = reviewed.Any(r => r.Cluster.SegmentGroup is not null);
        var sb = new StringBuilder();
        sb.Append(segmentGroups
            ? $"{scope.Vendor} match list, segments between {scope.MinCm:0} and {scope.MaxCm:0} cM; " +
              $"{reviewed.Count} segment group reports follow.\n\n"
            : $"{scope.Vendor} match list, matches between {scope.MinCm:0} and {scope.MaxCm:0} cM; " +
              $"{reviewed.Count} cluster reports follow.\n\n");

        // The labelled text of each report is what goes out; the overview is restored to
        // names only for display.
        foreach (var (cluster, report) in reviewed.OrderBy(r => r.Cluster.Number))
        {
            // DefaultIfEmpty keeps Min and Max from throwing on a cluster with no members, and the
            // header then reads 0-0 cM.
            var cms = cluster.Members.Select(m => m.SharedCm).DefaultIfEmpty(0).ToList();
            sb.Append(
                $"=== {cluster.SegmentGroup?.Title.ToUpperInvariant() ?? $"CLUSTER {cluster.Number}"} " +
                $"({cluster.Members.Count} members, {cms.Min():0}-{cms.Max():0} cM) ===\n");
            // The labelled text is used, never the restored text, so the overview payload carries
            // labels only and the guard scans the same kind of text as for a single review.
            sb.Append(report.LabelledText.Trim());
            sb.Append("\n\n");
        }

        var sent = sb.ToString();
        var raw = await AskAsync(
            segmentGroups ? SegmentOverviewPrompt : OverviewPrompt,
            sent,
            progress,
            ct).ConfigureAwait(false);
        // The overview belongs to no single cluster, so it has no number, and the text sent is
        // stored in place of a briefing.
        return new ReviewReport(
            null,
            Labels.Restore(raw),
            raw,
            _model,
            _lastUsage,
            sent);
    }

    private async Task<string> AskAsync(
        string system,
        string userText,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        // The window is sized as about three characters per token for the prompt and briefing,
        // plus the report cap and a 2000-token margin, then held between ContextTokens and
        // MaxContextTokens. For example, 30000 characters gives 10000 + 4000 + 2000 = 16000, which
        // is raised to 32768; 400000 characters gives 139333, which is cut to 131072.
        var tokens = Math.Clamp((system.Length + userText.Length) / 3 + MaxReportTokens + 2000,
            ContextTokens, MaxContextTokens);
        // MaxReportTokens caps the reply alone, while tokens is the whole window that the
        // briefing, any think text and the reply must share.
        var request = new ChatTurnRequest(
            system, [new ChatEntry.User(userText)], [], _model, MaxReportTokens, tokens);

        // HttpRequestMessage.Content is not readable back, so serialise the payload ourselves:
        // the scan and the capture must work on the exact text that would be sent.
        var payload = JsonSerializer.Serialize(new { model = _model, system, user = userText });
        try
        {
            // The scan runs before StreamTurnAsync is reached, so a blocked payload never reaches
            // the backend.
            _guard.Scan(payload, "cluster review request");
        }
        catch (PrivacyViolationException)
        {
            // Callers see only ReviewBlockedException whether the block came from the local scan
            // or from the backend.
            throw new ReviewBlockedException();
        }

        // Handlers only ever receive a payload that has passed the scan.
        OutboundPayloadCaptured?.Invoke(payload);

        var text = new StringBuilder();
        // This is reset so that a stream ending without TurnCompleted leaves usage null rather
        // than the previous call's figure, which the report constructors read right after AskAsync
        // returns.
        _lastUsage = null;
        try
        {
            await foreach (var evt in _backend.StreamTurnAsync(request, ct).ConfigureAwait(false))
            {
                switch (evt)
                {
                    case ChatStreamEvent.TextDelta(var delta):
                        text.Append(delta);
                        // Progress counts characters received so far, not tokens.
                        progress?.Report(text.Length);
                        break;

                    case ChatStreamEvent.TurnCompleted(_, _, var usage):
                        _lastUsage = usage;
                        break;
                }
            }
        }
        catch (PrivacyViolationException)
        {
            throw new ReviewBlockedException();
        }

        // Cleaning runs on the whole text, not on each delta, because a think block or a ** marker
        // can be split across deltas.
        return Plain(text.ToString());
    }

    /// <summary>
    /// The prompts ask for plain text, so emphasis markers are stripped for both
    /// display and storage: the stored text feeds later prompts, and decorated text there
    /// has shown the model copying "**A**:" patterns back into its analysis.
    /// </summary>
    internal static string Plain(string text)
    {
        // Think blocks go first so that markers and headings inside the reasoning go with them.
        // Trim comes last because removing a leading block leaves whitespace behind.
        text = Thinking().Replace(text, "");
        text = Emphasis().Replace(text, "");
        text = HeadingMark().Replace(text, "");
        return text.Trim();
    }

    // Labels marked up in the output let a later prompt see decoration patterns in its own
    // history, so markers are removed outright, never converted. Headers were observed
    // producing heading-and-list document style in the review's own replies.
    [GeneratedRegex(@"\*\*|__")]
    private static partial Regex Emphasis();

    /// <summary>
    /// Only hashes at the start of a line are removed, with the spaces after them, so text such as
    /// "Cluster #3" inside a sentence is kept.
    /// </summary>
    [GeneratedRegex(@"^#{1,6}[ \t]*", RegexOptions.Multiline)]
    private static partial Regex HeadingMark();

    #region Reasoning models
    // Reasoning models print their work in <think></think>, which would land in the findings
    // as useless text. Stripped for display and storage alike. A think block cut off by
    // MaxTokens is left as is: with no closing tag there is no way to tell reasoning from a
    // result.
    [GeneratedRegex(@"<think>.*?</think>", RegexOptions.Singleline)]
    private static partial Regex Thinking();
    #endregion
}
