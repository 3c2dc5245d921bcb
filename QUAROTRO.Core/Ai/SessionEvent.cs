/*
 * Nested sealed records describe each kind of session event: assistant text, scrubbed input, tool
 * calls and results, completion with token usage, and failure.
 */
using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Core.Ai;

public abstract record SessionEvent
{
    public sealed record AssistantText(string Text) : SessionEvent;

    /// <summary>
    /// Lists the substitutions made when input was scrubbed.
    /// </summary>
    public sealed record InputScrubbed(IReadOnlyList<ScrubSubstitution> Substitutions) : SessionEvent;

    public sealed record AssistantMessageComplete(string RawText) : SessionEvent;

    public sealed record ToolCall(string Name, string ArgumentsJson) : SessionEvent;

    public sealed record ToolCallResult(string Name, string ResultJson) : SessionEvent;

    public sealed record Completed(string StopReason, TokenUsage Usage) : SessionEvent;

    public sealed record Failed(string Message) : SessionEvent;
}
