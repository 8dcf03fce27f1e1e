// wax-hook Windsurf adapter — the shared governance gate's Cascade-Hook face.
//
// Windsurf's hooks share Claude Code's JSON-over-stdin speech but diverge in all
// three seams:
//   INPUT  — base {agent_action_name, trajectory_id, execution_id, timestamp,
//            tool_info:{cwd,...}}; the EVENT is agent_action_name, snake_case,
//            and the fields are FLAT under tool_info (NOT tool_input).
//   OUTPUT — exit-2 hard block + STDERR is the reason.
//            Exit 0 = allow.
//   CONFIG — ~/.codeium/windsurf/hooks.json, merged-not-overwritten.
//
// Normalize() maps Windsurf's native vocabulary onto the canonical Claude Code
// shape; Render() turns the outcome into Windsurf's stderr / exit-2 wire. The
// DECISION layer is shared — only this boundary is per-product.
namespace Alrolio.Hook;

using System.Text.Json;

public static class WindsurfAdapter
{
    // Installed Windsurf events — pre_* (can block) + post_* audit events +
    // post_cascade_response_with_transcript + post_setup_worktree.
    public static readonly string[] InstalledEvents =
    {
        "pre_user_prompt","pre_run_command","post_run_command","pre_write_code",
        "post_write_code","pre_read_code","post_read_code","pre_mcp_tool_use",
        "post_mcp_tool_use","post_cascade_response_with_transcript","post_setup_worktree",
    };

    // Native → Claude-Code event name, used to ask the hooks profile whether it
    // wants an event. Unlisted agent_action_names pass through verbatim.
    public static readonly Dictionary<string, string> EventToClaudeCode = new(StringComparer.Ordinal)
    {
        ["pre_user_prompt"] = "UserPromptSubmit",
        ["pre_run_command"] = "PreToolUse",
        ["post_run_command"] = "PostToolUse",
        ["pre_write_code"] = "PreToolUse",
        ["post_write_code"] = "PostToolUse",
        ["pre_read_code"] = "PreToolUse",
        ["post_read_code"] = "PostToolUse",
        ["pre_mcp_tool_use"] = "PreToolUse",
        ["post_mcp_tool_use"] = "PostToolUse",
        ["post_cascade_response_with_transcript"] = "Notification",
        ["post_setup_worktree"] = "SessionStart",
    };

    // ---------------------------------------------------------------------
    // INPUT — native Cascade object → (canonical event, canonical JsonElement)
    // ---------------------------------------------------------------------

