/*
 * Runs a privacy-guarded chat loop over a shared session: user text is scrubbed unless the policy
 * mode is real names, then appended to a history that persists across calls. Each round builds a
 * request from that history, serialises it to a canonical JSON string, scans it with the session
 * guard and only then streams from the backend. Streamed text passes through a de-anonymising
 * rewriter before being yielded. Tool calls requested by the model are executed, their results
 * added to history, and the loop repeats until the model stops asking for tools or the round cap
 * is hit.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using QUAROTRO.Core.Privacy;
using QUAROTRO.Core.Session;

namespace QUAROTRO.Core.Ai;

/// <summary>
/// Stateful chat session. Emits session events and a rewritten assistant stream so the UI can de-anonymise specific
/// entities without breaking streaming responsiveness.
/// </summary>
public sealed class ChatSession
{
    private QuarotroSession _session;
    private IChatBackend _backend;
    private readonly List<ChatEntry> _history;
    private readonly string _systemPrompt;
    /// <summary>
    /// Caps model round trips per SendAsync call so a model that keeps requesting tools cannot loop
    /// indefinitely.
    /// </summary>
    private const int MaxToolIterations = 15;

    public string Model { get; }

    /// <summary>
    /// Receives the canonical JSON of each request, only after it has passed the guard scan.
    /// </summary>
    public event Action<string>? OutboundPayloadCaptured;

    public ChatSession(QuarotroSession session, IChatBackend backend, string? model = null)
    {
        _session = session;
        _backend = backend;
        _history = new List<ChatEntry>();
        // Built once from the policy at construction, so later policy changes do not alter the
        // prompt of an existing session.
        _systemPrompt = SystemPromptBuilder.Build(_session.Policy);
        Model = model ?? _backend.DefaultModel;
    }

    public IReadOnlyList<ChatEntry> History => _history;

    public async IAsyncEnumerable<SessionEvent> SendAsync(string userText, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        (var scrubbedUserText, IReadOnlyList<Anonymize.ScrubSubstitution> scrubSubs) = _session.Policy.Mode == Anonymize.AnonymizationMode.RealNames
            ? (userText, Array.Empty<Anonymize.ScrubSubstitution>())
            : _session.Scrubber.Scrub(userText);
        if (scrubSubs.Count > 0)
        {
            yield return new SessionEvent.InputScrubbed(scrubSubs);
        }

        // History keeps the scrubbed text, so later requests never carry the raw input.
        _history.Add(new ChatEntry.User(scrubbedUserText));

        var tools = _session.Tools.Available;
        TokenUsage? usage = null;
        string stopReason = "end_turn";
        int iteration = 0;

        // If all 15 rounds end in tool use, the loop exits with the last stop reason, typically a
        // tool-use value, and Completed reports that.
        while (iteration < MaxToolIterations)
        {
            var request = new ChatTurnRequest(_systemPrompt, _history, tools, Model, 16000);
            string canonical = CanonicalPayload(request);

            // C# forbids yield return inside a catch block, so the failure is captured here and
            // yielded after the try.
            SessionEvent.Failed? scanFailure = null;
            try { _session.Guard.Scan(canonical, "chat request payload"); }
            catch (PrivacyViolationException ex) { scanFailure = new SessionEvent.Failed(ex.Message); }
            if (scanFailure is not null) { yield return scanFailure; yield break; }

            OutboundPayloadCaptured?.Invoke(canonical);

            // A fresh rewriter per round keeps buffered partial text from leaking into the next
            // turn's stream.
            var rewriter = _session.Deanonymizer.CreateStreamRewriter();
            var pendingToolCalls = new List<ChatStreamEvent.ToolCallRequested>();
            var assistantBlocks = Array.Empty<ChatBlock>() as IReadOnlyList<ChatBlock>;

            await foreach (var ev in _backend.StreamTurnAsync(request, ct).ConfigureAwait(false))
            {
                switch (ev)
                {
                    case ChatStreamEvent.TextDelta(var t):
                        var emitted = rewriter.Push(t);
                        if (emitted.Length > 0)
                        {
                            yield return new SessionEvent.AssistantText(emitted);
                        }
                        break;
                    case ChatStreamEvent.ToolCallRequested tc:
                        pendingToolCalls.Add(tc);
                        break;
                    case ChatStreamEvent.TurnCompleted(var reason, var blocks, var u):
                        stopReason = reason;
                        assistantBlocks = blocks;
                        // Keeps the most recent non-null usage instead of summing. If round one
                        // reports usage and round two reports none, round one's value survives.
                        usage = u ?? usage;
                        break;
                }
            }

            // Emits any text the rewriter held back while waiting to see whether it completed an
            // entity.
            string flushed = rewriter.Flush();
            if (flushed.Length > 0)
            {
                yield return new SessionEvent.AssistantText(flushed);
            }

            // Built from the backend's final Text blocks, which do not pass through the rewriter
            // used for the streamed deltas.
            string finalContent = string.Concat(assistantBlocks.OfType<ChatBlock.Text>().Select(t => t.Content));
            if (finalContent.Length > 0)
            {
                yield return new SessionEvent.AssistantMessageComplete(finalContent);
            }

            _history.Add(new ChatEntry.Assistant(assistantBlocks));

            // Any collected tool calls are dropped when the stop reason is neither "tool_use" nor
            // "tool_calls".
            if (pendingToolCalls.Count == 0 || (stopReason != "tool_use" && stopReason != "tool_calls"))
            {
                break;
            }

            var toolResults = new List<ToolResult>();
            foreach (var call in pendingToolCalls)
            {
                yield return new SessionEvent.ToolCall(call.Name, JsonSerializer.Serialize(call.Arguments));
                string resultJson = await _session.Tools.ExecuteAsync(call.Name, call.Arguments, ct).ConfigureAwait(false);
                toolResults.Add(new ToolResult(call.Id, call.Name, resultJson));
                yield return new SessionEvent.ToolCallResult(call.Name, resultJson);
            }

            _history.Add(new ChatEntry.ToolResults(toolResults));
            iteration++;
        }

        yield return new SessionEvent.Completed(stopReason, usage);
    }

    /// <summary>
    /// Produces the string used only for the guard scan and the capture event; the backend receives
    /// the request object itself. Entries or blocks of unrecognised types serialise as role or type
    /// "unknown". Tool results are keyed by tool name, not call id.
    /// </summary>
    private static string CanonicalPayload(ChatTurnRequest request)
    {
        var parts = request.History.Select(entry => entry switch
        {
            ChatEntry.User u => (object)new { role = "user", content = u.Content },
            ChatEntry.Assistant a => new
            {
                role = "assistant",
                content = (object)a.Blocks.Select(b => b switch
                {
                    ChatBlock.Text t => (object)new { type = "text", content = t.Content },
                    ChatBlock.ToolUse tu => new { type = "tool_use", name = tu.Name, arguments = (object)tu.Arguments },
                    _ => new { type = "unknown" }
                })
            },
            ChatEntry.ToolResults tr => new
            {
                role = "tool",
                content = (object)tr.Results.Select(x => new { name = x.ToolName, result = x.ResultJson })
            },
            _ => new { role = "unknown", content = "" }
        });
        var payload = new { model = request.Model, system = request.SystemPrompt, tools = request.Tools.Select(t => new { name = t.Name, description = t.Description, input_schema = (object)t.InputSchema }), messages = parts };
        return JsonSerializer.Serialize(payload);
    }
}
