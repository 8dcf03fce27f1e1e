using System.Text.Json;

namespace Alrolio.Hook;

/// <summary>
/// Format-agnostic JSON utilities used by <see cref="CursorAdapter"/>.
/// </summary>
internal static class JsonHelpers
{
    /// <summary>
    /// Numbers keep their literal text and booleans become "true"/"false"; objects, arrays, null
    /// and missing keys all give "".
    /// </summary>
    public static string GetString(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object) return "";
        if (!e.TryGetProperty(name, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };
    }

    public static object? GetRaw(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        if (!e.TryGetProperty(name, out var v)) return null;
        // Clone gives a standalone element that no longer depends on the source document's
        // lifetime.
        return v.Clone();
    }
}
