/*
 * Holds the main window's state and runs its whole flow. Open disposes any old session and opens a
 * new QuarotroSession under a policy built from the current settings. ConnectAsync then builds a
 * backend for the chosen provider, and RefreshModelsAsync fills Models. Selecting a model starts a
 * ChatSession, and Send streams that session's events into Messages. Every settings setter saves
 * to disk at once. Changing the provider re-runs Open, and changing the model starts a fresh chat.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QUAROTRO.Core;
using QUAROTRO.Core.Ai;
using QUAROTRO.Core.Anonymize;
using QUAROTRO.Core.Config;
using QUAROTRO.Core.Privacy;

namespace QUAROTRO.App.ViewModels;

/// <summary>
/// The main window's state: which database is open, which provider and model answer, the
/// conversation, what went out, and the privacy settings, which apply on the next Open.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Badge colours for the three modes, parsed once and shared by every instance.
    /// </summary>
    private static readonly IBrush TokensBrush = new SolidColorBrush(Color.Parse("#2E7D32"));
    private static readonly IBrush RealNamesBrush = new SolidColorBrush(Color.Parse("#C62828"));
    private static readonly IBrush ClosedBrush = new SolidColorBrush(Color.Parse("#555555"));

    private readonly QuarotroSettings _settings;
    /// <summary>
    /// These three are built in order: session, then backend, then chat. Open and Connect null the
    /// later ones first, so IsReady stays false until all three exist again.
    /// </summary>
    private QuarotroSession? _session;
    private IChatBackend? _backend;
    private ChatSession? _chat;

    /// <summary>
    /// The parameterless constructor reads the saved settings from disk. The other constructor
    /// takes settings that the caller has already built.
    /// </summary>
    public MainViewModel() : this(QuarotroSettings.Load())
    {
    }

    /// <summary>
    /// Backing fields are set directly, so the change hooks do not run during construction; those
    /// hooks would save settings and re-open a database.
    /// </summary>
    public MainViewModel(QuarotroSettings settings)
    {
        _settings = settings;
        _gdatPath = settings.GdatPath ?? string.Empty;
        // A missing or unknown Backend key falls back to the first provider in the list.
        _selectedProvider = AiProviders.Get(settings.Backend) ?? AiProviders.All[0];
        _statusText = $"Settings loaded from {QuarotroSettings.SettingsPath}. Choose a database and press Open.";
    }

    [ObservableProperty] private string _gdatPath;
    [ObservableProperty] private string _statusText;
    [ObservableProperty] private string _inputText = string.Empty;
    [ObservableProperty] private bool _isSidePanelOpen;
    [ObservableProperty] private string? _selectedPayload;
    [ObservableProperty] private string _tokenQuery = string.Empty;
    [ObservableProperty] private string _revealedValue = string.Empty;

    /// <summary>
    /// IsReady reads IsBusy, so each change of busy state also notifies IsReady.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    private bool _isBusy;

    [ObservableProperty] private AiProvider _selectedProvider;
    [ObservableProperty] private string? _selectedModel;

    public IReadOnlyList<AiProvider> Providers => AiProviders.All;
    public ObservableCollection<string> Models { get; } = [];
    public ObservableCollection<ChatMessageViewModel> Messages { get; } = [];

    /// <summary>Every payload that went out, newest first.</summary>
    public ObservableCollection<string> OutboundPayloads { get; } = [];

    /// <summary>
    /// Both _chat and the badges below are computed from plain fields, so the commands must raise
    /// their change notifications by hand.
    /// </summary>
    public bool IsReady => _chat is not null && !IsBusy;

    public string ModeBadgeText => _session is null ? "no database"
        : _session.Policy.Mode == AnonymizationMode.RealNames ? "real names" : "names as tokens";

    public IBrush ModeBadgeBrush => _session is null ? ClosedBrush
        : _session.Policy.Mode == AnonymizationMode.RealNames ? RealNamesBrush : TokensBrush;

    // ------------------------------------------------------------- settings

    public bool NeedsApiKey => SelectedProvider.KeyEnvVar is not null;
    /// <summary>
    /// Any provider without a key environment variable is treated as one reached through an
    /// endpoint URL.
    /// </summary>
    public bool NeedsEndpoint => !NeedsApiKey;
    public string ApiKeyLabel => $"{SelectedProvider.DisplayName} API key";

    public string ApiKeyWatermark =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(SelectedProvider.KeyEnvVar ?? ""))
            ? $"using {SelectedProvider.KeyEnvVar} from the environment"
            : $"paste the key, or set {SelectedProvider.KeyEnvVar}";

    /// <summary>
    /// The getter shows only the stored key and never the environment one; ConnectAsync checks
    /// EffectiveApiKey instead. Keys are stored per provider key.
    /// </summary>
    public string ApiKey
    {
        get => _settings.ProviderApiKeys.GetValueOrDefault(SelectedProvider.Key) ?? string.Empty;
        set
        {
            _settings.SetApiKey(SelectedProvider.Key, value);
            SaveSettings();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// IsLocalEndpoint and UseRealNames both depend on this URL, so the setter notifies them as
    /// well.
    /// </summary>
    public string EndpointUrl
    {
        get => _settings.EffectiveBaseUrl(SelectedProvider.Key) ?? string.Empty;
        set
        {
            _settings.SetBaseUrl(SelectedProvider.Key, value);
            SaveSettings();
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsLocalEndpoint));
            OnPropertyChanged(nameof(UseRealNames));
        }
    }

    public bool SendFreeTextToCloud
    {
        get => _settings.SendFreeTextToCloud;
        set
        {
            _settings.SendFreeTextToCloud = value;
            SaveSettings();
            OnPropertyChanged();
        }
    }

    /// <summary>Only a loopback endpoint of a local provider may be sent real names.</summary>
    public bool IsLocalEndpoint =>
        NeedsEndpoint && Uri.TryCreate(EndpointUrl, UriKind.Absolute, out var uri) && GuardingHttpHandler.IsLocalHost(uri);

    public bool UseRealNames
    {
        get => IsLocalEndpoint && _settings.RealNamesApprovedEndpoints.Contains(EndpointUrl);
        set
        {
            // A refused request changes only the status, but the setter still saves and notifies,
            // so a bound checkbox snaps back to false. Add does not check for an existing entry,
            // which is why removal uses RemoveAll to clear every copy.
            if (value && !IsLocalEndpoint)
                StatusText = $"Real names refused: {SelectedProvider.DisplayName} at {EndpointUrl} is not on this computer.";
            else if (value)
                _settings.RealNamesApprovedEndpoints.Add(EndpointUrl);
            else
                _settings.RealNamesApprovedEndpoints.RemoveAll(e => e == EndpointUrl);
            SaveSettings();
            OnPropertyChanged();
        }
    }

    partial void OnSelectedProviderChanged(AiProvider value)
    {
        _settings.Backend = value.Key;
        SaveSettings();
        foreach (var name in new[] { nameof(NeedsApiKey), nameof(NeedsEndpoint), nameof(ApiKeyLabel), nameof(ApiKeyWatermark),
                     nameof(ApiKey), nameof(EndpointUrl), nameof(IsLocalEndpoint), nameof(UseRealNames) })
            OnPropertyChanged(name);
        // Re-opened as Open does, so the new provider's privacy policy is decided afresh.
        if (_session is not null) OpenCommand.Execute(null);
    }

    /// <summary>
    /// A null selection is ignored. Any other selection saves the model and replaces the current
    /// chat with a new one.
    /// </summary>
    partial void OnSelectedModelChanged(string? value)
    {
        if (value is null) return;
        _settings.Model = value;
        SaveSettings();
        StartChat();
    }

    /// <summary>
    /// Only I/O and permission errors become a status message; any other exception reaches the
    /// caller.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            _settings.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = $"Settings could not be saved: {ex.Message}";
        }
    }

    // ------------------------------------------------------------- commands

    [RelayCommand]
    private async Task OpenAsync()
    {
        var path = GdatPath.Trim();
        if (path.Length == 0)
        {
            StatusText = "Choose a database file first.";
            return;
        }
        // The old session is disposed and the fields are nulled before the new open. If OpenAsync
        // throws, the view model is left with no session rather than a disposed one.
        IsBusy = true;
        try
        {
            if (_session is not null) await _session.DisposeAsync();
            _session = null;
            _chat = null;
            // The policy is fixed here for this session's lifetime. Real names are passed only for
            // an approved loopback endpoint.
            _session = await QuarotroSession.OpenAsync(path, _settings.ToPolicy(realNamesApproved: UseRealNames && IsLocalEndpoint));
            // The path is saved only after the database opened successfully.
            _settings.GdatPath = path;
            SaveSettings();
            // The conversation and outbound history belong to the previous session, so both are
            // cleared.
            Messages.Clear();
            OutboundPayloads.Clear();
            var profiles = await _session.Store.GetProfilesAsync();
            StatusText = $"Opened {Path.GetFileName(path)} ({_session.Store.Kind}): {profiles.Count} profiles, " +
                         $"{_session.Persons.Count} people; names go out {(_session.Policy.Mode == AnonymizationMode.RealNames ? "as they are" : "as tokens")}.";
            // If ConnectAsync throws, its exception lands in the catch below. RefreshModelsAsync
            // instead reports its own failures.
            await ConnectAsync();
        }
        catch (Exception ex)
        {
            StatusText = $"Could not open {path}: {ex.Message}";
        }
        finally
        {
            // Badge and readiness are computed properties, so they are notified here whether the
            // open worked or not.
            IsBusy = false;
            OnPropertyChanged(nameof(ModeBadgeText));
            OnPropertyChanged(nameof(ModeBadgeBrush));
            OnPropertyChanged(nameof(IsReady));
        }
    }

    /// <summary>The backend for the chosen provider, then its models.</summary>
    private async Task ConnectAsync()
    {
        // Everything from the last connection is cleared first, so an early return leaves nothing
        // stale behind.
        _chat = null;
        _backend = null;
        Models.Clear();
        OnPropertyChanged(nameof(IsReady));
        if (_session is null) return;
        if (NeedsApiKey && string.IsNullOrWhiteSpace(_settings.EffectiveApiKey(SelectedProvider.Key)))
        {
            // The message is appended to the status that Open just set, so the database summary
            // stays visible.
            StatusText += $" No {ApiKeyLabel}: add it in Settings (or set {SelectedProvider.KeyEnvVar}), then press Open.";
            return;
        }
        // Every provider other than "anthropic" gets the Ollama backend, which sends through the
        // session's Guard to EndpointUrl.
        _backend = SelectedProvider.Key == "anthropic"
            ? new AnthropicBackend(_settings.EffectiveApiKey("anthropic"))
            : new OllamaBackend(_session.Guard, EndpointUrl);
        await RefreshModelsAsync();
    }

    [RelayCommand]
    private async Task RefreshModelsAsync()
    {
        if (_backend is null)
        {
            StatusText = "Open a database first; the model list comes from the provider.";
            return;
        }
        try
        {
            var models = await _backend.ListModelsAsync();
            Models.Clear();
            foreach (var m in models) Models.Add(m.Id);
            // The saved model is kept if the provider offers it; otherwise the first listed model
            // is used, and the backend's default if the list is empty. For example, with no saved
            // model and the list [a, b], this picks a.
            var model = Models.Contains(_settings.Model ?? "") ? _settings.Model : Models.FirstOrDefault() ?? _backend.DefaultModel;
            // Assigning the same value would not run OnSelectedModelChanged. StartChat is
            // therefore called directly, which binds the chat to the new session and backend.
            if (model == SelectedModel) StartChat();
            else SelectedModel = model;
        }
        catch (Exception ex)
        {
            StatusText = $"{SelectedProvider.DisplayName} did not answer: {ex.Message}";
        }
    }

    /// <summary>A new conversation with the chosen model.</summary>
    private void StartChat()
    {
        if (_session is null || _backend is null || SelectedModel is null) return;
        _chat = new ChatSession(_session, _backend, SelectedModel);
        // Payloads may be raised off the UI thread, so they are posted to it. Inserting at 0 keeps
        // the newest first.
        _chat.OutboundPayloadCaptured += payload => Dispatcher.UIThread.Post(() => OutboundPayloads.Insert(0, payload));
        OnPropertyChanged(nameof(IsReady));
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        var text = InputText.Trim();
        if (text.Length == 0)
        {
            StatusText = "Type a question first.";
            return;
        }
        if (_chat is null || _session is null)
        {
            StatusText = "Open a database and pick a model first.";
            return;
        }
        // The input box is cleared before the answer streams in.
        InputText = string.Empty;
        IsBusy = true;
        Messages.Add(new ChatMessageViewModel { Role = "user", Text = text });
        ChatMessageViewModel? answer = null;
        try
        {
            await foreach (var e in _chat.SendAsync(text))
            {
                switch (e)
                {
                    case SessionEvent.InputScrubbed scrubbed:
                        StatusText = "Sent as: " + string.Join(", ", scrubbed.Substitutions.Select(s => $"{s.Original} → {s.Token}"));
                        break;
                    case SessionEvent.AssistantText delta:
                        // The assistant bubble is created only when the first text or completion
                        // arrives. Successive deltas append to that same bubble.
                        if (answer is null) Messages.Add(answer = new ChatMessageViewModel { Role = "assistant" });
                        answer.Text += delta.Text;
                        break;
                    case SessionEvent.AssistantMessageComplete complete:
                        if (answer is null) Messages.Add(answer = new ChatMessageViewModel { Role = "assistant" });
                        // Once the answer is complete, its raw text is replaced for display by
                        // segments from the deanonymizer.
                        answer.Segments = _session.Deanonymizer.RewriteSegments(complete.RawText);
                        break;
                    case SessionEvent.ToolCall call:
                        Messages.Add(new ChatMessageViewModel { Role = "tool", Text = $"→ {call.Name} {_session.Deanonymizer.Rewrite(call.ArgumentsJson)}" });
                        // The bubble reference is dropped here, so text arriving after a tool
                        // round starts a new bubble.
                        answer = null;
                        break;
                    case SessionEvent.ToolCallResult result:
                        // Tool arguments and results are shown rewritten by the deanonymizer.
                        // Results are also cut down by Shorten.
                        Messages.Add(new ChatMessageViewModel { Role = "tool", Text = $"← {result.Name}: {Shorten(_session.Deanonymizer.Rewrite(result.ResultJson))}" });
                        break;
                    case SessionEvent.Failed failed:
                        Messages.Add(new ChatMessageViewModel { Role = "blocked", Text = failed.Message });
                        StatusText = failed.Message;
                        break;
                    case SessionEvent.Completed done:
                        // If Usage is null, both counts print as empty.
                        StatusText = $"Answered ({done.StopReason}; {done.Usage?.InputTokens} tokens in, {done.Usage?.OutputTokens} out).";
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            StatusText = $"{SelectedProvider.DisplayName} failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Reveal()
    {
        var token = TokenQuery.Trim();
        // The lookup uses the trimmed query; a token the map does not know yields an explanatory
        // message instead.
        RevealedValue = _session is null ? "Open a database first."
            : _session.Map.TryGetReal(token) ?? $"{token} is not a token of this database.";
    }

    /// <summary>
    /// Text is cut at 600 characters. For example, a 1,000-character result shows its first 600
    /// characters followed by "…".
    /// </summary>
    private static string Shorten(string text) => text.Length <= 600 ? text : text[..600] + "…";
}
