using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QUAROTRO.Core.Ai;

/// <summary>
/// Provider-agnostic chat backend: Anthropic, Ollama, LM Studio, Foundry,
/// Vertex AI, and OpenAI-compatible hosts (Azure OpenAI, vLLM, ...) all
/// implement this.
/// </summary>
public interface IChatBackend
{
    /// <summary>Provider name, e.g. "Anthropic", "Ollama".</summary>
    string Name { get; }

    /// <summary>
    /// True for loopback / on-premises endpoints (Ollama, LM Studio, Foundry).
    /// Hosted providers are always false.
    /// </summary>
    bool IsLocalEndpoint { get; }

    /// <summary>
    /// Provider-specific model identifier; it only has meaning for this backend's Name, so don't
    /// carry it across to another provider.
    /// </summary>
    string DefaultModel { get; }

    /// <summary>
    /// Asks the provider which models it offers, so a caller can check or replace DefaultModel; it
    /// is cancellable because the lookup may go over the network.
    /// </summary>
    Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct = default);

    /// <summary>
    /// One assistant turn, streamed. The final yielded event is always
    /// <see cref="ChatStreamEvent.TurnCompleted"/>; a failed turn throws instead.
    /// A cancelled turn yields no final event — the consumer just stops iterating.
    /// </summary>
    IAsyncEnumerable<ChatStreamEvent> StreamTurnAsync(
        ChatTurnRequest request, CancellationToken ct = default);
}
