/*
 * Writes diagnostic records as JSON Lines to hook.activity.jsonl in the Alrolio\logs folder under
 * local application data. Record logs a request (method, url, status, timing, size), and
 * RecordVerdict logs a policy decision. Both build one JSON object by hand through AppendKv and
 * AppendNum. Both start with the same ts, daemon and pid fields and append the object with a
 * trailing newline.
 */
using System.Text;
using System.Text.Json;

namespace Alrolio.Hook;

/// <summary>
/// One JSON line per call, appended to the local activity log. Logging must
/// never throw: a lost diagnostic is not worth a wrong answer.
/// </summary>
public static class ActivityLog
{
    public const string Daemon = "hook";

    /// <summary>
    /// Fields go in a fixed order: ts, daemon, pid, method, url, status, ms, bytes, then summary
    /// and error only when they are non-empty, so a call with both null writes eight fields. Any
    /// exception, from creating the folder to the append, is swallowed and the record is lost.
    /// </summary>
    public static void Record(string method, string url, int status, int ms, int bytes,
        string? summary = null, string? error = null)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Alrolio", "logs");
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            sb.Append('{');
            AppendKv(sb, "ts", IsoNow()); sb.Append(',');
            AppendKv(sb, "daemon", Daemon); sb.Append(',');
            AppendNum(sb, "pid", Environment.ProcessId); sb.Append(',');
            AppendKv(sb, "method", method); sb.Append(',');
            AppendKv(sb, "url", url); sb.Append(',');
            AppendNum(sb, "status", status); sb.Append(',');
            AppendNum(sb, "ms", ms); sb.Append(',');
            AppendNum(sb, "bytes", bytes);
            if (!string.IsNullOrEmpty(summary)) { sb.Append(','); AppendKv(sb, "summary", summary); }
            if (!string.IsNullOrEmpty(error)) { sb.Append(','); AppendKv(sb, "error", error); }
            sb.Append("}\n");
            var file = Path.Combine(dir, "hook.activity.jsonl");
            File.AppendAllText(file, sb.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Verdict record: the tool, the action taken and, when present, the
    /// rule and reason behind it.
    /// </summary>
    public static void RecordVerdict(string toolName, string action, string? rule, string? reason)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Alrolio", "logs");
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            sb.Append('{');
            AppendKv(sb, "ts", IsoNow()); sb.Append(',');
            AppendKv(sb, "daemon", Daemon); sb.Append(',');
            AppendNum(sb, "pid", Environment.ProcessId); sb.Append(',');
            // The kind field tells verdict lines apart from Record lines in the shared file,
            // because Record lines carry no kind.
            AppendKv(sb, "kind", "verdict"); sb.Append(',');
            AppendKv(sb, "tool", toolName); sb.Append(',');
            AppendKv(sb, "action", action);
            if (!string.IsNullOrEmpty(rule)) { sb.Append(','); AppendKv(sb, "rule", rule!); }
            if (!string.IsNullOrEmpty(reason)) { sb.Append(','); AppendKv(sb, "reason", reason!); }
            sb.Append("}\n");
            var file = Path.Combine(dir, "hook.activity.jsonl");
            File.AppendAllText(file, sb.ToString());
        }
        catch { }
    }

    /// <summary>
    /// The key is written unescaped, so it must be a plain literal. The value goes through
    /// JsonSerializer, which adds the quotes and escapes quotes, backslashes and control
    /// characters, so each record stays on one line.
    /// </summary>
    private static void AppendKv(StringBuilder sb, string key, string value)
    {
        sb.Append('"').Append(key).Append("\":");
        sb.Append(JsonSerializer.Serialize(value));
    }

    private static void AppendNum(StringBuilder sb, string key, int n)
    {
        sb.Append('"').Append(key).Append("\":").Append(n);
    }

    // ISO-8601 with a Z suffix, so ordering between records is a string compare.
    public static string IsoNow() => DateTime.UtcNow.ToString("O");
}
