using System.Text.Json;
using System.Text.Json.Serialization;
using QUAROTRO.Core.Ai;
using QUAROTRO.Core.Anonymize;

namespace QUAROTRO.Core.Config;

/// <summary>
/// User-scoped settings for QUAROTRO: which database was opened last, which model to ask,
/// where cloud API keys come from, and how aggressively text is anonymized before it leaves
/// the machine.
///
/// Persisted as JSON in the user's application-data folder.
/// </summary>
public sealed class QuarotroSettings
{
    private const int CurrentVersion = 2;

    /// <summary>Path of the database opened last, GDAT or Gather.</summary>
    public string? GdatPath { get; set; }

    /// <summary>Model identifier to request.</summary>
    public string? Model { get; set; }

    /// <summary>Legacy single Anthropic key field.</summary>
    public string? AnthropicApiKey { get; set; }

    /// <summary>Legacy single OpenAI-compatible key field.</summary>
    public string? OpenAiApiKey { get; set; }

    /// <summary>How aggressively text is redacted before it is sent.</summary>
    public RedactionLevel RedactionLevel { get; set; }

    /// <summary>
    /// May free text (the user's research notes) be sent to the cloud? Defaults off —
    /// the structured match data is what matters, and prose is the riskier thing to send.
    /// </summary>
    public bool SendFreeTextToCloud { get; set; }

    /// <summary>Whether the one-screen privacy notice has been shown to the operator.</summary>
    public bool FirstRunNoticeShown { get; set; }

    /// <summary>Schema version of the persisted file.</summary>
    public int SettingsVersion { get; set; }

    /// <summary>Resolved key for the Anthropic provider.</summary>
    [JsonIgnore]
    public string? EffectiveAnthropicKey => EffectiveApiKey("anthropic");

    /// <summary>Resolved key for the OpenAI provider.</summary>
    [JsonIgnore]
    public string? EffectiveOpenAiKey => EffectiveApiKey("openai");

    /// <summary>
    /// Enums are written as their names, so reordering RedactionLevel values keeps old files
    /// readable. Renaming a value makes those files fail to parse, and they load as defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The API key for a provider, resolved in precedence order: its
    /// key-env-var environment variable (each provider declares its own —
    /// <c>ANTHROPIC_API_KEY</c>, <c>GROQ_API_KEY</c>, ...; unset/empty is
    /// skipped, never masks a later source), then the key saved in the settings
    /// file, then the matching legacy single-key field, then none. The
    /// environment wins so a shell session can always override the config file.</summary>
    public string? EffectiveApiKey(string providerKey)
    {
        string? envVar = AiProviders.Get(providerKey)?.KeyEnvVar;
        if (envVar is not null)
        {
            string? fromEnv = Environment.GetEnvironmentVariable(envVar);
            // An unset or empty variable falls through to the saved key. A whitespace-only value
            // is non-empty, so it is returned as it stands.
            if (fromEnv is { Length: > 0 })
            {
                return fromEnv;
            }
        }
        // Blank saved entries are skipped just like missing ones.
        if (ProviderApiKeys.TryGetValue(providerKey, out string? saved)
            && !string.IsNullOrWhiteSpace(saved))
        {
            return saved;
        }
        // Backward compatibilities with the single provider keys for anthropic and openai.
        return providerKey.ToLowerInvariant() switch
        {
            "anthropic" => AnthropicApiKey,
            "openai" or "custom" => OpenAiApiKey,
            _ => null,
        };
    }

