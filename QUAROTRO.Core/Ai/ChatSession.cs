using System.Runtime.CompilerServices;
using System.Text.Json;
using QUAROTRO.Core.Anonymize;
using static QUAROTRO.Core.Anonymize.Deanonymizer;
using QUAROTRO.Core.Tools;

namespace QUAROTRO.Core.Ai;

/// <summary>
/// A conversation: drives the backend in a tool loop, emitting <see cref="SessionEvent"/>s.
/// Anonymization is enforced end to end: input is scrubbed before it reaches the model, the
/// canonical outbound payload is scanned per request, and streamed text is de-anonymized
/// before it reaches the caller.
/// </summary>
public sealed class ChatSession
{
    private const int MaxToolIterations = 15;

    private readonly QuarotroSession _session;
    private readonly IChatBackend _backend;
    private readonly List<ChatEntry> _history = [];
    private readonly string _systemPrompt;

    public ChatSession(QuarotroSession session, IChatBackend backend, string? model = null)
    {
        _session = session;
        _backend = backend;
        _systemPrompt = SystemPromptBuilder.Build(_session.Policy, _session.Store);
        Model = model ?? _backend.DefaultModel;
    }

    public string Model { get; }
    public IReadOnlyList<ChatEntry> History => _history;

    /// <summary>Receives the canonical payload string of each request after it passed the privacy scan.</summary>
    public event Action<string>? OutboundPayloadCaptured;

    public IAsyncEnumerable<SessionEvent> SendAsync(string userText, CancellationToken ct = default) =>
        SendAsync(userText, mentions: null, ct);

