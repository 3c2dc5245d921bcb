using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using QUAROTRO.Core.Ai;
using QUAROTRO.Core.Privacy;

namespace QUAROTRO.Core.ClusterReview;

/// The AlnoTro-hosted review: AlnoTro owns the model, the prompt cache and the cost. Unlike a
/// local endpoint, the request leaves the computer — so the refusal is hard, naming AlnoTro.
public sealed class AlnotroReviewBackend : IChatBackend, IDisposable
{
    /// <summary>
    /// Counted in UTF-8 bytes of the serialized body, not in characters, and checked before any
    /// scan or network call.
    /// </summary>
    private const int InlinePayloadLimit = 200_000;

    private readonly HttpClient _api;
    /// The result is downloaded from a blob URL, so it must not carry the bearer token.
    private readonly HttpClient _download;
    private readonly Func<string?> _token;
    private readonly OutboundGuard _guard;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _timeout;

    public AlnotroReviewBackend(string baseUrl, Func<string?> token, OutboundGuard guard,
        HttpMessageHandler? transport = null, TimeSpan? pollInterval = null, TimeSpan? timeout = null)
    {
        // The API call is a named AlnoTro egress point, so it goes through the guarding handler.
        _api = transport is null
            ? new HttpClient(new GuardingHttpHandler(guard))
            : new HttpClient(transport, disposeHandler: false);
        _api.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        _api.Timeout = TimeSpan.FromSeconds(60);

        // An injected transport serves both clients and is not disposed with them, so whoever
        // passed it in keeps ownership.
        _download = transport is null ? new HttpClient() : new HttpClient(transport, disposeHandler: false);
        _download.Timeout = TimeSpan.FromMinutes(5);

        _token = token;
        _guard = guard;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(5);
        // With the defaults, one job is polled at most about 1,440 times (2 h at 5 s).
        _timeout = timeout ?? TimeSpan.FromHours(2);
    }

    public string Name => "AlnoTro AI service";
    /// It is never the user's machine → the guard's refusal applies, naming AlnoTro.
    public bool IsLocalEndpoint => false;
    public string DefaultModel => "AlnoTro";

    public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct = default) =>
        // The service chooses the model; there is no model list to offer.
        Task.FromResult<IReadOnlyList<ModelInfo>>(Array.Empty<ModelInfo>());

    /// The AlnoTro service speaks the same submit-and-poll, so the progress means the same thing.
    public event Action<string>? StatusChanged;

    public async IAsyncEnumerable<ChatStreamEvent> StreamTurnAsync(
        ChatTurnRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // AlnoTro bills the review, so the review comes back finished: one turn, the whole
        // report. It behaves as a conversation backend only so the panel needs no second path.
        var question = string.Concat(request.History.OfType<ChatEntry.User>().Select(u => u.Content));
        var body = JsonSerializer.Serialize(new NamedPayload<string, PromptWithHistory<string, string>>(
            "review", new PromptWithHistory<string, string>(request.SystemPrompt, question)));
        if (Encoding.UTF8.GetByteCount(body) > InlinePayloadLimit)
            throw new InvalidOperationException("This review is too large to send to the AlnoTro AI service.");
        // The label map and the prompt are scanned; the correlation identifiers are the point.
        _guard.Scan(body, "AlnoTro AI service request");

        using var job = await SendAsync(HttpMethod.Post, "jobs", body, ct).ConfigureAwait(false);
        var id = job.RootElement.GetProperty("jobId").GetString()
            ?? throw new InvalidOperationException("The AlnoTro AI service returned no job.");
        // The clock starts once the job is accepted. It is checked before each wait, so the last
        // wait can run past the deadline by one poll interval plus the request.
        var deadline = DateTime.UtcNow + _timeout;

        string? resultUrl = null;
        while (resultUrl is null)
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The AlnoTro AI service did not finish the review in time.");
            // Waiting before the first status request means the status is never asked for at the
            // moment of submit; cancelling here throws.
            await Task.Delay(_pollInterval, ct).ConfigureAwait(false);
            using var status = await SendAsync(HttpMethod.Get, $"jobs/{id}", null, ct).ConfigureAwait(false);
            var stateName = status.RootElement.GetProperty("status").GetString();
            switch (stateName)
            {
                case "done":
                    // If "resultUrl" is present but null, the loop keeps polling; if it is absent,
                    // GetProperty throws.
                    resultUrl = status.RootElement.GetProperty("resultUrl").GetString();
                    break;
                case "error":
                    throw new InvalidOperationException($"The AlnoTro AI service could not write the review " +
                        $"({Text(status.RootElement, "error") ?? "unknown error"}).");
                default:
                    // Any other state is passed on as progress, including ones not named here; a
                    // missing value is shown as "queued".
                    StatusChanged?.Invoke(stateName ?? "queued");
                    break;
            }
        }

        // The download runs on the client without the bearer token.
        var download = await _download.GetStringAsync(resultUrl!, ct).ConfigureAwait(false);
        using var result = JsonDocument.Parse(download);
        var prose = Text(result.RootElement, "report")
            ?? throw new InvalidOperationException("The AlnoTro AI service returned an empty review.");
        TokenUsage? usage = null;
        // Usage is reported only when both counts are numbers; otherwise it stays null.
        if (result.RootElement.TryGetProperty("usage", out var u)
            && u.TryGetProperty("input", out var inTokens) && inTokens.ValueKind == JsonValueKind.Number
            && u.TryGetProperty("output", out var outTokens) && outTokens.ValueKind == JsonValueKind.Number)
            usage = new TokenUsage(inTokens.GetInt64(), outTokens.GetInt64());

        // Best-effort: a failed delete does not fail the review.
        try
        {
            // Only HttpRequestException is swallowed; cancellation or an unparsable reply from the
            // delete still ends the turn.
            using var deleted = await SendAsync(HttpMethod.Delete, $"jobs/{id}", null, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException) { }

        // The whole report arrives as one delta, then again as the completed turn's single block.
        yield return new ChatStreamEvent.TextDelta(prose);
        yield return new ChatStreamEvent.TurnCompleted(
            "end_turn", new[] { new ChatBlock.Text(prose) }, usage);
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, string? json, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        // The token is read on every request, so a sign-in or sign-out counts from the next poll;
        // null or empty sends no header.
        var token = _token();
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json is not null)
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var resp = await _api.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so both failure paths and success consume the
        // response.
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new HttpRequestException("The AlnoTro AI service needs you signed in with Gold.");
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"The AlnoTro AI service answered {(int)resp.StatusCode}.");
        // An empty reply becomes an empty object so DELETE and similar calls still yield a
        // document; a non-JSON body throws.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
    }

    /// <summary>
    /// Null for a missing property and for any non-string value alike.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public void Dispose()
    {
        _api.Dispose();
        _download.Dispose();
    }
}

/// The JSON body posted to the AlnoTro AI service: what the job is, and its content.
internal sealed record NamedPayload<TName, TPayload>(TName Name, TPayload Payload);

/// A system prompt with the conversation it answers.
internal sealed record PromptWithHistory<TPrompt, THistory>(TPrompt Prompt, THistory History);