    /// <summary>Save (or clear, when blank) a provider's API key.</summary>
    public void SetApiKey(string providerKey, string? apiKey)
    {
        // Removing the key, rather than storing an empty string, lets the lookup fall back to the
        // legacy fields and the environment.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            ProviderApiKeys.Remove(providerKey);
            return;
        }
        // Trimming keeps pasted spaces or newlines out of the stored key.
        ProviderApiKeys[providerKey] = apiKey.Trim();
    }

    /// <summary>The OpenAI-compatible base URL for a provider: a saved override,
    /// else that provider's own default. Without an override, <c>custom</c> falls
    /// back to <c>OpenAiBaseUrl</c> and <c>ollama</c> to <c>OllamaBaseUrl</c>, so
    /// fields predating this generalization keep their meaning.</summary>
    public string? EffectiveBaseUrl(string providerKey)
    {
        // An override in the dictionary beats everything, including the dedicated custom and
        // ollama fields.
        if (ProviderBaseUrls.TryGetValue(providerKey, out string? saved)
            && !string.IsNullOrWhiteSpace(saved))
        {
            return saved;
        }
        // Custom and ollama read the dedicated fields, which start with localhost defaults. Other
        // keys give the provider's own default, or null for an unknown key.
        return providerKey.ToLowerInvariant() switch
        {
            "custom" => OpenAiBaseUrl,
            "ollama" => OllamaBaseUrl,
            _ => AiProviders.Get(providerKey)?.BaseUrl,
        };
    }

    /// <summary>Save (or clear, when blank or equal to the provider's own default) a provider's base URL.</summary>
    public void SetBaseUrl(string providerKey, string? baseUrl)
    {
        baseUrl = baseUrl?.Trim();
        switch (providerKey.ToLowerInvariant())
        {
            // For custom and ollama, a non-blank URL goes to the older dedicated fields. A blank
            // one falls through and removes any dictionary override, leaving the dedicated field
            // unchanged.
            case "custom":
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    OpenAiBaseUrl = baseUrl;
                    return;
                }
                break;
            case "ollama":
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    OllamaBaseUrl = baseUrl;
                    return;
                }
                break;
        }
        // A value equal to the provider's built-in default is dropped rather than stored, so a
        // later change to that default still applies.
        if (string.IsNullOrEmpty(baseUrl) || baseUrl == AiProviders.Get(providerKey)?.BaseUrl)
        {
            ProviderBaseUrls.Remove(providerKey);
            return;
        }
        ProviderBaseUrls[providerKey] = baseUrl;
    }

    /// <summary>Per-user data directory: <c>%LOCALAPPDATA%\QUAROTRO</c> on Windows,
    /// <c>~/Library/Application Support/QUAROTRO</c> on macOS.</summary>
    public static string AppDataDirectory
    {
        get
        {
            // macOS is checked first. Every other system, Linux included, uses the
            // LocalApplicationData folder, named even before it exists (Save creates it).
            if (OperatingSystem.IsMacOS())
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(home, "Library", "Application Support", "QUAROTRO");
            }
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            return Path.Combine(local, "QUAROTRO");
        }
    }

    /// <summary>Full path of the settings JSON file.</summary>
    public static string SettingsPath => Path.Combine(AppDataDirectory, "settings.json");

    /// <summary>Directory of the pseudonym maps.</summary>
    public static string MapsDirectory => Path.Combine(AppDataDirectory, "maps");

    /// <summary>Load settings, falling back to defaults when absent or unreadable.</summary>
    public static QuarotroSettings Load() => LoadFrom(SettingsPath);

    /// <summary>Load from a specific path (tests).</summary>
    internal static QuarotroSettings LoadFrom(string path)
    {
        // A missing file yields defaults without creating anything on disk.
        if (!File.Exists(path))
        {
            return new QuarotroSettings();
        }
        try
        {
            QuarotroSettings settings =
                JsonSerializer.Deserialize<QuarotroSettings>(File.ReadAllText(path), JsonOptions)
                ?? new QuarotroSettings();
            // Files written before version 2 could hold a custom endpoint under "openai". Any such
            // file whose OpenAiBaseUrl does not name api.openai.com is relabelled "custom"; a
            // missing OpenAiBaseUrl keeps the localhost default, so it is relabelled too.
            if (settings.SettingsVersion < CurrentVersion
                && settings.Backend == "openai"
                && !settings.OpenAiBaseUrl.Contains("api.openai.com", StringComparison.OrdinalIgnoreCase))
            {
                settings.Backend = "custom";
            }
            return settings;
        }
        catch (JsonException)
        {
            // Only malformed JSON is swallowed. I/O and permission errors still reach the caller.
            return new QuarotroSettings();   // corrupt file: start fresh rather than block the user
        }
    }

    /// <summary>Persist to <see cref="SettingsPath"/>, creating the data directory if needed.</summary>
    public void Save()
    {
        // SaveTo creates no directories, so the folder must exist before it is called.
        Directory.CreateDirectory(AppDataDirectory);
        SaveTo(SettingsPath);
    }

    /// <summary>Serialize this instance to a specific path, creating no directories —
    /// the caller owns the parent's existence. Shared by <see cref="Save"/> and test
    /// fixtures building a seeded config dir.</summary>
    internal void SaveTo(string path)
    {
        // Stamping the version on every save means the relabelling above runs at most once per
        // file.
        SettingsVersion = CurrentVersion;
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
        // API keys live in this file: keep them user-only, best effort — no-op on
        // Windows, where the file already inherits the per-user profile ACLs.
        if (!OperatingSystem.IsWindows())
        {
            // The mode is set after the write and gives owner read and write only (0600).
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    /// <summary>The effective redaction policy for one request.</summary>
    /// <param name="realNamesApproved">
    /// True when real names are approved for the endpoint in use (a local one);
    /// the default remains pseudonymize.
    /// </param>
    public RedactionPolicy ToPolicy(bool realNamesApproved = false) => new()
    {
        Level = RedactionLevel,
        Mode = realNamesApproved ? AnonymizationMode.RealNames : AnonymizationMode.Full,
        SendFreeText = SendFreeTextToCloud,
    };

    /// <summary>Selected provider key.</summary>
    public string Backend { get; set; } = "anthropic";

    /// <summary>Base URL of the OpenAI-compatible (custom) endpoint.</summary>
    public string OpenAiBaseUrl { get; set; } = "http://localhost:1234/v1";

    /// <summary>Base URL of the local Ollama server.</summary>
    public string OllamaBaseUrl { get; set; } = "http://localhost:11434";

    /// <summary>Saved API keys by provider key.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> ProviderApiKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Saved base URL overrides by provider key.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> ProviderBaseUrls { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Endpoints for which sending real names has been approved.</summary>
    public List<string> RealNamesApprovedEndpoints { get; set; } = new();
}
