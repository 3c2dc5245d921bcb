using System.Text.Json;
using QUAROTRO.Core.Tools.Handlers;

namespace QUAROTRO.Core.Tools;

/// <summary>
/// The tools the model may call, and the one place they run. A bad argument or an unknown tool
/// comes back to the model as an error result it can read, never as a crash.
/// </summary>
public sealed class ToolRegistry
{
    public static IReadOnlyList<ToolDefinition> AllTools { get; } =
    [
        MatchTools.GetDatabaseSummary, MatchTools.ListProfiles, MatchTools.GetMatches,
        MatchTools.GetMatchDetail, MatchTools.GetSharedMatches, MatchTools.GetSegments,
        MatchTools.GetChromosomeOverlap, AncestryTools.GetAncestors, AncestryTools.SearchAncestors,
        AncestryTools.ResolvePerson, AncestryTools.GetCommonAncestors, AncestryTools.GetAncestorHubs,
        AncestryTools.GetNotes,
    ];

    public ToolRegistry(ToolContext context)
    {
        Context = context;
        // A tool that reads ancestor hubs is offered only where the store has them.
        Available = AllTools.Where(t => !t.RequiresAncestorHubs || context.Store.HasAncestorHubs).ToList();
    }

    public ToolContext Context { get; }

    /// <summary>The tools offered to the model for this store.</summary>
    public IReadOnlyList<ToolDefinition> Available { get; }

    /// <summary>Runs one tool call and returns its result as JSON.</summary>
    public async Task<string> ExecuteAsync(string name, JsonElement args, CancellationToken ct = default)
    {
        var tool = Available.FirstOrDefault(t => t.Name == name);
        if (tool is null)
            return Error($"unknown tool '{name}'; available: {string.Join(", ", Available.Select(t => t.Name))}");
        try
        {
            return JsonSerializer.Serialize(await tool.Handler(Context, args, ct).ConfigureAwait(false));
        }
        catch (ToolArgumentException ex)
        {
            return Error(ex.Message);
        }
    }

    private static string Error(string message) => JsonSerializer.Serialize(new { error = message });
}