    // Normalize a Windsurf native payload into the SAME canonical (hookEvent,
    // JsonElement) the downstream pipeline feeds on. The canonical JSON mirrors
    // the Claude Code shape (cwd / tool_input.file_path / tool_input.command /
    // prompt / message) so every shared one-key reader just works.
    public static (string HookEvent, JsonElement Element) Normalize(JsonElement d)
    {
        var action = JsonHelpers.GetString(d, "agent_action_name");
        var execId = JsonHelpers.GetString(d, "trajectory_id");
        // trajectory_id is preferred as the session id so events from one Cascade run share a
        // session; execution_id is only the fallback.
        if (string.IsNullOrEmpty(execId)) execId = JsonHelpers.GetString(d, "execution_id");

        // Every field read from tool_info is guarded by hasInfo, so a payload that is not an
        // object or has no tool_info object still normalizes, with empty strings.
        JsonElement info = default;
        bool hasInfo = d.ValueKind == JsonValueKind.Object
            && d.TryGetProperty("tool_info", out info) && info.ValueKind == JsonValueKind.Object;
        var cwd = hasInfo ? JsonHelpers.GetString(info, "cwd") : "";

        var canon = new Dictionary<string, object?>
        {
            ["session_id"] = execId,
            ["cwd"] = cwd,
        };
        var model = JsonHelpers.GetString(d, "model_name");
        if (!string.IsNullOrEmpty(model)) canon["model"] = model;

        switch (action)
        {
            case "pre_run_command":
                canon["hook_event_name"] = "PreToolUse"; canon["tool_name"] = "Bash";
                canon["tool_input"] = new Dictionary<string, object?> { ["command"] = hasInfo ? JsonHelpers.GetString(info, "command_line") : "" };
                break;
            case "post_run_command":
                canon["hook_event_name"] = "PostToolUse"; canon["tool_name"] = "Bash";
                // NO tool_result — the native payload carries no result slot.
                canon["tool_input"] = new Dictionary<string, object?> { ["command"] = hasInfo ? JsonHelpers.GetString(info, "command_line") : "" };
                break;
            case "pre_write_code":
                canon["hook_event_name"] = "PreToolUse"; canon["tool_name"] = "Write";
                canon["tool_input"] = new Dictionary<string, object?>
                {
                    ["file_path"] = hasInfo ? JsonHelpers.GetString(info, "file_path") : "",
                    ["edits"] = hasInfo && info.TryGetProperty("edits", out var e) ? JsonHelpers.GetRaw(info, "edits") : null,
                };
                break;
            case "post_write_code":
                canon["hook_event_name"] = "PostToolUse"; canon["tool_name"] = "Write";
                canon["tool_input"] = new Dictionary<string, object?> { ["file_path"] = hasInfo ? JsonHelpers.GetString(info, "file_path") : "" };
                break;
            case "pre_read_code":
                canon["hook_event_name"] = "PreToolUse"; canon["tool_name"] = "Read";
                canon["tool_input"] = new Dictionary<string, object?> { ["file_path"] = hasInfo ? JsonHelpers.GetString(info, "file_path") : "" };
                break;
            case "post_read_code":
                canon["hook_event_name"] = "PostToolUse"; canon["tool_name"] = "Read";
                // file_path only.
                canon["tool_input"] = new Dictionary<string, object?> { ["file_path"] = hasInfo ? JsonHelpers.GetString(info, "file_path") : "" };
                break;
            case "pre_mcp_tool_use":
                canon["hook_event_name"] = "PreToolUse";
                // With no tool_info the tool name is just "MCP:".
                canon["tool_name"] = "MCP:" + (hasInfo ? JsonHelpers.GetString(info, "mcp_tool_name") : "");
                canon["tool_input"] = new Dictionary<string, object?>
                {
                    ["mcp_server"] = hasInfo ? JsonHelpers.GetString(info, "mcp_server_name") : "",
                    ["arguments"] = hasInfo && info.TryGetProperty("mcp_tool_arguments", out var ar) ? JsonHelpers.GetRaw(info, "mcp_tool_arguments") : null,
                };
                break;
            case "post_mcp_tool_use":
                canon["hook_event_name"] = "PostToolUse";
                canon["tool_name"] = "MCP:" + (hasInfo ? JsonHelpers.GetString(info, "mcp_tool_name") : "");
                // NO result slot in the native payload.
                canon["tool_input"] = new Dictionary<string, object?>();
                break;
            case "pre_user_prompt":
                canon["hook_event_name"] = "UserPromptSubmit";
                canon["prompt"] = hasInfo ? JsonHelpers.GetString(info, "user_prompt") : "";
                break;
            // post_cascade_response is normalized here although it is not in InstalledEvents, so
            // only an externally added entry delivers it.
            case "post_cascade_response":
            case "post_cascade_response_with_transcript":
                // Windsurf has NO Stop event. This is the one path that can deliver
                // the FINAL assistant message; it is recorded as a Notification.
                canon["hook_event_name"] = "Notification";
                // The first non-empty of response, text and cascade_response becomes the message;
                // "" when none is set.
                canon["message"] = hasInfo ? FirstNonEmpty(info, "response", "text", "cascade_response") : "";
                canon["notification_type"] = "assistant_response";
                if (hasInfo)
                {
                    var tpath = JsonHelpers.GetString(info, "transcript_path");
                    if (!string.IsNullOrEmpty(tpath)) canon["transcript_path"] = tpath!;
                }
                break;
            case "post_setup_worktree":
                // Audit breadcrumb only.
                canon["hook_event_name"] = "SessionStart";
                break;
            default:
                // Future/unknown agent_action_name: pass through verbatim so a new
                // Windsurf event needs no adapter change to be recorded.
                canon["hook_event_name"] = "Notification";
                canon["message"] = action;
                canon["notification_type"] = action;
                break;
        }

        // Re-parse the canonical object so the returned JsonElement is self-contained.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(canon);
        using var doc = JsonDocument.Parse(bytes);
        // The returned element is cloned because the JsonDocument is disposed when the method
        // returns.
        return ((string)canon["hook_event_name"]!, doc.RootElement.Clone());
    }

