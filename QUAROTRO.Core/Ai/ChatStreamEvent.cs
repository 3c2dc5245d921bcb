using System.Collections.Generic;
using System.Text.Json;

namespace QUAROTRO.Core.Ai;

/// <summary>
/// Events emitted by <see cref="IChatBackend.StreamTurnAsync"/> via its
/// streaming <c>IAsyncEnumerable&lt;ChatStreamEvent&gt;</c> return. Callers that
/// want live progress (e.g. <see cref="ChatSession"/>) iterate the turn with
/// <c>await foreach</c> and pattern-match on the concrete type; callers that
/// only want the final result discard the stream and rely on the terminal
/// <see cref="TurnCompleted"/> event.
/// </summary>
public abstract record ChatStreamEvent
{
    /// <summary>
    /// Streamed text delta from the model. Fired for every token the model emits;
    /// the chat panel renders these into the assistant bubble as they arrive so
    /// users see live typing rather than a 5–15s blank wait.
    /// </summary>
    public sealed record TextDelta(string Text) : ChatStreamEvent;

    /// <summary>
    /// The model just emitted a tool_use block. The loop will dispatch this
    /// through <see cref="Tools.ToolRegistry.ExecuteAsync"/> and feed the
    /// result back on the next round-trip; this event fires before dispatch so
    /// callers can show "calling get_matches…" progress.
    /// </summary>
    public sealed record ToolCallRequested(string Id, string Name, JsonElement Arguments)
        : ChatStreamEvent;

    /// <summary>
    /// One model round-trip completed. Emitted exactly once per
    /// <see cref="IChatBackend.StreamTurnAsync"/> call, immediately before
    /// the stream closes. Carries the final stop_reason + assistant blocks +
    /// usage so callers that only listened for live deltas can still finish the
    /// turn without buffering the entire stream themselves.
    /// </summary>
    public sealed record TurnCompleted(
        string StopReason,
        IReadOnlyList<ChatBlock> AssistantBlocks,
        TokenUsage Usage) : ChatStreamEvent;
}
