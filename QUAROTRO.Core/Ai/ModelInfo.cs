namespace QUAROTRO.Core.Ai;

/// <param name="Id">Model identifier.</param>
/// <param name="DisplayName">Human-readable label.</param>
public sealed record ModelInfo(string Id, string? DisplayName = null);
