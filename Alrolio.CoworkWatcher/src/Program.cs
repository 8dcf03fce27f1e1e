using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.CoworkWatcher;

/// <summary>
/// AlrolioCoworkWatcher &lt;audit folder&gt; [--dry-run] [--once]: reads the lines each Cowork
/// audit.jsonl under the folder gained since the last pass, parses them with
/// <see cref="AuditParser"/> and sends them as steps (and LLM calls) of today's daily run, a pass
/// every few seconds until stopped. Each file's offset is kept in a state file beside the activity
/// log, so a restart never sends a line twice.
/// </summary>
public static class Program
{
    private const string AgentType = "claude-cowork";
    private static readonly TimeSpan PassInterval = TimeSpan.FromSeconds(5);

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Alrolio", "logs",
        "cowork-watcher.state.json");

    public static int Main(string[] args)
    {
        var dryRun = args.Contains("--dry-run");
        var once = args.Contains("--once");
        var folder = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
        if (folder is null)
        {
            Console.Error.WriteLine("usage: AlrolioCoworkWatcher <audit folder> [--dry-run] [--once]");
            return 2;
        }
        // Offsets are keyed by file path, so one folder spelled two ways must give the same keys.
        folder = Path.GetFullPath(folder);

        var (apiKey, apiUrl) = AlrolioConfig.ResolveConnectCredentials();
        if ((string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(apiUrl)) && !dryRun)
        {
            Console.Error.WriteLine($"No api_url/api_key: set [connect] in {AlrolioConfig.UserConfigPath} or {AlrolioConfig.MachineConfigPath}.");
            return 1;
        }

        var client = new ObserveClient(apiUrl, apiKey, dryRun);
        var slug = AgentSlug();
        var state = WatchState.Load(StatePath);
        while (true)
        {
            // A dry run sends nothing, so it must not mark any line as sent; a pass that moved no
            // offset leaves the state file as it is.
            if (Pass(folder, client, slug, state) && !dryRun) state.Save(StatePath);
            if (once) return 0;
            Thread.Sleep(PassInterval);
        }
    }

    /// <summary>agent_slug of [claude-cowork], else [connect], in the user then the machine config file.</summary>
    private static string AgentSlug()
    {
        foreach (var path in new[] { AlrolioConfig.UserConfigPath, AlrolioConfig.MachineConfigPath })
            foreach (var section in new[] { AgentType, AlrolioConfig.ConnectSection })
                if (AlrolioConfig.ReadIniSection(path, section).GetValueOrDefault("agent_slug", "") is { Length: > 0 } slug)
                    return slug;
        return "";
    }

    /// <returns>whether any file's offset moved</returns>
    internal static bool Pass(string folder, ObserveClient client, string slug, WatchState state)
    {
        var events = new List<CoworkEvent>();
        var offsets = new Dictionary<string, long>();
        foreach (var file in Directory.EnumerateFiles(folder, "audit.jsonl", SearchOption.AllDirectories))
        {
            var (lines, offset) = ReadNewLines(file, state.Offsets.GetValueOrDefault(file));
            offsets[file] = offset;
            foreach (var line in lines)
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    events.AddRange(AuditParser.Parse(doc.RootElement.Clone()));
                }
                catch (JsonException)
                {
                    // Not JSON: skipped, and the pass goes on.
                }
            }
        }

        if (events.Count > 0)
        {
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var run = client.StartDailyRun(slug, AgentType, today, HardwareIdentity.TryRead());
            // Without today's run nothing is sent and no offset moves, so the next pass retries.
            if (run is null || string.IsNullOrEmpty(run.RunId)) return false;
            if (run.RunId != state.RunId) (state.RunId, state.Position) = (run.RunId, 0);

            var newSessions = events.Select(e => e.SessionId)
                .Where(s => s.Length > 0 && !state.Sessions.Contains(s)).Distinct().ToList();
            if (client.RegisterSessionDevice(newSessions)) state.Sessions.UnionWith(newSessions);

            var steps = events.Select(e => Step(e, state.Position++)).ToList();
            if (!client.RecordSteps(run.RunId, steps))
            {
                state.Position -= steps.Count;
                return false;
            }
            client.RecordLlmCalls(run.RunId, LlmCalls(events));
        }

        var moved = offsets.Any(kv => state.Offsets.GetValueOrDefault(kv.Key) != kv.Value);
        foreach (var (file, offset) in offsets) state.Offsets[file] = offset;
        client.Heartbeat(slug);
        return moved;
    }

    /// <summary>The complete lines after <paramref name="offset"/> and the offset past the last of
    /// them; a file that shrank is read again from its start.</summary>
    private static (List<string> Lines, long Offset) ReadNewLines(string file, long offset)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (fs.Length < offset) offset = 0;
        fs.Position = offset;
        var rest = new byte[fs.Length - offset];
        fs.ReadExactly(rest);
        // A line still being written (no newline yet) is left for the next pass.
        var end = Array.LastIndexOf(rest, (byte)'\n') + 1;
        var lines = Encoding.UTF8.GetString(rest, 0, end)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return (lines, offset + end);
    }

    /// <summary>One step per event, shaped as the hook shapes its steps.</summary>
    private static Dictionary<string, object?> Step(CoworkEvent e, int position)
    {
        var output = new Dictionary<string, object?>
        {
            ["kind"] = e.Kind,
            ["source"] = "watcher",
            ["session_id"] = e.SessionId,
            ["timestamp"] = e.Timestamp,
        };
        foreach (var kv in e.Payload) output[kv.Key] = kv.Value;
        return new Dictionary<string, object?>
        {
            ["step_name"] = "cowork:" + e.Kind,
            ["position"] = position,
            ["session_id"] = e.SessionId,
            ["occurred_at"] = e.Timestamp,
            ["output"] = output,
        };
    }

    /// <summary>Each assistant turn that carries usage, as the hook sends its transcript's calls; the
    /// prompt preview is the session's latest user message in this pass.</summary>
    private static List<Dictionary<string, object?>> LlmCalls(List<CoworkEvent> events)
    {
        var calls = new List<Dictionary<string, object?>>();
        var lastPrompt = new Dictionary<string, string>();
        foreach (var e in events)
        {
            if (e.Kind == "user_message") lastPrompt[e.SessionId] = e.Payload["text"] as string ?? "";
            if (e.Kind != "assistant" || e.Payload["usage"] is not Dictionary<string, object?> { Count: > 0 } usage) continue;
            calls.Add(new Dictionary<string, object?>
            {
                ["model"] = e.Payload["model"],
                ["tokens_in"] = usage["input_tokens"],
                ["tokens_out"] = usage["output_tokens"],
                // The audit log carries no per-turn price.
                ["cost"] = null,
                ["task"] = "claude_cowork_turn",
                ["prompt_preview"] = Preview(lastPrompt.GetValueOrDefault(e.SessionId, "")),
                ["response_preview"] = Preview(e.Payload["text"] as string ?? ""),
                ["timestamp"] = e.Timestamp,
                ["session_id"] = e.SessionId,
                ["message_id"] = e.Payload["message_id"],
                ["occurred_at"] = e.Timestamp,
                ["cached_input_tokens"] = usage["cache_read_input_tokens"],
                ["provider"] = "anthropic",
            });
        }
        return calls;
    }

    private static string Preview(string s) => s.Length <= 2000 ? s : s[..2000];
}

/// <summary>What the watcher has sent: each audit file's offset, the registered session ids, and
/// the daily run with the next step position in it.</summary>
internal sealed class WatchState
{
    [JsonPropertyName("offsets")] public Dictionary<string, long> Offsets { get; set; } = new();
    [JsonPropertyName("sessions")] public HashSet<string> Sessions { get; set; } = new();
    [JsonPropertyName("run_id")] public string RunId { get; set; } = "";
    [JsonPropertyName("position")] public int Position { get; set; }

    public static WatchState Load(string path)
    {
        try { return JsonSerializer.Deserialize<WatchState>(File.ReadAllBytes(path)) ?? new WatchState(); }
        catch { return new WatchState(); }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(this));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
