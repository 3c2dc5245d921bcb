namespace QUAROTRO.Core.Ai;

/// <summary>
/// A single message in a conversation history.
/// </summary>
public abstract record ChatEntry
{
    public sealed record User(string Content) : ChatEntry;
    /// <summary>
    /// One reply may mix text and tool requests.
    /// </summary>
    public sealed record Assistant(IReadOnlyList<ChatBlock> Blocks) : ChatEntry;
    /// <summary>
    /// Each result pairs with a ToolUse block through ToolUseId.
    /// </summary>
    public sealed record ToolResults(IReadOnlyList<ToolResult> Results) : ChatEntry;
}

/// <summary>
/// Result of a tool dispatch, matched back to the model's <see cref="ChatBlock.ToolUse"/> by id.
/// </summary>
public sealed record ToolResult(string ToolUseId, string ToolName, string ResultJson);
