using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The managed browser grant: the extra AI hosts the effective bundle lists, beyond the catalog,
/// handed to the browser side so the extension governs them too. The code names neither the key
/// nor the location, so both are plain names chosen here: the bundle's
/// <c>browser_extra_hosts</c> (a string array, under <c>effective</c> or at the root) and
/// browser-host-grant.json (<c>{"hosts": [...]}</c>) in the machine policy folder.
/// </summary>
public static class BrowserHostGrant
{
    public static string GrantPath => Path.Combine(PolicyPaths.MachinePolicyDir, "browser-host-grant.json");

    /// <summary>Writes the grant when its host list changed, logging the hosts added and removed.</summary>
    public static void ApplyFromEffective(string effectiveJson, Action<string> log)
    {
        var root = JsonNode.Parse(effectiveJson) as JsonObject;
        var effective = root?["effective"] as JsonObject ?? root;
        var wanted = Hosts(effective?["browser_extra_hosts"] as JsonArray);
        var current = Hosts((File.Exists(GrantPath) ? JsonNode.Parse(File.ReadAllText(GrantPath)) : null)?["hosts"] as JsonArray);
        if (File.Exists(GrantPath) && wanted.SequenceEqual(current)) return;

        var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { ["hosts"] = wanted });
        if (!PolicyDirSecurity.WriteProtected(GrantPath, body, log)) return;
        log($"BrowserHostGrant: {wanted.Count} extra AI host(s) granted; added [{string.Join(", ", wanted.Except(current))}]"
            + $", removed [{string.Join(", ", current.Except(wanted))}]");
    }

    /// <summary>Lower-cased, trimmed, distinct and sorted, so an equal list compares equal.</summary>
    private static List<string> Hosts(JsonArray? hosts) =>
        (hosts ?? new JsonArray()).Select(h => h is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim().ToLowerInvariant() : "")
            .Where(h => h.Length > 0).Distinct().Order(StringComparer.Ordinal).ToList();
}
