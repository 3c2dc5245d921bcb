using QUAROTRO.Core.Tools;

namespace QUAROTRO.Core.Ai;

/// <summary>
/// One turn's worth of input. The provider doesn't own conversation state — it's just
/// reading this and asking the model.
///
/// `Tools` is the model-facing surface. The provider converts it to whatever wire shape
/// the model wants (for now, function-calling tools).
/// </summary>
public sealed record ChatTurnRequest(
    string SystemPrompt,
    IReadOnlyList<ChatEntry> History,
    IReadOnlyList<ToolDefinition> Tools,
    string Model,
    int MaxTokens = 16000,
    int? ContextTokens = null
);
