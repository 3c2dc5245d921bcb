using System.Text.Json;

namespace QUAROTRO.Core.Ai;

/// <summary>
/// A block within an assistant message — either text or a tool invocation request.
/// </summary>
public abstract record ChatBlock
{
    public sealed record Text(string Content) : ChatBlock;
    /// <summary>
    /// ToolResult.ToolUseId must equal this Id to pair the result.
    /// </summary>
    public sealed record ToolUse(string Id, string Name, JsonElement Arguments) : ChatBlock;
}
