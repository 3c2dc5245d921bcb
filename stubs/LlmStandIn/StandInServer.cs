// Stand-in for the model servers QUAROTRO talks to (see Program.cs): the HTTP side. Speaks
// Ollama's NDJSON stream and Anthropic's server-sent events; the AlnoTro job service refuses.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LlmStandIn;

public sealed class StandInServer : IDisposable
{
    private static readonly string[] OllamaModels = ["standin-llama:8b", "standin-mini:1b"];
    private const string AnthropicModel = "claude-standin-1";

    private readonly HttpListener _listener = new();

    private StandInServer(int port)
    {
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUrl.ToString());
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public Uri BaseUrl { get; }

    /// <summary>Starts listening on loopback; requests are served until the server is disposed.</summary>
    public static StandInServer Start(int port)
    {
        var server = new StandInServer(port);
        server._listener.Start();
        _ = Task.Run(server.AcceptLoopAsync);
        return server;
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private static async Task ServeAsync(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        try
        {
            var body = request.HasEntityBody
                ? await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync()
                : "";
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            switch (request.HttpMethod, path)
            {
                case ("GET", "/api/tags"):
                    await WriteJsonAsync(response, 200, new { models = OllamaModels.Select(name => new { name, model = name }) });
                    break;
                case ("POST", "/api/chat"):
                    await OllamaChatAsync(response, JsonNode.Parse(body)!);
                    break;
                case ("GET", "/v1/models"):
                    await WriteJsonAsync(response, 200, new
                    {
                        data = new[] { new { type = "model", id = AnthropicModel, display_name = "Claude stand-in", created_at = "2025-01-01T00:00:00Z" } },
                        has_more = false, first_id = AnthropicModel, last_id = AnthropicModel,
                    });
                    break;
                case ("POST", "/v1/messages"):
                    await AnthropicMessagesAsync(response, JsonNode.Parse(body)!);
                    break;
                case (_, var p) when p == "/jobs" || p.StartsWith("/jobs/", StringComparison.Ordinal):
                    await WriteJsonAsync(response, 401, new { error = "sign in with AlnoTro Gold to use the AI service" });
                    break;
                default:
                    await WriteJsonAsync(response, 404, new { error = $"no route {request.HttpMethod} {path}" });
                    break;
            }
        }
        catch (Exception ex)
        {
            try { await WriteJsonAsync(response, 500, new { error = ex.Message }); } catch { /* connection gone */ }
        }
        finally
        {
            response.Close();
        }
    }

    // ----------------------------------------------------------------- Ollama

    private static async Task OllamaChatAsync(HttpListenerResponse response, JsonNode body)
    {
        var messages = body["messages"]?.AsArray() ?? [];
        var last = messages.LastOrDefault();
        var turn = new Turn(
            string.Concat(messages.Where(m => Role(m) == "system").Select(m => Text(m?["content"]))),
            (body["tools"]?.AsArray() ?? []).Select(t => (string?)t?["function"]?["name"]).OfType<string>().ToList(),
            Text(messages.LastOrDefault(m => Role(m) == "user")?["content"]),
            Role(last) == "tool" ? Text(last?["content"]) : null);
        // Any model name is accepted and echoed back, whereas Ollama answers with an error for a
        // model it has not pulled.
        var model = (string?)body["model"] ?? OllamaModels[0];

        // The reply is always streamed as NDJSON, and the request's stream flag is ignored; Ollama
        // returns a single JSON object when stream is false.
        response.ContentType = "application/x-ndjson";
        response.SendChunked = true;
        var output = response.OutputStream;
        async Task Line(object o) => await WriteAsync(output, JsonSerializer.Serialize(o) + "\n");
        var created = DateTime.UtcNow.ToString("O");
        var reply = Replies.For(turn);
        switch (reply)
        {
            case Reply.Text(var content):
                foreach (var chunk in Chunks(content))
                    await Line(new { model, created_at = created, message = new { role = "assistant", content = chunk }, done = false });
                break;
            case Reply.ToolCall(var name, var argumentsJson):
                await Line(new
                {
                    model, created_at = created, done = false,
                    message = new { role = "assistant", content = "", tool_calls = new[] { new { function = new { name, arguments = JsonNode.Parse(argumentsJson) } } } },
                });
                break;
        }
        await Line(new
        {
            model, created_at = created, done = true, done_reason = "stop",
            message = new { role = "assistant", content = "" },
            prompt_eval_count = Tokens(body.ToJsonString()), eval_count = Tokens(ReplyText(reply)),
        });
    }

    // -------------------------------------------------------------- Anthropic

    private static async Task AnthropicMessagesAsync(HttpListenerResponse response, JsonNode body)
    {
        var messages = body["messages"]?.AsArray() ?? [];
        var lastUser = messages.LastOrDefault(m => Role(m) == "user");
        var results = (lastUser?["content"] as JsonArray)?.Where(b => (string?)b?["type"] == "tool_result").ToList() ?? [];
        var turn = new Turn(
            Text(body["system"]),
            (body["tools"]?.AsArray() ?? []).Select(t => (string?)t?["name"]).OfType<string>().ToList(),
            Text(messages.LastOrDefault(m => Role(m) == "user" && !(m?["content"] is JsonArray a && a.Any(b => (string?)b?["type"] == "tool_result")))?["content"]),
            results.Count > 0 ? string.Join("\n", results.Select(r => Text(r?["content"]))) : null);
        var model = (string?)body["model"] ?? AnthropicModel;
        var reply = Replies.For(turn);

        // The reply is always an event stream and no API key is checked. The Anthropic Messages
        // API, by contrast, requires an x-api-key header and streams only when the request sets
        // stream.
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        var output = response.OutputStream;
        async Task Event(string type, object data) => await WriteAsync(output, $"event: {type}\ndata: {JsonSerializer.Serialize(data)}\n\n");

        await Event("message_start", new
        {
            type = "message_start",
            message = new
            {
                id = "msg_" + Guid.NewGuid().ToString("N"), type = "message", role = "assistant", content = Array.Empty<object>(),
                model, stop_reason = (string?)null, stop_sequence = (string?)null,
                usage = new { input_tokens = Tokens(body.ToJsonString()), output_tokens = 1 },
            },
        });
        string stopReason;
        switch (reply)
        {
            case Reply.Text(var content):
                await Event("content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } });
                foreach (var chunk in Chunks(content))
                    await Event("content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = chunk } });
                stopReason = "end_turn";
                break;
            case Reply.ToolCall(var name, var argumentsJson):
                await Event("content_block_start", new
                {
                    type = "content_block_start", index = 0,
                    content_block = new { type = "tool_use", id = "toolu_" + Guid.NewGuid().ToString("N")[..20], name, input = new { } },
                });
                foreach (var part in Chunks(argumentsJson))
                    await Event("content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "input_json_delta", partial_json = part } });
                stopReason = "tool_use";
                break;
            default:
                throw new InvalidOperationException("unknown reply");
        }
        await Event("content_block_stop", new { type = "content_block_stop", index = 0 });
        await Event("message_delta", new
        {
            type = "message_delta", delta = new { stop_reason = stopReason, stop_sequence = (string?)null },
            usage = new { output_tokens = Tokens(ReplyText(reply)) },
        });
        await Event("message_stop", new { type = "message_stop" });
    }

    // ------------------------------------------------------------------ shared

    private static string? Role(JsonNode? message) => (string?)message?["role"];

    /// <summary>Plain text of a content field: a string, or the text of its blocks.</summary>
    private static string Text(JsonNode? content) => content switch
    {
        null => "",
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray blocks => string.Join("\n", blocks.Select(b => b is JsonValue ? Text(b) : Text(b?["text"] ?? b?["content"]))),
        _ => content.ToJsonString(),
    };

    private static string ReplyText(Reply reply) => reply switch
    {
        Reply.Text t => t.Content,
        Reply.ToolCall c => c.Name + c.ArgumentsJson,
        _ => "",
    };

    /// <summary>Rough token count: one per four characters.</summary>
    private static int Tokens(string text) => Math.Max(1, text.Length / 4);

    /// <summary>Small pieces, as a model streams them; a token may be cut between two.</summary>
    private static IEnumerable<string> Chunks(string text)
    {
        for (var i = 0; i < text.Length; i += 7)
            yield return text.Substring(i, Math.Min(7, text.Length - i));
    }

    private static async Task WriteAsync(Stream output, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await output.WriteAsync(bytes);
        await output.FlushAsync();
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, object body)
    {
        response.StatusCode = status;
        response.ContentType = "application/json";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }
}
