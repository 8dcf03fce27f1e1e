using System.Text.Json;

namespace Alrolio.Hook;

/// <summary>
/// Per-run ledger of already-flushed LlmCall record ids.
///
/// <para>Ledger shape: a JSON array of id strings, stored at
/// <c>~/.alrolio/cc-dedupe[/&lt;ALROLIO_PROJECT_KEY&gt;]/&lt;run_id&gt;.json</c>.
/// Each run has its own file, so a new run starts from an empty set.</para>
/// </summary>
public static class LlmCallDedupe
{
    public static string Path(string runId)
    {
        var baseDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alrolio", "cc-dedupe");
        var projectKey = (Environment.GetEnvironmentVariable("ALROLIO_PROJECT_KEY") ?? "").Trim();
        // The project key is used as a raw path segment, so different keys keep separate ledgers
        // for the same run id.
        if (!string.IsNullOrEmpty(projectKey)) baseDir = System.IO.Path.Combine(baseDir, projectKey);
        return System.IO.Path.Combine(baseDir, runId + ".json");
    }

    /// <summary>The flushed id set for <paramref name="runId"/>. An empty run id,
    /// a missing file, malformed JSON or a non-array document all read as EMPTY.</summary>
    public static HashSet<string> Load(string runId)
    {
        if (string.IsNullOrEmpty(runId)) return new HashSet<string>();
        var ledgerPath = Path(runId);
        if (!File.Exists(ledgerPath)) return new HashSet<string>();
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllBytes(ledgerPath));
            // A top-level non-array value is still valid JSON, so it is rejected here and not by
            // the catch below.
            if (json.RootElement.ValueKind != JsonValueKind.Array) return new HashSet<string>(); // scalar `123` parses too
            var set = new HashSet<string>();
            foreach (var e in json.RootElement.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String) set.Add(e.GetString() ?? "");
            return set;
        }
        catch { return new HashSet<string>(); }
    }

    /// <summary>Replaces the run's id set (temp file + move);
    /// failures are swallowed.</summary>
    public static void Save(string runId, IEnumerable<string> ids)
    {
        if (string.IsNullOrEmpty(runId)) return;
        var ledgerPath = Path(runId);
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ledgerPath)!);
            // Ids are sorted so the same set always writes the same bytes. Duplicates in ids are
            // not removed here.
            var body = JsonSerializer.SerializeToUtf8Bytes(ids.OrderBy(s => s).ToArray());
            var tmp = ledgerPath + ".tmp";
            File.WriteAllBytes(tmp, body);
            // Writing to a temp file and then moving it over the ledger keeps a crash from leaving
            // a half-written file that Load would read as empty.
            File.Move(tmp, ledgerPath, overwrite: true);
        }
        catch { }
    }
}
