using System.Text.Json;

namespace QUAROTRO.Core.Tools;

/// <summary>
/// Describes a single callable tool exposed to the Anthropic model.
/// </summary>
/// <param name="Name">The tool name as it appears in the Anthropic <c>tools[]</c> array.
/// Must be a valid identifier (letters, digits, underscores).</param>
/// <param name="Description">Natural-language description the model uses to decide when to call this tool.</param>
/// <param name="InputSchema">JSON Schema (object) describing the tool's required and optional input arguments.</param>
/// <param name="Handler">
/// Async delegate that executes the tool. Receives the per-request <see cref="ToolContext"/>,
/// the raw tool input (as <see cref="JsonElement"/>), and a cancellation token.
/// Returns a serialisable result object that will be forwarded back to the model.
/// </param>
/// <param name="LocalOnly">
/// When <c>true</c> the tool must only be surfaced for local-LLM dispatch and omitted
/// from hosted-Anthropic requests, even when cloud fallback is enabled.
/// </param>
/// <param name="RequiresAncestorHubs">Offered only where the store has ancestor hubs.</param>
/// <param name="SendsNotes">The result carries the user's free-text notes.</param>
public sealed record ToolDefinition(
    string Name,
    string Description,
    JsonElement InputSchema,
    Func<ToolContext, JsonElement, CancellationToken, Task<object>> Handler,
    bool LocalOnly = false,
    bool RequiresAncestorHubs = false,
    bool SendsNotes = false);
