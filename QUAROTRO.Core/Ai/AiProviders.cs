namespace QUAROTRO.Core.Ai;

/// <summary>A model provider the app has a backend for.</summary>
/// <param name="Key">Settings key, e.g. "anthropic".</param>
/// <param name="KeyEnvVar">Environment variable that holds its API key; null when it needs none.</param>
/// <param name="BaseUrl">Its published endpoint.</param>
public sealed record AiProvider(string Key, string DisplayName, string? KeyEnvVar, string? BaseUrl)
{
    /// <summary>What a provider box shows.</summary>
    public override string ToString() => DisplayName;
}

public static class AiProviders
{
    public static IReadOnlyList<AiProvider> All { get; } =
    [
        new("anthropic", "Anthropic", "ANTHROPIC_API_KEY", "https://api.anthropic.com"),
        new("ollama", "Ollama", null, "http://localhost:11434"),
    ];

    /// <summary>The provider with this key (any case), or null.</summary>
    public static AiProvider? Get(string key) =>
        All.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
}
