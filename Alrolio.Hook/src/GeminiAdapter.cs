/*
 * Translates between Gemini CLI hook events and Claude-shaped hook events, and adds or removes
 * this program's hook entries in a Gemini settings.json. Normalize turns an incoming Gemini
 * payload into a Claude event name and payload, using MapTool for tool names and inputs. A
 * HookOutcome built by Allow, Ask or Deny is turned into stdout bytes either in Claude shape by
 * RenderJson or in Gemini shape by Render, and both give exit code 0. Install and Uninstall load
 * settings through ReadSettings, rebuild the hooks object with StripOurs and save it with Write,
 * returning false instead of throwing.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrolio.Hook;

/// <summary>
/// Kind is one of "allow", "ask" or "deny"; Ask stores its text in AdditionalContext and Deny
/// stores it in Reason, so each rendering reads the field that matches its kind.
/// </summary>
public sealed record HookOutcome(
    string Kind,
    string? EventName = null,
    string? Reason = null,
    string? AdditionalContext = null)
{
    /// <summary>
    /// The exit status is 0 for every kind, so a deny or ask is carried only by the JSON body.
    /// </summary>
    public int ExitCode => 0;

    public static HookOutcome Allow() => new("allow");
    public static HookOutcome Ask(string eventName, string ctx) => new("ask", eventName, null, ctx);
    public static HookOutcome Deny(string eventName, string reason) => new("deny", eventName, reason, null);

    /// <summary>JSON stdout bytes (compact), or empty when nothing is emitted.</summary>
    public byte[]? RenderJson()
    {
        // Only events in PermissionEvents (just "PreToolUse") get the permissionDecision form; a
        // null EventName is looked up as "" and so never counts as permission-shaped.
        var permissionShaped = PermissionEvents.Contains(EventName ?? "");
        switch (Kind)
        {
            case "allow":
                return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?> { ["continue"] = true });
            case "ask":
                if (permissionShaped)
                    return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
                    {
                        ["hookSpecificOutput"] = new Dictionary<string, object?>
                        {
                            ["hookEventName"] = EventName ?? "",
                            ["permissionDecision"] = "ask",
                            ["permissionDecisionReason"] = AdditionalContext ?? "",
                        },
                    });
                // Non-permission ask events pass the text back as additionalContext, with no
                // decision.
                return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
                {
                    ["hookSpecificOutput"] = new Dictionary<string, object?>
                    {
                        ["hookEventName"] = EventName ?? "",
                        ["additionalContext"] = AdditionalContext ?? "",
                    },
                });
            case "deny":
                if (permissionShaped)
                    return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
                    {
                        ["hookSpecificOutput"] = new Dictionary<string, object?>
                        {
                            ["hookEventName"] = EventName ?? "",
                            ["permissionDecision"] = "deny",
                            ["permissionDecisionReason"] = Reason ?? "",
                        },
                    });
                // Non-permission deny uses the top-level block form; for example Deny("Stop", "x")
                // renders {"decision":"block","reason":"x"}.
                return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
                {
                    ["decision"] = "block",
                    ["reason"]   = Reason ?? "",
                });
        }
        // Reached only for a Kind other than the three factory values.
        return null;
    }

    /// <summary>
    /// Ordinal comparison, so "pretooluse" does not match.
    /// </summary>
    private static readonly HashSet<string> PermissionEvents =
        new(StringComparer.Ordinal) { "PreToolUse" };
}

internal static class GeminiAdapter
{
    /// <summary>Gemini's own tool names → the canonical (Claude) names.</summary>
    public static (string Name, JsonNode? Input) MapTool(string name, JsonNode? input)
    {
        switch (name)
        {
            // Shell, write and edit inputs are rebuilt with only the listed keys, and a missing
            // key becomes "" through Str.
            case "run_shell_command": return ("Bash",
                new JsonObject {
                    ["command"]     = Str(input, "command"),
                    ["description"] = Str(input, "description"),
                });
            case "write_file": return ("Write",
                new JsonObject {
                    ["file_path"] = Str(input, "file_path"),
                    ["content"]   = Str(input, "content"),
                });
            case "replace": return ("Edit",
                new JsonObject {
                    ["file_path"]  = Str(input, "file_path"),
                    ["old_string"] = Str(input, "old_string"),
                    ["new_string"] = Str(input, "new_string"),
                });
            case "read_file":
            // Other known tools keep their input but take a deep copy, because a JsonNode that
            // already belongs to the incoming payload cannot be attached to the new payload as
            // well.
            case "read_many_files": return ("Read", input?.DeepClone());
            case "glob": return ("Glob", input?.DeepClone());
            case "grep_search":
            case "search_file_content": return ("Grep", input?.DeepClone());
            case "list_directory": return ("LS", input?.DeepClone());
            case "web_fetch": return ("WebFetch", input?.DeepClone());
            case "google_web_search": return ("WebSearch", input?.DeepClone());
        }
        // MCP tools arrive as `mcp_<server>_<tool>`.
        if (name.StartsWith("mcp_", StringComparison.Ordinal))
        {
            // Splits at the first underscore after the prefix: "mcp_github_create_issue" gives
            // rest "github_create_issue", i = 6, and the result is "mcp__github__create_issue".
            var rest = name[4..];
            var i = rest.IndexOf('_');
            // With i of 0 (as in "mcp__x") or no underscore at all, the name falls through
            // unchanged.
            if (i > 0)
                return ("mcp__" + rest[..i] + "__" + rest[(i + 1)..], input?.DeepClone());
        }
        return (name, input?.DeepClone());
    }

    /// <summary>
    /// A missing key or a null node gives ""; a present value that is not a string makes GetValue
    /// throw instead.
    /// </summary>
    internal static string Str(JsonNode? o, string k) => o?[k]?.GetValue<string>() ?? "";

    /// <summary>Normalize a Gemini event payload to the Claude-shaped event.
    /// Returns (canonicalName, payload).</summary>
    public static (string CanonicalName, JsonObject Payload) Normalize(JsonObject d)
    {
        var ge = Str(d, "hook_event_name");
        var payload = new JsonObject {
            ["session_id"] = Str(d, "session_id"),
            ["cwd"]        = Str(d, "cwd"),
        };
        // transcript_path is copied only when the key is present, and timestamp only when it is
        // non-empty.
        if (d["transcript_path"] != null) payload["transcript_path"] = Str(d, "transcript_path");
        var ts = Str(d, "timestamp");
        if (ts.Length > 0) payload["timestamp"] = ts;

        var toolName = Str(d, "tool_name");
        var toolInput = d["tool_input"];

        switch (ge)
        {
            case "SessionStart":
                payload["hook_event_name"] = "SessionStart";
                payload["source"] = Str(d, "source").Length > 0 ? Str(d, "source") : "startup";
                break;
            case "BeforeAgent":
                payload["hook_event_name"] = "UserPromptSubmit";
                payload["prompt"] = Str(d, "prompt");
                break;
            case "BeforeTool":
            {
                var (name, inp) = MapTool(toolName, toolInput);
                payload["hook_event_name"] = "PreToolUse";
                payload["tool_name"] = name;
                payload["tool_input"] = inp;
                // Built from the raw Gemini tool name rather than the mapped one; for example
                // session "abc", tool "write_file" and timestamp "T" give "abc:write_file:T", and
                // an empty timestamp leaves a trailing colon.
                payload["tool_use_id"] = $"{Str(d, "session_id")}:{toolName}:{ts}";
                break;
            }
            case "AfterTool":
            {
                var (name, inp) = MapTool(toolName, toolInput);
                payload["hook_event_name"] = "PostToolUse";
                payload["tool_name"] = name;
                payload["tool_input"] = inp;
                // Gemini's tool_response is {llmContent, returnDisplay, error};
                // normalize it to tool_response.output.
                var resp = d["tool_response"] as JsonObject;
                var norm = new JsonObject();
                if (resp != null)
                {
                    var lc = resp["llmContent"];
                    // A string llmContent is copied as is; any other JSON shape is stored as its
                    // serialized JSON text, so output is always a string when present.
                    if (lc is JsonValue jv && jv.TryGetValue<string>(out var lcStr)) norm["output"] = lcStr;
                    else if (lc != null)                                            norm["output"] = lc.ToJsonString();
                    // Cloned because the error node still belongs to the incoming document.
                    if (resp["error"] != null) norm["error"] = resp["error"]!.DeepClone();
                }
                // tool_response is always set, and it is an empty object when the payload had
                // none.
                payload["tool_response"] = norm;
                break;
            }
            case "AfterAgent":
                payload["hook_event_name"] = "Stop";
                // Defaults to false when Gemini omits the flag.
                payload["stop_hook_active"] = d["stop_hook_active"]?.DeepClone() ?? JsonValue.Create(false);
                break;
            case "SessionEnd":
                payload["hook_event_name"] = "SessionEnd";
                payload["reason"] = Str(d, "reason").Length > 0 ? Str(d, "reason") : "exit";
                break;
            case "PreCompress":
                payload["hook_event_name"] = "PreCompact";
                break;
            // The raw Gemini event name becomes both message and notification_type, including an
            // empty name when hook_event_name is missing.
            default: // anything else → Notification
                payload["hook_event_name"] = "Notification";
                payload["message"] = ge;
                payload["notification_type"] = ge;
                break;
        }
        // Each branch sets hook_event_name, so the null-forgiving read here cannot find it
        // missing.
        return (payload["hook_event_name"]!.GetValue<string>(), payload);
    }

    /// <summary>Render a HookOutcome as Gemini wire output
    /// (exit status is always 0).</summary>
    public static (byte[] Bytes, int ExitCode) Render(HookOutcome outcome, string geminiEvent)
    {
        // Compact UTF-8 JSON of the given object.
        byte[] J(JsonObject o) => Encoding.UTF8.GetBytes(o.ToJsonString());
        switch (outcome.Kind)
        {
            case "ask":
                // A null AdditionalContext leaves the message as just "Alrolio: ".
                return (J(new JsonObject { ["systemMessage"] = "Alrolio: " + outcome.AdditionalContext }), 0);
            case "deny":
            {
                // Both a null and an empty Reason fall back to the default text.
                var reason = !string.IsNullOrEmpty(outcome.Reason) ? outcome.Reason! : "Blocked by Alrolio policy.";
                var o = new JsonObject { ["decision"] = "deny", ["reason"] = reason };
                // On BeforeAgent the prompt is stopped via continue = false.
                if (string.Equals(geminiEvent, "BeforeAgent", StringComparison.Ordinal))
                    o["continue"] = false;
                return (J(o), 0);
            }
        }
        // "allow" and any unknown kind produce an empty JSON object, which carries no decision.
        return (J(new JsonObject()), 0);
    }

    public static string UserSettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini", "settings.json");
    public static string ManagedSettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "gemini-cli", "settings.json");

    public sealed record Spec(string Event, string? Matcher, int TimeoutMs);

    /// <summary>
    /// Timeouts are in milliseconds and are written to each entry's "timeout"; only the tool events
    /// get the ".*" matcher, and events with a null matcher are written without one.
    /// </summary>
    public static readonly Spec[] Specs =
    {
        new("SessionStart",  null, 10_000),
        new("BeforeAgent",   null, 10_000),
        new("BeforeTool",    ".*",  5_000),
        new("AfterTool",     ".*", 10_000),
        new("AfterAgent",    null, 30_000),
        new("SessionEnd",    null,  5_000),
        new("Notification",  null,  5_000),
    };

    /// <summary>
    /// The binary path is quoted so a path with spaces stays one argument.
    /// </summary>
    public static string HookCommand(string binaryPath) =>
        $"\"{binaryPath}\" --app gemini --profile gemini";

    /// <summary>
    /// An entry counts as this program's when its command contains "wax-hook" in any letter case; a
    /// missing or null command gives "" and is not ours.
    /// </summary>
    private static bool IsOurs(JsonNode? hook) =>
        (hook?["command"]?.GetValue<string>() ?? "")
        .Contains("wax-hook", StringComparison.OrdinalIgnoreCase);

    /// <summary>Install into Gemini user settings, preserving every other key
    /// and other hooks. Fail-open — never throws.</summary>
    public static bool Install(string binaryPath, string? path = null)
    {
        var file = path ?? UserSettingsPath;
        try
        {
            // A missing settings file starts from an empty object; an unparseable one is left
            // untouched, as Uninstall leaves it.
            var root = ReadSettings(file);
            // ReadSettings returns null both for a missing file and for one it cannot parse;
            // File.Exists tells the two apart so only the missing case goes on with an empty
            // object.
            if (root == null && File.Exists(file)) return false;
            root ??= new JsonObject();
            var hooks = root["hooks"] as JsonObject ?? new JsonObject();
            // Matching entries are removed first, and then one new match group per Spec is
            // appended after any entries other tools keep under that event.
            hooks = StripOurs(hooks);
            foreach (var spec in Specs)
            {
                // The name is "alrolio-" plus the lower-cased event, e.g. "alrolio-beforetool".
                var entry = new JsonObject {
                    ["name"]    = "alrolio-" + spec.Event.ToLowerInvariant(),
                    ["type"]    = "command",
                    ["command"] = HookCommand(binaryPath),
                    ["timeout"] = spec.TimeoutMs,
                };
                var item = new JsonObject { ["hooks"] = new JsonArray(entry) };
                if (spec.Matcher is not null) item["matcher"] = spec.Matcher;
                var arr = hooks[spec.Event] as JsonArray ?? new JsonArray();
                arr.Add(item);
                hooks[spec.Event] = arr;
            }
            root["hooks"] = hooks;
            return Write(root, file);
        }
        catch { return false; }
    }

    /// <summary>Remove our entries, preserving all others. Fail-open.</summary>
    public static bool Uninstall(string? path = null)
    {
        var file = path ?? UserSettingsPath;
        try
        {
            // A missing file means there is nothing to remove, which counts as success.
            if (!File.Exists(file)) return true;
            var root = ReadSettings(file);
            if (root == null) return false;
            // Settings with no hooks object, or a hooks value of another type, are left unwritten
            // and reported as success.
            if (root["hooks"] is not JsonObject hooks) return true;
            var stripped = StripOurs(hooks);
            // When no hooks remain, the key is removed instead of being left as an empty object.
            if (stripped.Count == 0) root.Remove("hooks");
            else root["hooks"] = stripped;
            return Write(root, file);
        }
        catch { return false; }
    }

    /// <summary>Per entry: drop only our hook entries. Tolerates match groups
    /// ({matcher, hooks:[…]}) and bare handlers.</summary>
    public static JsonObject StripOurs(JsonObject hooks)
    {
        // Builds a new object from deep copies and does not change the input.
        var res = new JsonObject();
        foreach (var kvp in hooks)
        {
            // Non-array values under an event are copied unchanged.
            if (kvp.Value is not JsonArray arr) { res[kvp.Key] = kvp.Value?.DeepClone(); continue; }
            var newArr = new JsonArray();
            foreach (var item in arr)
            {
                // Null items are dropped; non-object items and objects without a "hooks" array are
                // kept whole, whatever their command.
                if (item is not JsonObject grp) { if (item != null) newArr.Add(item.DeepClone()); continue; }
                if (grp["hooks"] is not JsonArray inner) { newArr.Add(grp.DeepClone()); continue; }
                var kept = new JsonArray();
                foreach (var h in inner) if (!IsOurs(h) && h != null) kept.Add(h.DeepClone());
                // A group that held only matching entries is dropped entirely, matcher included.
                if (kept.Count == 0) continue; // group held only ours
                var group = new JsonObject();
                // Copies every other property of the group, such as matcher, then puts in the
                // filtered list.
                foreach (var p in grp) if (p.Key != "hooks") group[p.Key] = p.Value?.DeepClone();
                group["hooks"] = kept;
                newArr.Add(group);
            }
            // An event whose array ends up empty is left out of the result.
            if (newArr.Count > 0) res[kvp.Key] = newArr;
        }
        return res;
    }

    public static JsonObject? ReadSettings(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            var text = File.ReadAllText(file);
            // A file that is empty or holds only whitespace reads as an empty object rather than a
            // parse failure.
            if (text.Trim().Length == 0) return new JsonObject();
            // Comments and trailing commas are accepted, but comments are skipped while reading,
            // so a later Write does not keep them; a top-level value that is not an object becomes
            // null through the cast.
            return JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = false },
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }
            ) as JsonObject;
        }
        catch { return null; }
    }

    private static bool Write(JsonObject root, string file)
    {
        try
        {
            // Creates the settings folder when it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            // Writes indented JSON with a final newline as UTF-8 without a byte-order mark,
            // replacing the whole file.
            File.WriteAllText(file, json + "\n", new UTF8Encoding(false));
            return true;
        }
        catch { return false; }
    }
}
