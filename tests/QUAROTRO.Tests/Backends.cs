using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using LlmStandIn;
using QUAROTRO.Core.Ai;

namespace QUAROTRO.Tests;

/// <summary>A backend that plays a fixed script, for the chat-loop rules where no server is the point.</summary>
internal sealed class ScriptedBackend(Func<ChatTurnRequest, IEnumerable<ChatStreamEvent>> script) : IChatBackend
{
    public List<ChatTurnRequest> Requests { get; } = [];
    public string Name => "scripted";
    public bool IsLocalEndpoint => true;
    public string DefaultModel => "scripted-1";

    public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ModelInfo>>([new ModelInfo(DefaultModel)]);

    public async IAsyncEnumerable<ChatStreamEvent> StreamTurnAsync(ChatTurnRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        Requests.Add(request);
        foreach (var e in script(request))
        {
            await Task.Yield();
            yield return e;
        }
    }

    /// <summary>A text answer streamed in the given pieces.</summary>
    public static IEnumerable<ChatStreamEvent> Says(params string[] pieces) =>
        pieces.Select(p => (ChatStreamEvent)new ChatStreamEvent.TextDelta(p))
            .Append(new ChatStreamEvent.TurnCompleted("end_turn", [new ChatBlock.Text(string.Concat(pieces))], new TokenUsage(5, 7)));
}

internal static class StandIn
{
    /// <summary>The model stand-in on a free loopback port.</summary>
    public static StandInServer Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return StandInServer.Start(port);
    }
}
