using System.Text.Json;

namespace Alrolio.NetworkMonitor;

/// <summary>
/// Records each flow upload attempt to a JSON-lines activity log and keeps
/// the latest result in memory.
/// </summary>
internal static class FlowUploaderActivityLog
{
    public const string DaemonName = "flow-uploader";

    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Alrolio", "logs");
    private static readonly string LogFile = Path.Combine(LogDir, "flow-uploader.activity.jsonl");
    private static readonly object _lock = new();

    /// <summary>
    /// Set before any file work, so status display reflects the attempt even when the log directory
    /// or file cannot be written.
    /// </summary>
    public static (DateTime Ts, int Status, string? Error)? LastUpload { get; private set; }

    public static void Record(string method, string url, int status, long ms, int events, string? error = null)
    {
        LastUpload = (DateTime.UtcNow, status, error);
        try { Directory.CreateDirectory(LogDir); } catch { return; }

        // Sorted keys give every line the same field order; "error" is added only when non-empty,
        // so successful uploads omit it.
        var dict = new SortedDictionary<string, object?>
        {
            ["ts"] = DateTime.UtcNow.ToString("O"),
            ["daemon"] = DaemonName,
            ["pid"] = Environment.ProcessId,
            ["method"] = method,
            ["url"] = url,
            ["status"] = status,
            ["ms"] = ms,
            ["events"] = events,
        };
        if (!string.IsNullOrEmpty(error)) dict["error"] = error;

        byte[] bytes;
        try { bytes = JsonSerializer.SerializeToUtf8Bytes(dict); } catch { return; }

        // The lock keeps lines from concurrent callers in this process from interleaving;
        // FileShare.Read lets other processes read the log while it is being appended.
        lock (_lock)
        {
            try
            {
                using var f = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.Read);
                f.Write(bytes, 0, bytes.Length);
                // One object per line, terminated by a newline, as JSON-lines requires.
                f.WriteByte((byte)'\n');
            }
            catch
            {
                // Log file may be unavailable; skip.
            }
        }
    }
}
