namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Browser presence markers: the browser extension drops one file per browser family (the file's
/// name, e.g. "chrome.json" or "edge") into extension-active, and its write time is when that family
/// was last seen.
/// </summary>
public static class BrowserFamily
{
    public static string MarkerDir => Path.Combine(PolicyPaths.UserWritableDir, "extension-active");
    public static string LegacyMarkerDir => Path.Combine(PolicyPaths.MachinePolicyDir, "extension-active");

    /// <summary>Browser family → last-seen time (ISO 8601, UTC), the newest marker across every
    /// source folder (per-user, legacy and each profile's fallback).</summary>
    public static IReadOnlyDictionary<string, string> LastSeenByFamily()
    {
        var latest = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in UserWritableLayout.CollectFiles("extension-active", "*"))
        {
            try
            {
                var family = Path.GetFileNameWithoutExtension(f);
                var seen = File.GetLastWriteTimeUtc(f);
                if (family.Length > 0 && (!latest.TryGetValue(family, out var prev) || seen > prev))
                    latest[family] = seen;
            }
            catch { }
        }
        return latest.ToDictionary(kv => kv.Key, kv => kv.Value.ToString("o"), StringComparer.OrdinalIgnoreCase);
    }
}
