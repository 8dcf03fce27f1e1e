/*
 * Builds one JSON object per recorded HTTP call and appends it as a line to a per-user log file,
 * swallowing every failure so callers such as ObserveClient.Post can log without guarding.
 */
using System.Text.Json;

namespace Alrolio.CoworkWatcher;

/// <summary>
/// Appends one JSON line per outbound HTTP call to
/// %LOCALAPPDATA%\Alrolio\logs\cowork-watcher.activity.jsonl. Never throws.
/// </summary>
public static class ActivityLog
{
    private const string Daemon = "cowork-watcher";

    public static void Record(string method, string url, int status, int ms, int bytes, string? summary = null, string? error = null)
    {
        try
        {
            // The folder is created on each call, so a removed logs directory is recreated on the
            // next record.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alrolio", "logs");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "cowork-watcher.activity.jsonl");

            var entry = new Dictionary<string, object?>
            {
                ["ts"] = DateTime.UtcNow.ToString("O"),
                ["daemon"] = Daemon,
                ["pid"] = Environment.ProcessId,
                ["method"] = method,
                ["url"] = url,
                ["status"] = status,
                ["ms"] = ms,
                ["bytes"] = bytes,
            };
            // An empty or null summary or error is left out of the object rather than written as
            // null.
            if (!string.IsNullOrEmpty(summary)) entry["summary"] = summary;
            if (!string.IsNullOrEmpty(error)) entry["error"] = error;

            var line = JsonSerializer.Serialize(entry) + "\n";
            File.AppendAllText(path, line);
        }
        catch
        {
        }
    }
}