    // ---------------------------------------------------------------------
    // OUTPUT — HookOutcome → Windsurf's STDERR / exit code: deny on a pre_*
    // event = reason→stderr + exit 2; everything else exits 0.
    // ---------------------------------------------------------------------

    // STDERR is fed BACK TO CASCADE as the block reason, so it must carry the
    // governing reason.
        public static (string? Stderr, int ExitCode) Render(HookOutcome outcome, string windsurfEvent)
    {
        // EXIT-CODE ONLY, no JSON:
        //   deny  → stderr = reason, exit 2  (the enforcing block)
        //   allow → no output, exit 0
        //   ask   → rendered as allow (exit 0)
        bool isPreCascade = windsurfEvent.StartsWith("pre_", StringComparison.Ordinal);
        // Any kind other than "deny" and "ask", including unknown ones, exits 0 with no stderr.
        switch (outcome.Kind)
        {
            case "deny": break; // fall through to the gating-event render below
            case "ask": return (null, 0); // rendered as allow (exit 0)
            default: return (null, 0);    // allow — silent
        }
        // Pre events fall back to a generic reason so Cascade is never given an empty block
        // reason.
        return isPreCascade
            ? ((outcome.Reason ?? "Blocked by Alrolio governance policy."), 2)
            // Deny on a non-blockable post_* event is not enforceable — the run
            // completed; the reason goes out with exit 0.
            : (outcome.Reason ?? "", 0);
    }

    // ---------------------------------------------------------------------
    // CONFIG — ~/.codeium/windsurf/hooks.json
    // ---------------------------------------------------------------------

    static string HooksFile() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codeium", "windsurf", "hooks.json");

