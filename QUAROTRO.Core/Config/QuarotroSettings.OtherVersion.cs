using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Ai;

namespace QUAROTRO.Core.Config
{
    /// <summary>
    /// User settings, stored as JSON in the per-user application-data directory and made
    /// owner-only on non-Windows systems.
    /// </summary>
    public sealed class QuarotroSettings
    {
        /// <summary>
        /// The string-enum converter writes RedactionLevel by name, so reordering or renumbering
        /// that enum does not change what a saved file means.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Which assistant backend the app uses, e.g. "anthropic", "openai" or "custom" (OpenAI-compatible).
        /// </summary>
        public string Backend { get; set; } = "anthropic";

        /// <summary>Anthropic API key. Legacy single-key field; see <see cref="ProviderApiKeys"/>.</summary>
        public string? AnthropicApiKey { get; set; }

        /// <summary>
        /// API keys keyed by provider key (see <see cref="AiProviders"/>). The legacy single-key
        /// fields are still used as a fallback for the Anthropic and OpenAI entries.
        /// </summary>
        public Dictionary<string, string> ProviderApiKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>OpenAI API key. Legacy single-key field; see <see cref="ProviderApiKeys"/>.</summary>
        public string? OpenAiApiKey { get; set; }

        /// <summary>
        /// Base URL of a custom OpenAI-compatible provider (LM Studio, Ollama, vLLM, llama.cpp, Msty, ...),
        /// e.g. "http://localhost:1234/v1".
        /// </summary>
        public string OpenAiBaseUrl { get; set; } = "http://localhost:1234/v1";

        /// <summary>
        /// Default Ollama target, e.g. "http://localhost:11434" (a bare host, no /v1).
        /// </summary>
        public string OllamaBaseUrl { get; set; } = "http://localhost:11434";

        /// <summary>
        /// Base-URL override per provider key. Absent entries fall back to the provider's published default
        /// (<see cref="AiProvider.BaseUrl"/>), except "custom"/"ollama", which use
        /// <see cref="OpenAiBaseUrl"/>/<see cref="OllamaBaseUrl"/> above.
        /// </summary>
        public Dictionary<string, string> ProviderBaseUrls { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>How much to redact.</summary>
        public RedactionLevel RedactionLevel { get; set; }

        /// <summary>
        /// Allow free-text fields from the .gdat file (notes, source descriptions) to be sent to the
        /// model. Off by default: free text is the most likely place for accidental personal data.
        /// </summary>
        public bool SendFreeTextToCloud { get; set; }

        /// <summary>Endpoints the user has approved sending real names to.</summary>
        public List<string> RealNamesApprovedEndpoints { get; set; } = new();

        /// <summary>Last .gdat file opened, as a convenience.</summary>
        public string? GdatPath { get; set; }

        /// <summary>Last model chosen in the UI.</summary>
        public string? Model { get; set; }

        /// <summary>True once the first-run notice has been shown, so it is shown only once.</summary>
        public bool FirstRunNoticeShown { get; set; }

        /// <summary>
        /// The resolved Anthropic key. Kept as an alias of <see cref="EffectiveApiKey"/> for existing callers.
        /// </summary>
        [JsonIgnore]
        public string? EffectiveAnthropicKey => EffectiveApiKey("anthropic");

        /// <summary>
        /// The resolved OpenAI key. Kept as an alias of <see cref="EffectiveApiKey"/> for existing callers.
        /// </summary>
        [JsonIgnore]
        public string? EffectiveOpenAiKey => EffectiveApiKey("openai");

        /// <summary>
        /// Resolved API key for a provider: the provider's env var, then <see cref="ProviderApiKeys"/>,
        /// falling back to the legacy per-provider field for "anthropic"/"openai"/"custom".
        /// </summary>
        public string? EffectiveApiKey(string providerKey)
        {
            // A provider unknown to AiProviders has no env var, so resolution goes straight to the
            // stored keys.
            var env = AiProviders.Get(providerKey)?.KeyEnvVar;
            if (env is not null)
            {
                // An environment variable wins over anything saved, so a key can be supplied
                // without ever being written to settings.json.
                var fromEnv = Environment.GetEnvironmentVariable(env);
                if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
            }
            // A blank stored entry is skipped rather than returned, so it cannot hide the legacy
            // field below.
            if (ProviderApiKeys.TryGetValue(providerKey, out var fromSettings) && !string.IsNullOrWhiteSpace(fromSettings))
                return fromSettings;

            // "custom" shares the legacy OpenAI key because custom servers speak the OpenAI
            // protocol; every other provider without a stored key resolves to null.
            return providerKey.ToLowerInvariant() switch
            {
                "anthropic" => AnthropicApiKey,
                "openai" or "custom" => OpenAiApiKey,
                _ => null
            };
        }

        /// <summary>Store (or clear, when blank) the API key for a provider in <see cref="ProviderApiKeys"/>.</summary>
        public void SetApiKey(string providerKey, string? apiKey)
        {
            // The key is trimmed before storing, so pasted trailing whitespace or newlines never
            // reach a request header.
            if (string.IsNullOrWhiteSpace(apiKey)) ProviderApiKeys.Remove(providerKey);
            else ProviderApiKeys[providerKey] = apiKey.Trim();
        }

        /// <summary>The resolved base URL for a provider: <see cref="ProviderBaseUrls"/> override, else the
        /// provider's published default (<see cref="AiProvider.BaseUrl"/>); for "custom"/"ollama" the legacy fields.</summary>
        public string? EffectiveBaseUrl(string providerKey)
        {
            // A whitespace-only override counts as absent, so the default below still applies.
            if (ProviderBaseUrls.TryGetValue(providerKey, out var fromSettings) && !string.IsNullOrWhiteSpace(fromSettings))
                return fromSettings;

            return providerKey.ToLowerInvariant() switch
            {
                "custom" => OpenAiBaseUrl,
                "ollama" => OllamaBaseUrl,
                _ => AiProviders.Get(providerKey)?.BaseUrl
            };
        }

        /// <summary>Store (or clear, when blank/equal to the published default) the base URL for a provider.</summary>
        public void SetBaseUrl(string providerKey, string? baseUrl)
        {
            baseUrl = baseUrl?.Trim();
            switch (providerKey.ToLowerInvariant())
            {
                // For "custom" and "ollama" a non-blank URL goes only into the legacy field, which
                // EffectiveBaseUrl reads; a blank one falls through and only removes any
                // per-provider override, leaving the legacy URL in place.
                case "custom":
                    if (!string.IsNullOrEmpty(baseUrl)) { OpenAiBaseUrl = baseUrl; return; }
                    break;
                case "ollama":
                    if (!string.IsNullOrEmpty(baseUrl)) { OllamaBaseUrl = baseUrl; return; }
                    break;
            }

            // Storing a URL equal to the published default is dropped, so a later change to that
            // default is picked up instead of being pinned in the file.
            if (string.IsNullOrEmpty(baseUrl) || baseUrl == AiProviders.Get(providerKey)?.BaseUrl)
                ProviderBaseUrls.Remove(providerKey);
            else
                ProviderBaseUrls[providerKey] = baseUrl;
        }

        /// <summary>Where QUAROTRO keeps its working data (the pseudonym map, and anything cached) per user.</summary>
        public static string AppDataDirectory
        {
            get
            {
                // macOS uses ~/Library/Application Support; elsewhere LocalApplicationData, which
                // is %LOCALAPPDATA% on Windows and usually ~/.local/share on Linux.
                if (OperatingSystem.IsMacOS())
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "QUAROTRO");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUAROTRO");
            }
        }

