using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// A cached decision for one exact file content (by SHA-256). Identical bytes get
/// the same verdict, so the content scan runs once per unique file rather than
/// once per upload.
/// </summary>
public static class FileVerdictRegistry
{
    /// <summary>A cached verdict is served within this window; older entries
    /// read as a miss and the file is scanned afresh.</summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromDays(7);

    public sealed record Entry(
        [property: JsonPropertyName("hash")] string Hash,
        [property: JsonPropertyName("verdict")] string Verdict,
        [property: JsonPropertyName("types")] string[] Types,
        [property: JsonPropertyName("reason")] string? Reason,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("bytes")] int Bytes,
        [property: JsonPropertyName("extractor")] string Extractor,
        [property: JsonPropertyName("decided_at")] double DecidedAt);

    private static string PathFor(string hash)
    {
        // Shard by the first two hex chars so one directory never holds
        // every entry.
        var shard = hash.Length >= 2 ? hash[..2] : "00";
        return Path.Combine(PolicyPaths.FileVerdictsDir, shard, hash + ".json");
    }

    /// <summary>The cached decision, or null when absent or past its TTL (a miss
    /// means re-scan). Any IO failure reads as a miss — cold is safe, the scan
    /// simply runs.</summary>
    public static Entry? Get(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return null;
        try
        {
            var path = PathFor(hash);
            if (!File.Exists(path)) return null;
            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllBytes(path));
            if (entry is null) return null;
            // DecidedAt is Unix seconds; with a 7-day TTL an entry stays valid until age exceeds
            // 604800 seconds.
            var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - entry.DecidedAt;
            // An entry decided in the future gives a negative age and is served.
            return age > Ttl.TotalSeconds ? null : entry;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Record a verdict, temp-then-rename so a concurrent reader
    /// never sees a torn write.</summary>
    public static void Put(Entry e)
    {
        try
        {
            var path = PathFor(e.Hash);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A fixed temp name per hash means two concurrent writers of the same hash share one
            // temp file; the entries carry the same content key, so either result is acceptable.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(e));
            // Overwrite replaces an older or expired entry for the same hash in place.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Best effort: a lost write re-scans on the next encounter.
        }
    }
}