    // Reads hooks.json and keeps every entry not written by wax-hook, so
    // Install/Uninstall merge rather than overwrite.
    static Dictionary<string, List<Dictionary<string, object?>>> ReadNonAlrolioHooks(string file)
    {
        var kept = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.Ordinal);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            if (!(doc.RootElement.TryGetProperty("hooks", out var h) && h.ValueKind == JsonValueKind.Object))
                return kept;
            foreach (var evt in h.EnumerateObject())
            {
                if (evt.Value.ValueKind != JsonValueKind.Array) continue;
                var entries = new List<Dictionary<string, object?>>();
                foreach (var entry in evt.Value.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    // An entry is treated as one of ours when command or powershell contains
                    // "wax-hook"; any foreign hook whose command contains that text is dropped as
                    // well.
                    var cmd = JsonHelpers.GetString(entry, "command") + " " + JsonHelpers.GetString(entry, "powershell");
                    if (cmd.Contains("wax-hook", StringComparison.Ordinal)) continue;
                    var dict = new Dictionary<string, object?>();
                    foreach (var p in entry.EnumerateObject()) dict[p.Name] = JsonHelpers.GetRaw(entry, p.Name);
                    entries.Add(dict);
                }
                // Events left with no foreign entries are omitted instead of kept as empty arrays.
                if (entries.Count > 0) kept[evt.Name] = entries;
            }
        }
        catch
        {
            // A garbled file may hold other tools' hooks, so Install and Uninstall fail rather
            // than rewrite it; a blank one is empty.
            if (File.ReadAllText(file).Trim().Length > 0) throw;
        }
        return kept;
    }

    static void WriteHooks(string file, Dictionary<string, List<Dictionary<string, object?>>> hooks)
    {
        // The file holds ONLY the hooks map.
        var doc = new Dictionary<string, object?> { ["hooks"] = hooks };
        // Any other top-level keys in the existing file are not carried over, because only the
        // hooks map is rewritten.
        File.WriteAllBytes(file, JsonSerializer.SerializeToUtf8Bytes(doc, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static bool Uninstall()
    {
        try
        {
            var file = HooksFile();
            // A missing file counts as already uninstalled.
            if (!File.Exists(file)) return true;
            var kept = ReadNonAlrolioHooks(file);
            // When only our entries were present the file is deleted instead of left holding an
            // empty hooks map.
            if (kept.Count == 0) File.Delete(file); else WriteHooks(file, kept);
            return true;
        }
        catch { return false; }
    }

    // binaryPath = the shared single-hook binary: every Windsurf entry execs it
    // with --app windsurf --profile windsurf.
    public static bool Install(string binaryPath)
    {
        // Per-install gate: a disabled hooks profile installs nothing, an enabled
        // one picks the events it wants. Absent profile = the full event list.
        try
        {
            var profile = HooksProfile.Load("windsurf");
            string[] events;
            // A disabled profile still rewrites the file, which strips previous wax-hook entries
            // and leaves the foreign ones.
            if (profile != null && !profile.Enabled) { events = Array.Empty<string>(); }
            else if (profile != null)
            {
                var wanted = new List<string>();
                foreach (var evt in InstalledEvents)
                {
                    // The profile is queried by the Claude Code event name, falling back to the
                    // native name for unmapped events.
                    var claudeCode = EventToClaudeCode.TryGetValue(evt, out var m) ? m : evt;
                    if (profile.Wants(claudeCode, true)) wanted.Add(evt);
                }
                events = wanted.ToArray();
            }
            else { events = InstalledEvents; }

            var file = HooksFile();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Old wax-hook entries are removed before new ones are added, so repeated installs do
            // not pile up duplicates.
            var kept = File.Exists(file) ? ReadNonAlrolioHooks(file)
                : new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.Ordinal);
            // A path with spaces MUST be quoted or the IDE tokenizes the first
            // segment at the space and the launch fails.
            var cmd = (binaryPath.Contains(' ') ? $"\"{binaryPath}\"" : binaryPath) + " --app windsurf --profile windsurf";
            var entry = new Dictionary<string, object?>
            {
                ["command"] = cmd,
                ["powershell"] = "& " + cmd, // per-OS field; command kept as Linux/macOS fallback
                ["show_output"] = false,
            };

            foreach (var evt in events)
            {
                if (!kept.TryGetValue(evt, out var list)) { list = new List<Dictionary<string, object?>>(); kept[evt] = list; }
                // The same entry dictionary is shared by every event list; that is fine for
                // serialization, but mutating it would change all events at once.
                list.Add(entry);
            }

            WriteHooks(file, kept);
            return true;
        }
        catch (Exception ex)
        {
            // The error write is wrapped so a failing stderr cannot turn the false return into a
            // throw.
            try { Console.Error.WriteLine($"WindsurfAdapter.Install: {ex.GetType().Name}: {ex.Message}"); } catch { }
            return false;
        }
    }

    static string FirstNonEmpty(JsonElement o, params string[] keys)
    {
        foreach (var k in keys)
        {
            var v = JsonHelpers.GetString(o, k);
            if (!string.IsNullOrEmpty(v)) return v;
        }
        return "";
    }
}