        public static string SettingsPath => Path.Combine(AppDataDirectory, "settings.json");

        public static string MapsDirectory => Path.Combine(AppDataDirectory, "maps");

        public static QuarotroSettings Load()
        {
            // A missing file yields defaults without creating it; nothing is written until Save.
            if (!File.Exists(SettingsPath)) return new QuarotroSettings();
            try
            {
                // A file containing the JSON literal null deserializes to null and also falls back
                // to defaults.
                var loaded = JsonSerializer.Deserialize<QuarotroSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new QuarotroSettings();
                // An "openai" backend pointed anywhere other than api.openai.com is really a
                // custom OpenAI-compatible server; the custom default, left as it is, says nothing of that.
                if (loaded.Backend == "openai" && !loaded.OpenAiBaseUrl.Contains("api.openai.com", StringComparison.OrdinalIgnoreCase)
                    && loaded.OpenAiBaseUrl != new QuarotroSettings().OpenAiBaseUrl)
                    loaded.Backend = "custom";
                return loaded;
            }
            catch (JsonException)
            {
                // Malformed JSON is replaced by defaults silently, and the next Save overwrites
                // the bad file, losing whatever keys it held.
                return new QuarotroSettings();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(AppDataDirectory);
            // The file is written before its mode is set, so for that moment it carries the
            // umask-derived permissions.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
            // Owner-only on unix, independent of the umask.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(SettingsPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        /// <summary>Build the <see cref="RedactionPolicy"/> these settings describe.</summary>
        public RedactionPolicy ToPolicy(bool realNamesApproved = false) => new()
        {
            Level = RedactionLevel,
            Mode = realNamesApproved ? AnonymizationMode.RealNames : AnonymizationMode.Full,
            SendFreeText = SendFreeTextToCloud
        };
    }
}
