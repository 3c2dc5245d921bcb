/*
 * Drives ChatSession end to end against server-backed and scripted backends, and checks the rules
 * its loop keeps. Tool requests are run and their results sent back, and outbound payloads carry
 * tokens instead of real names. Tokens split across streamed chunks are held until they are whole,
 * failed or cancelled turns leave no history, and the tool loop is capped. Each test opens the
 * gdat sample, builds a ChatSession over one backend and collects every SessionEvent through
 * SendAsync. Most of the assertions then read the event kinds, with Completed or Failed expected
 * as the final event.
 */
using System.Text.Json;
using QUAROTRO.Core;
using QUAROTRO.Core.Ai;
using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Tests;

/// <summary>The chat loop through both backends and the rules it keeps.</summary>
public class ChatTests
{
    /// <summary>
    /// Drains the async stream into a list so assertions can index events, including the final one;
    /// an exception thrown by the stream reaches the caller instead of becoming an event.
    /// </summary>
    private static async Task<List<SessionEvent>> SendAsync(ChatSession chat, string text, IReadOnlyList<NameMention>? mentions = null)
    {
        var events = new List<SessionEvent>();
        await foreach (var e in chat.SendAsync(text, mentions)) events.Add(e);
        return events;
    }

    /// <summary>
    /// Joins the user-facing text pieces in stream order, after tokens have been turned back into
    /// names, unlike AssistantMessageComplete.RawText.
    /// </summary>
    private static string Answer(IEnumerable<SessionEvent> events) =>
        string.Concat(events.OfType<SessionEvent.AssistantText>().Select(t => t.Text));

    [Theory]
    [InlineData("ollama")]
    [InlineData("anthropic")]
    public async Task ChatRunsTheRequestedToolAndAnswersWithRealNames(string provider)
    {
        using var server = StandIn.Start();
        await using var session = await Samples.OpenAsync("gdat");
        // Set before either backend is built and never reset here, so it stays set for the rest of
        // the test process.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", server.BaseUrl.ToString().TrimEnd('/'));
        IChatBackend backend = provider == "ollama"
            ? new OllamaBackend(session.Guard, server.BaseUrl.ToString())
            : new AnthropicBackend("stand-in-key");
        // Takes the first listed model, so the backend must list at least one or the indexer
        // throws.
        var chat = new ChatSession(session, backend, (await backend.ListModelsAsync())[0].Id);
        var payloads = new List<string>();
        // Every payload handed to the backend is collected; one tool round means two, one before
        // the tool call and one carrying its result.
        chat.OutboundPayloadCaptured += payloads.Add;

        var events = await SendAsync(chat, "How many matches has each kit? list_profiles");

        var call = Assert.Single(events.OfType<SessionEvent.ToolCall>());
        Assert.Equal("list_profiles", call.Name);
        var result = Assert.Single(events.OfType<SessionEvent.ToolCallResult>()).ResultJson;
        Assert.Contains("\"matches\":8", result);
        Assert.Contains("Helga Marsh", Answer(events));
        // The raw assistant message still holds profile tokens while Answer shows the real name,
        // so names are restored only on the way to the user.
        Assert.Contains("[P", Assert.Single(events.OfType<SessionEvent.AssistantMessageComplete>()).RawText);
        var done = Assert.IsType<SessionEvent.Completed>(events[^1]);
        Assert.Equal("end_turn", done.StopReason);
        Assert.True(done.Usage.InputTokens > 0 && done.Usage.OutputTokens > 0);
        Assert.Equal(2, payloads.Count);
        // Neither payload may contain the real surname, including the one that carries the tool
        // result.
        Assert.All(payloads, p => Assert.DoesNotContain("Marsh", p));
    }

    [Fact]
    public async Task ATokenSplitAcrossChunksIsHeldUntilItCanBeRestored()
    {
        await using var session = await Samples.OpenAsync("gdat");
        var token = session.Anonymizer.PersonToken(1);
        // The token arrives cut after its second character, then the rest with more text, then a
        // trailing fragment that opens like a token but never closes.
        var backend = new ScriptedBackend(_ => ScriptedBackend.Says("Ask ", token[..2], token[2..] + " now", " or [M9"));
        var events = await SendAsync(new ChatSession(session, backend), "hello");

        var pieces = events.OfType<SessionEvent.AssistantText>().Select(t => t.Text).ToList();
        // The split token is replaced by its name, and the unclosed fragment is passed through
        // unchanged once the stream ends.
        Assert.Equal("Ask Helga Marsh now or [M9", string.Concat(pieces));
        // No emitted piece may show a half token, so the split piece was held back rather than
        // sent half-written.
        Assert.DoesNotContain(pieces, p => p.Contains("[M") && !p.Contains("[M9"));
    }