    /// <summary>
    /// Sends one user turn. <paramref name="mentions"/> are explicit, user-flagged spans of
    /// <paramref name="userText"/> that are handed to the scrubber along with the text.
    /// </summary>
    public async IAsyncEnumerable<SessionEvent> SendAsync(
        string userText,
        IReadOnlyList<NameMention>? mentions,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        string scrubbed;
        // Scrubbing is skipped here, but the guard scan below still runs on every request.
        if (_session.Policy.Mode == AnonymizationMode.RealNames)
        {
            scrubbed = userText;
        }
        else
        {
            (scrubbed, var substitutions) = _session.Scrubber.Scrub(userText, mentions);
            if (substitutions.Count > 0)
                yield return new SessionEvent.InputScrubbed(substitutions);
        }

        // The rollback removes everything from this mark on. That covers the user entry and any
        // assistant or tool entries that earlier rounds of this turn added. It runs when the turn
        // is blocked, and in the finally below when it is cancelled or throws before completing.
        var historyMark = _history.Count;
        var turnCompleted = false;
        _history.Add(new ChatEntry.User(scrubbed));

        var tools = _session.Tools.Available;
        TokenUsage? lastUsage = null;
        // This stays the reported reason if the backend never sends TurnCompleted.
        var stopReason = "end_turn";

        // After 15 rounds the loop ends even if tools are still requested. Completed then carries
        // the last reason, for example "tool_use".
        try
        {
            for (var iteration = 0; iteration < MaxToolIterations; iteration++)
            {
                ct.ThrowIfCancellationRequested();

                var request = new ChatTurnRequest(_systemPrompt, _history, tools, Model);
                // The payload is built from the same request object that is streamed below, so the
                // scan covers exactly what this round sends: system prompt, tool schemas and full
                // history.
                var canonical = CanonicalPayload(request);
                // A yield return is not allowed inside a catch clause, so the failure is kept here and
                // yielded after the try block.
                SessionEvent.Failed? blocked = null;
                try
                {
                    _session.Guard.Scan(canonical, "chat request payload");
                }
                catch (Privacy.PrivacyViolationException blockingException)
                {
                    blocked = new SessionEvent.Failed(blockingException.Message);
                }
                if (blocked is not null)
                {
                    // Roll back the turn so the blocked request does not stay in the history.
                    _history.RemoveRange(historyMark, _history.Count - historyMark);
                    yield return blocked;
                    yield break;
                }
                // This is raised only after the scan passed, so subscribers never receive a blocked
                // payload.
                OutboundPayloadCaptured?.Invoke(canonical);

                // A fresh rewriter is made per request. Push can return an empty string while it holds
                // text back, and Flush releases whatever is left once the stream ends.
                var rewriter = _session.Deanonymizer.CreateStreamRewriter();
                var requestedTools = new List<ChatStreamEvent.ToolCallRequested>();
                IReadOnlyList<ChatBlock> finalBlocks = [];
                await foreach (var streamEvent in _backend.StreamTurnAsync(request, ct).ConfigureAwait(false))
                {
                    switch (streamEvent)
                    {
                        case ChatStreamEvent.TextDelta(var delta):
                            var emitted = rewriter.Push(delta);
                            if (emitted.Length > 0)
                                yield return new SessionEvent.AssistantText(emitted);
                            break;
                        case ChatStreamEvent.ToolCallRequested requested:
                            requestedTools.Add(requested);
                            break;
                        case ChatStreamEvent.TurnCompleted(var reason, var blocks, var usage):
                            stopReason = reason;
                            finalBlocks = blocks;
                            // A completion without usage keeps the figures from an earlier round.
                            lastUsage = usage ?? lastUsage;
                            break;
                    }
                }

                var tail = rewriter.Flush();
                if (tail.Length > 0)
                    yield return new SessionEvent.AssistantText(tail);

                var assistantText = string.Concat(finalBlocks.OfType<ChatBlock.Text>().Select(t => t.Content));
                if (assistantText.Length > 0)
                    yield return new SessionEvent.AssistantMessageComplete(assistantText);

                // This is added even when it has no text, so the tool results that follow come after
                // the assistant's tool_use blocks.
                _history.Add(new ChatEntry.Assistant(finalBlocks));

                // Keep looping only while the model asked for tools AND there is remaining budget.
                if (requestedTools.Count == 0 ||
                    stopReason is not ("tool_use" or "tool_calls"))
                    break;

                var results = new List<ToolResult>();
                foreach (var call in requestedTools)
                {
                    yield return new SessionEvent.ToolCall(call.Name, JsonSerializer.Serialize(call.Arguments));
                    var resultJson = await _session.Tools.ExecuteAsync(call.Name, call.Arguments, ct).ConfigureAwait(false);
                    results.Add(new ToolResult(call.Id, call.Name, resultJson));
                    yield return new SessionEvent.ToolCallResult(call.Name, resultJson);
                }

                // Tool output enters the history unscrubbed, but the next round's payload scan still
                // sees it.
                _history.Add(new ChatEntry.ToolResults(results));
            }
            turnCompleted = true;
        }
        finally
        {
            // A turn left unfinished would leave tool requests without results in the history.
            if (!turnCompleted)
                _history.RemoveRange(historyMark, _history.Count - historyMark);
        }

        yield return new SessionEvent.Completed(stopReason, lastUsage);
    }

    private static string CanonicalPayload(ChatTurnRequest request) => JsonSerializer.Serialize(new
    {
        model = request.Model,
        system = request.SystemPrompt,
        tools = request.Tools.Select(t => new { t.Name, t.Description, t.InputSchema }),
        history = request.History.Select(entry => entry switch
        {
            ChatEntry.User user => (object)new { role = "user", content = user.Content },
            ChatEntry.Assistant assistant => new
            {
                role = "assistant",
                content = assistant.Blocks.Select(b => b switch
                {
                    ChatBlock.Text text => (object)new { type = "text", text = text.Content },
                    ChatBlock.ToolUse use => new { type = "tool_use", name = use.Name, input = use.Arguments },
                    _ => new { type = "unknown" },
                }),
            },
            ChatEntry.ToolResults results => new
            {
                role = "tool",
                content = results.Results.Select(r => new { r.ToolName, content = r.ResultJson }),
            },
            _ => new { role = "unknown", content = "" },
        }),
    });
}
