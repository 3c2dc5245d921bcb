using System.Globalization;
using System.Text.Json;

namespace QUAROTRO.Core.Tools;

/// <summary>A tool call the model made with an argument the tool cannot use; the message goes back to it.</summary>
public sealed class ToolArgumentException(string message) : Exception(message);

/// <summary>The JSON Schema pieces the tool definitions are built from.</summary>
public static class Schema
{
    /// <summary>An object schema; <paramref name="properties"/> is an anonymous object or a dictionary of schemas.</summary>
    public static JsonElement Object(object properties, params string[] required) =>
        JsonSerializer.SerializeToElement(new { type = "object", properties, required });

    public static JsonElement Object(Dictionary<string, JsonElement> properties, params string[] required) =>
        Object((object)properties, required);

    public static JsonElement String(string description) => Typed("string", description);

    public static JsonElement Number(string description) => Typed("number", description);

    public static JsonElement Integer(string description) => Typed("integer", description);

    public static JsonElement Enum(string description, params string[] values) =>
        JsonSerializer.SerializeToElement(new { type = "string", description, @enum = values });

    private static JsonElement Typed(string type, string description) =>
        JsonSerializer.SerializeToElement(new { type, description });
}

/// <summary>Reads a tool call's arguments; numbers sent as text are read as numbers.</summary>
public static class Args
{
    public static string ReqString(JsonElement args, string name) =>
        OptString(args, name) ?? throw new ToolArgumentException($"missing required argument '{name}'");

    /// <summary>Null when the argument is absent, null or blank.</summary>
    public static string? OptString(JsonElement args, string name)
    {
        if (!TryGet(args, name, out var v)) return null;
        var text = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    public static double? OptDouble(JsonElement args, string name)
    {
        if (!TryGet(args, name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        if (v.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(v.GetString())) return null;
        return v.ValueKind == JsonValueKind.String
               && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d
            : throw new ToolArgumentException($"argument '{name}' must be a number");
    }

    public static long? OptLong(JsonElement args, string name) =>
        OptDouble(args, name) is { } d
            ? d == Math.Floor(d) ? (long)d : throw new ToolArgumentException($"argument '{name}' must be a whole number")
            : null;

    /// <summary>The 1-based page, 1 when absent.</summary>
    public static int Page(JsonElement args) => (int)Math.Clamp(OptLong(args, "page") ?? 1, 1, int.MaxValue);

    /// <summary>Rows per page: <paramref name="def"/> when absent, never above <paramref name="max"/>.</summary>
    public static int PageSize(JsonElement args, int def = 25, int max = 100) =>
        (int)Math.Clamp(OptLong(args, "pageSize") ?? def, 1, max);

    private static bool TryGet(JsonElement args, string name, out JsonElement value)
    {
        value = default;
        return args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out value)
               && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);
    }
}