    [Fact]
    public async Task ABlockedOrCancelledTurnIsRolledBack()
    {
        await using var session = await Samples.OpenAsync("gdat");
        var backend = new ScriptedBackend(_ => ScriptedBackend.Says("never"));
        var chat = new ChatSession(session, backend);
        var sent = 0;
        chat.OutboundPayloadCaptured += _ => sent++;

        var events = await SendAsync(chat, "Write to bquince@example.org for me");

        // A blocked turn ends in Failed quoting the blocked text, adds nothing to History and
        // never reaches the backend or the payload hook.
        Assert.Contains("bquince@example.org", Assert.IsType<SessionEvent.Failed>(events[^1]).Message);
        Assert.Empty(chat.History);
        Assert.Empty(backend.Requests);
        Assert.Equal(0, sent);

        // Cancelled while its tool runs: no tool request is left in the history without its result.
        var args = JsonDocument.Parse("{}").RootElement;
        // Every reply asks for one list_profiles call and stops with tool_use, so the loop keeps
        // calling tools until something stops it.
        var toolChat = new ChatSession(session, new ScriptedBackend(_ =>
        [
            new ChatStreamEvent.ToolCallRequested("call_0", "list_profiles", args),
            new ChatStreamEvent.TurnCompleted("tool_use", [new ChatBlock.ToolUse("call_0", "list_profiles", args)], new TokenUsage(1, 1)),
        ]));
        using var cts = new CancellationTokenSource();
        // Cancelling on the ToolCall event lands while the tool runs; the stream must throw and
        // History must be rolled back to empty.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            await foreach (var e in toolChat.SendAsync("Who is in here?", null, cts.Token))
                if (e is SessionEvent.ToolCall) cts.Cancel();
        });
        Assert.Empty(toolChat.History);
    }

    [Fact]
    public async Task TheToolLoopStopsAfterFifteenRounds()
    {
        await using var session = await Samples.OpenAsync("gdat");
        var args = JsonDocument.Parse("{}").RootElement;
        // Every reply requests another tool call, so only the loop's own cap can end the turn.
        var backend = new ScriptedBackend(_ =>
        [
            new ChatStreamEvent.ToolCallRequested("call_0", "list_profiles", args),
            new ChatStreamEvent.TurnCompleted("tool_use", [new ChatBlock.ToolUse("call_0", "list_profiles", args)], new TokenUsage(1, 1)),
        ]);

        var events = await SendAsync(new ChatSession(session, backend), "loop");

        // Fifteen calls and fifteen requests: the fifteenth call runs but no sixteenth request is
        // made, and the turn still ends in Completed with the last stop reason.
        Assert.Equal(15, events.OfType<SessionEvent.ToolCall>().Count());
        Assert.Equal(15, backend.Requests.Count);
        Assert.Equal("tool_use", Assert.IsType<SessionEvent.Completed>(events[^1]).StopReason);
    }

    [Fact]
    public async Task NamePickerSuggestsPicksNumbersAndSendsTokens()
    {
        await using var session = await Samples.OpenAsync("gdat");
        // A partial surname returns both kit matches and tree people; the first suggestion is a
        // kit match whose Detail gives cM and vendor.
        var suggestions = await session.Picker.SuggestAsync("Quin");

        var bart = suggestions[0];
        Assert.Equal(("Bartholomew Quince", "210.5 cM · FTDNA", "@Bartholomew Quince (FTDNA)"), (bart.Name, bart.Detail, bart.MentionText));
        var josiah = suggestions.Single(s => s.IsTreePerson && s.Name == "Josiah Quince");
        Assert.Equal("b. 1820 · in 2 trees", josiah.Detail);

        // Picking yields the Anonymizer's own token: kit matches by person id, tree people by name
        // and birth year.
        var picked = session.Picker.Pick(bart);
        Assert.Equal(session.Anonymizer.PersonToken(3), picked.Token);
        var ancestor = session.Picker.Pick(josiah);
        Assert.Equal(session.Anonymizer.TreePersonToken("Josiah Quince", 1820), ancestor.Token);
        // Distinct keeps a mention whose token is already present, but adds a counter to the text
        // when a different token already shows the same text.
        var twin = NamePicker.Distinct(ancestor with { Token = "[A999]" }, [ancestor]);
        Assert.Equal("@Josiah Quince (b. 1820 2)", twin.Text);
        Assert.Same(ancestor, NamePicker.Distinct(ancestor, [ancestor]));

        var backend = new ScriptedBackend(_ => ScriptedBackend.Says("ok"));
        // Mention texts in the message are swapped for their tokens before the user entry is
        // stored and sent, as the first request's history shows.
        await SendAsync(new ChatSession(session, backend), $"Is {ancestor.Text} in {picked.Text}'s tree?", [picked, ancestor]);
        var sent = Assert.IsType<ChatEntry.User>(backend.Requests[0].History[0]).Content;
        Assert.Equal($"Is {ancestor.Token} in {picked.Token}'s tree?", sent);
    }
}
