/*
 * Each call builds one entry, serializes it to UTF-8 JSON outside the lock, then appends it plus a
 * newline under the lock, so concurrent callers never interleave partial lines.
 */
using System.Text.Json;

namespace Alrolio.PolicyDaemon;

/// <summary>
/// File-backed JSONL activity log for the local monitor —
/// <c>%ProgramData%\Alrolio\logs\policy-daemon.activity.jsonl</c>. Writes
/// are lock-guarded; any failure (read-only fs) is swallowed — a logging fault
/// must never fail the caller.
/// </summary>
internal static class ActivityLog
{
    public const string DaemonName = "policy-daemon";

    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Alrolio", "logs");

    private static readonly string LogFile = Path.Combine(LogDir, "policy-daemon.activity.jsonl");

    private static readonly object _lock = new();

    public static void Record(string method, string url, int status, long ms, int bytes,
                              string? summary = null, string? error = null)
    {
        try { Directory.CreateDirectory(LogDir); } catch { return; }
        // Keys are kept sorted, so every line lists its fields in the same order no matter the
        // insertion order below.
        var entry = new SortedDictionary<string, object?>
        {
            ["ts"] = DateTime.UtcNow.ToString("O"),
            ["daemon"] = DaemonName,
            ["pid"] = Environment.ProcessId,
            ["method"] = method,
            ["url"] = url,
            ["status"] = status,
            ["ms"] = ms,
            ["bytes"] = bytes,
        };
        // Optional fields are left out entirely when null or empty, not written as null.
        if (!string.IsNullOrEmpty(summary)) entry["summary"] = summary;
        if (!string.IsNullOrEmpty(error)) entry["error"] = error;
        byte[] bytesOut;
        // Serializing before taking the lock keeps the locked section to the file write alone.
        try { bytesOut = JsonSerializer.SerializeToUtf8Bytes(entry); }
        catch { return; }
        lock (_lock)
        {
            try
            {
                // The file is reopened per call in append mode; FileShare.Read lets others read it
                // meanwhile.
                using var f = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.Read);
                f.Write(bytesOut, 0, bytesOut.Length);
                // The trailing newline makes each entry exactly one line.
                f.WriteByte((byte)'\n');
            }
            catch { }
        }
    }
}
