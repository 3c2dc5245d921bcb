/*
 * Runs chat turns against an Ollama server over HTTP and also lists its installed models from
 * api/tags. A turn posts the system prompt, history and tool definitions to api/chat with
 * streaming on, then reads the reply as newline-delimited JSON. Each text fragment is yielded as a
 * TextDelta and each tool call as a ToolCallRequested as soon as it arrives, and both are also
 * collected. Once a done line arrives or the stream ends, one TurnCompleted carries the collected
 * blocks, a stop reason and the token counts. Every request goes through a single HttpClient built
 * on a GuardingHttpHandler around the given OutboundGuard.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using QUAROTRO.Core.Privacy;
using QUAROTRO.Core.Tools;

namespace QUAROTRO.Core.Ai;

/// <summary>
/// Local Ollama (http://localhost:11434) via its native /api/chat endpoint.
/// Privacy-safe by default: the endpoint is loopback-only, which the
/// GuardingHttpHandler permits. Thinking/reasoning output is not surfaced.
/// </summary>
public sealed class OllamaBackend : IChatBackend
{
    private readonly HttpClient _http;
    private readonly Uri _baseUrl;

    public OllamaBackend(OutboundGuard guard, string baseUrl = "http://localhost:11434")
    {
        _baseUrl = new Uri(baseUrl.TrimEnd('/') + "/");
        _http = new HttpClient(new GuardingHttpHandler(guard)) { Timeout = TimeSpan.FromMinutes(10) };
        IsLocalEndpoint = GuardingHttpHandler.IsLocalHost(_baseUrl);
    }

    public string Name => "Ollama";
    public bool IsLocalEndpoint { get; }
    public string DefaultModel => "llama3.1:8b";

    public async Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync(new Uri(_baseUrl, "api/tags"), ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.GetProperty("models").EnumerateArray()
                  .Select(m => new ModelInfo(m.GetProperty("name").GetString()!))
                  .ToList();
    }

    public async IAsyncEnumerable<ChatStreamEvent> StreamTurnAsync(
        ChatTurnRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // When ContextTokens is unset, options is written as null rather than as a num_ctx object.
        var body = new
        {
            model = request.Model,
            stream = true,
            messages = ToMessages(request),
            tools = request.Tools.Select(t => new
            {
                type = "function",
                function = new { name = t.Name, description = t.Description, parameters = t.InputSchema }
            }),
            options = request.ContextTokens is { } ctx ? new { num_ctx = ctx } : null
        };

        using var msg = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "api/chat"))
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };

        // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read line
        // by line while generation continues. A non-success status throws before any event is
        // yielded.
        using var resp = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        var sb = new StringBuilder();
        var blocks = new List<ChatBlock>();
        // Numbers the tool calls across the whole turn (call_0, call_1, …), and any count above
        // zero sets the stop reason.
        int toolIdx = 0;
        long promptTokens = 0, evalTokens = 0;

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        while (true)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // A closed stream ends the loop without a done line, and TurnCompleted is still
            // emitted with zero token counts.
            if (line is null) break;
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Each non-blank line is a separate JSON object, and a malformed line throws out of
            // the enumerator.
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;

            if (root.TryGetProperty("message", out var m))
            {
                if (m.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                {
                    var text = c.GetString();
                    if (!string.IsNullOrEmpty(text)) { sb.Append(text); yield return new ChatStreamEvent.TextDelta(text); }
                }

                if (m.TryGetProperty("tool_calls", out var toolCalls))
                    foreach (var tc in toolCalls.EnumerateArray())
                    {
                        if (!tc.TryGetProperty("function", out var fn)) continue;
                        var fname = fn.GetProperty("name").GetString()!;
                        // Clone detaches the arguments from doc, which is disposed after each
                        // iteration. When arguments are missing, an empty object is used.
                        var fargs = fn.TryGetProperty("arguments", out var fa)
                                    ? fa.Clone() : JsonDocument.Parse("{}").RootElement.Clone();
                        var id = $"call_{toolIdx++}";
                        blocks.Add(new ChatBlock.ToolUse(id, fname, fargs));
                        yield return new ChatStreamEvent.ToolCallRequested(id, fname, fargs);
                    }
            }

            // Token counts come only from the final done object and stay zero if they are absent
            // or not numbers.
            if (root.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True)
            {
                if (root.TryGetProperty("prompt_eval_count", out var pe) && pe.ValueKind == JsonValueKind.Number)
                    promptTokens = pe.GetInt64();
                if (root.TryGetProperty("eval_count", out var ec) && ec.ValueKind == JsonValueKind.Number)
                    evalTokens = ec.GetInt64();
                break;
            }
        }

        // All the text is placed first as one block, ahead of the tool uses in arrival order, even
        // if the text arrived after them.
        if (sb.Length > 0) blocks.Insert(0, new ChatBlock.Text(sb.ToString()));
        // For example, two tool calls and no text give "tool_use" with blocks [ToolUse call_0,
        // ToolUse call_1].
        yield return new ChatStreamEvent.TurnCompleted(toolIdx > 0 ? "tool_use" : "end_turn", blocks, new TokenUsage(promptTokens, evalTokens));
    }

    private static List<object> ToMessages(ChatTurnRequest request)
    {
        var messages = new List<object> { new { role = "system", content = request.SystemPrompt } };
        foreach (var entry in request.History)
        {
            switch (entry)
            {
                case ChatEntry.User u:
                    messages.Add(new { role = "user", content = u.Content });
                    break;
                case ChatEntry.Assistant a:
                    // Text blocks are joined with no separator. Tool uses are sent back without
                    // their ids, and tool_calls is null when there are none.
                    var text = string.Concat(a.Blocks.OfType<ChatBlock.Text>().Select(t => t.Content));
                    var tcs = a.Blocks.OfType<ChatBlock.ToolUse>()
                               .Select(tu => new { function = new { name = tu.Name, arguments = (object?)tu.Arguments } })
                               .ToList();
                    messages.Add(new { role = "assistant", content = text, tool_calls = tcs.Count > 0 ? tcs : null });
                    break;
                case ChatEntry.ToolResults tr:
                    // Ollama/OpenAI convention: each result is its own tool-role message.
                    foreach (var r in tr.Results)
                        messages.Add(new { role = "tool", name = r.ToolName, content = r.ResultJson });
                    break;
            }
        }
        return messages;
    }
}
