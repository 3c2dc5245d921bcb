/*
 * Abstracts a chat service: reports name, locality and default model, lists models, and streams
 * one turn as events.
 */
using QUAROTRO.Core.Tools;

namespace QUAROTRO.Core.Ai;

public interface IChatBackend
{
    string Name { get; }
    bool IsLocalEndpoint { get; }
    string DefaultModel { get; }
    Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct = default);
    IAsyncEnumerable<ChatStreamEvent> StreamTurnAsync(ChatTurnRequest request, CancellationToken ct = default);
}
