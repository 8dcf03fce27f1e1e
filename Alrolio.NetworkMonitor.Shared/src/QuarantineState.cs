using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The device quarantine latch: a small JSON file (active, process_names, reason) in the machine
/// policy folder. The policy daemon writes it when the latch engages or releases; the network
/// monitor folds the active process names into its block filters.
/// </summary>
public static class QuarantineState
{
    public static string StatePath => Path.Combine(PolicyPaths.MachinePolicyDir, "quarantine.json");

    private sealed record Stored(
        [property: JsonPropertyName("active")] bool Active,
        [property: JsonPropertyName("process_names")] List<string>? ProcessNames,
        [property: JsonPropertyName("reason")] string? Reason);

    private static readonly object Gate = new();
    private static DateTime? _cachedMtime;
    private static IReadOnlyList<string> _cachedNames = Array.Empty<string>();

    /// <summary>The latch as it is on disk now; a missing or unreadable file reads as released.</summary>
    public static (bool Active, IReadOnlyList<string> Processes) ReadUncached()
    {
        try
        {
            if (!File.Exists(StatePath)) return (false, Array.Empty<string>());
            var s = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(StatePath));
            return s is null ? (false, Array.Empty<string>()) : (s.Active, s.ProcessNames ?? new List<string>());
        }
        catch
        {
            return (false, Array.Empty<string>());
        }
    }

    public static bool Write(bool active, IReadOnlyList<string> processes, string reason) =>
        PolicyDirSecurity.WriteProtected(StatePath,
            JsonSerializer.SerializeToUtf8Bytes(new Stored(active, processes.ToList(), reason)), null);

    /// <summary>The process names of an active latch, empty when released. The file is re-read only
    /// when its write time changes, so a caller can poll this cheaply.</summary>
    public static IReadOnlyList<string> ProcessNames()
    {
        DateTime? mtime;
        try { mtime = File.Exists(StatePath) ? File.GetLastWriteTimeUtc(StatePath) : null; }
        catch { mtime = null; }
        lock (Gate)
        {
            if (mtime != _cachedMtime)
            {
                var (active, processes) = ReadUncached();
                _cachedNames = active ? processes : Array.Empty<string>();
                _cachedMtime = mtime;
            }
            return _cachedNames;
        }
    }
}
