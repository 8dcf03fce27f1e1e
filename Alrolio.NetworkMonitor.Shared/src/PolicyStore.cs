using System.Text.Json;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The machine policy the network monitor enforces: machine-policy.json as the policy daemon writes
/// it, with its <c>block_processes</c> and <c>block_domains</c> lists. Re-read when the file changes.
/// </summary>
public sealed class PolicyStore
{
    public static PolicyStore Shared { get; } = new();

    private readonly object _lock = new();
    private DateTime? _loadedMtime;
    private (int domains, int procs) _counts;

    private PolicyStore() => ReloadIfChanged();

    /// <summary>Blocked domains and blocked processes in the policy last read.</summary>
    public (int domains, int procs) RuleCounts
    {
        get { lock (_lock) return _counts; }
    }

    /// <summary>Re-reads the policy when its write time differs from the last read; a missing file
    /// counts as no rules, and an unreadable one keeps the last counts.</summary>
    public void ReloadIfChanged()
    {
        var path = PolicyPaths.MachinePolicyPath;
        try
        {
            DateTime? mtime = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
            lock (_lock)
            {
                if (mtime == _loadedMtime && _loadedMtime != null) return;
                if (mtime == null)
                {
                    (_counts, _loadedMtime) = ((0, 0), null);
                    return;
                }
            }
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var counts = (Count(doc.RootElement, "block_domains"), Count(doc.RootElement, "block_processes"));
            lock (_lock) (_counts, _loadedMtime) = (counts, mtime);
        }
        catch
        {
            // A torn or unreadable write keeps the last counts until the next change.
        }
    }

    /// <summary>Non-blank string entries of one list.</summary>
    private static int Count(JsonElement root, string key) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Count(e => e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString()))
            : 0;
}
