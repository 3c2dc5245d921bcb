/*
 * Adapts the Anthropic Messages API to the program's IChatBackend interface, using one client
 * created in the constructor for every call. StreamTurnAsync converts the request's tools and
 * history into SDK parameters through ToAnthropicTool and ToMessages. It then reads the streaming
 * response, forwarding text as it arrives and assembling each tool call's input from JSON
 * fragments. It ends with a TurnCompleted event that carries the collected blocks, a two-valued
 * stop reason and token counts. The ChatBlock types built here are the same ones ToMessages turns
 * back into request content.
 */
namespace QUAROTRO.Core.Ai
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using Anthropic;
    using Anthropic.Models.Messages;
    using QUAROTRO.Core.Tools;

    using A = Anthropic.Models.Messages;

    public sealed class AnthropicBackend : IChatBackend
    {
        private readonly AnthropicClient _client;

        public AnthropicBackend(string apiKey = null)
        {
            // When no key is passed, the ANTHROPIC_API_KEY environment variable is used; if that
            // is unset too, the key stays null.
            _client = new AnthropicClient { ApiKey = apiKey ?? Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") };
        }

        public string Name => "Anthropic";
        public bool IsLocalEndpoint => false;
        public string DefaultModel => "claude-opus-4-8";

        public async Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct = default)
        {
            // Only the items of the single page returned by this call are mapped.
            var page = await _client.Models.List(null, ct).ConfigureAwait(false);
            return page.Items.Select(m => new ModelInfo(m.ID, m.DisplayName)).ToList();
        }

        public async IAsyncEnumerable<ChatStreamEvent> StreamTurnAsync(ChatTurnRequest request, [EnumeratorCancellation] CancellationToken ct = default)
        {
            var createParams = new MessageCreateParams
            {
                Model = request.Model,
                MaxTokens = request.MaxTokens,
                System = request.SystemPrompt,
                Tools = request.Tools.Select(t => new ToolUnion(ToAnthropicTool(t), null)).ToList(),
                Messages = ToMessages(request.History),
            };

            // State carried across stream events: blocks holds finished content in order,
            // toolUseId and toolName mark an open tool-use block, and the two buffers hold partial
            // input JSON and text until a block stops.
            var blocks = new List<ChatBlock>();
            string? toolUseId = null, toolName = null;
            var inputJsonBuffer = new StringBuilder();
            var textBuffer = new StringBuilder();
            // Kept as the result when no message delta reports a stop reason.
            var stopReason = "end_turn";
            long inputTokens = 0, outputTokens = 0;

            await foreach (var evt in _client.Messages.CreateStreaming(createParams, ct).ConfigureAwait(false))
            {
                if (evt.TryPickStart(out var startEvt))
                {
                    // Input tokens come from the message start event, and output tokens come from
                    // the later message delta.
                    inputTokens = startEvt.Message.Usage.InputTokens;
                    continue;
                }
                if (evt.TryPickContentBlockStart(out var blockStart))
                {
                    if (blockStart.ContentBlock.TryPickToolUse(out var tu))
                    {
                        toolUseId = tu.ID;
                        toolName = tu.Name;
                        // Clears JSON left from an earlier tool block so that each call's input is
                        // parsed on its own.
                        inputJsonBuffer.Clear();
                    }
                    continue;
                }
                if (evt.TryPickContentBlockDelta(out var deltaEvt))
                {
                    if (deltaEvt.Delta.TryPickText(out var textDelta))
                    {
                        textBuffer.Append(textDelta.Text);
                        // Text goes to the caller at once and is also buffered, so the completed
                        // turn still holds the full text block.
                        yield return new ChatStreamEvent.TextDelta(textDelta.Text);
                    }
                    else if (deltaEvt.Delta.TryPickInputJson(out var jsonDelta))
                    {
                        // Tool input arrives as fragments that are valid JSON only once joined, so
                        // nothing is parsed until the block stops.
                        inputJsonBuffer.Append(jsonDelta.PartialJson);
                    }
                    continue;
                }
                if (evt.TryPickContentBlockStop(out var stopEvt))
                {
                    if (toolUseId != null && toolName != null)
                    {
                        // A tool call with no input deltas becomes an empty object, because
                        // parsing an empty string would throw.
                        var jsonText = inputJsonBuffer.Length > 0 ? inputJsonBuffer.ToString() : "{}";
                        using var doc = JsonDocument.Parse(jsonText);
                        // The clone detaches the element from the JsonDocument, which is disposed
                        // when this scope ends.
                        var elem = doc.RootElement.Clone();
                        blocks.Add(new ChatBlock.ToolUse(toolUseId, toolName, elem));
                        yield return new ChatStreamEvent.ToolCallRequested(toolUseId, toolName, elem);
                        toolUseId = null;
                        toolName = null;
                    }
                    else if (textBuffer.Length > 0)
                    {
                        // Any other block stop closes a text block, and flushing here keeps text
                        // from consecutive blocks as separate blocks.
                        blocks.Add(new ChatBlock.Text(textBuffer.ToString()));
                        textBuffer.Clear();
                    }
                    continue;
                }
                if (evt.TryPickDelta(out var msgDelta))
                {
                    // The stop reason is reduced to two values: a reason whose name contains
                    // "tool" becomes "tool_use", and any other reason, such as a max-tokens stop,
                    // becomes "end_turn".
                    if (msgDelta.Delta.StopReason is { } sr)
                        stopReason = sr.ToString().ToLowerInvariant().Contains("tool") ? "tool_use" : "end_turn";
                    outputTokens = msgDelta.Usage.OutputTokens;
                }
            }

            // Flushes text that no block stop event closed before the stream ended.
            if (textBuffer.Length > 0)
                blocks.Add(new ChatBlock.Text(textBuffer.ToString()));

            // Always the final event, sent after the stream has been fully read.
            yield return new ChatStreamEvent.TurnCompleted(stopReason, blocks, new TokenUsage(inputTokens, outputTokens));
        }

        /// <summary>
        /// Only the "properties" and "required" members of the schema are copied, so other
        /// top-level schema keys are dropped; a missing member yields an empty dictionary or list.
        /// </summary>
        private static A.Tool ToAnthropicTool(ToolDefinition def)
        {
            var props = new Dictionary<string, JsonElement>();
            if (def.InputSchema.TryGetProperty("properties", out var propsEl))
                foreach (var p in propsEl.EnumerateObject()) props[p.Name] = p.Value.Clone();
            var required = def.InputSchema.TryGetProperty("required", out var reqEl)
                ? reqEl.EnumerateArray().Select(r => r.GetString()!).ToList()
                : new List<string>();
            return new A.Tool
            {
                Name = def.Name,
                Description = def.Description,
                InputSchema = new A.InputSchema { Properties = props, Required = required },
            };
        }

        /// <summary>
        /// User entries become user messages with plain content, and assistant entries become lists
        /// of text and tool-use blocks. Tool results are sent as a user message made of tool_result
        /// blocks, as the Messages API expects tool results to come from the user role.
        /// </summary>
        private static List<MessageParam> ToMessages(IReadOnlyList<ChatEntry> history)
        {
            var result = new List<MessageParam>();
            foreach (var entry in history)
            {
                switch (entry)
                {
                    case ChatEntry.User user:
                        result.Add(new MessageParam { Role = A.Role.User, Content = user.Content });
                        break;
                    case ChatEntry.Assistant a:
                        var blocks = new List<ContentBlockParam>();
                        foreach (var b in a.Blocks)
                        {
                            switch (b)
                            {
                                case ChatBlock.Text t: blocks.Add(new TextBlockParam { Text = t.Content }); break;
                                case ChatBlock.ToolUse tu:
                                    var props = new Dictionary<string, JsonElement>();
                                    // Arguments that are not an object, such as null or an array,
                                    // are sent as an empty input object.
                                    if (tu.Arguments.ValueKind == JsonValueKind.Object)
                                        foreach (var p in tu.Arguments.EnumerateObject()) props[p.Name] = p.Value.Clone();
                                    blocks.Add(new ToolUseBlockParam { ID = tu.Id, Name = tu.Name, Input = props });
                                    break;
                            }
                        }
                        // An assistant entry with no text or tool-use blocks is skipped rather
                        // than sent with empty content.
                        if (blocks.Count > 0)
                            result.Add(new MessageParam { Role = A.Role.Assistant, Content = blocks });
                        break;
                    case ChatEntry.ToolResults tr:
                        var results = tr.Results.Select(r => (ContentBlockParam)new ToolResultBlockParam { ToolUseID = r.ToolUseId, Content = r.ResultJson }).ToList();
                        result.Add(new MessageParam { Role = A.Role.User, Content = results });
                        break;
                }
            }
            return result;
        }
    }
}
