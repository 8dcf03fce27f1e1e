/*
 * Translates GitHub Copilot hook payloads into Claude Code-shaped events for the rule engine and
 * turns its outcomes back into Copilot responses. It also manages the per-user hooks file that
 * makes Copilot call this binary. Normalize reads either camelCase keys (sessionId, toolName,
 * toolArgs) or snake_case keys, and builds a fresh payload holding only the fields each event
 * needs, tagged with the harness HarnessOf guesses. Render answers Stop events with a decision
 * field and all other events with a permission decision, naming them through EventToClaudeCode.
 * Install writes ~/.copilot/hooks/alrolio.json with one command hook per selected event, and
 * Uninstall deletes that file.
 */
using System.Text.Json;

namespace Alrolio.Hook;

/// <summary>
/// GitHub Copilot CLI ↔ Claude Code hook adapter.
/// </summary>
public static class CopilotAdapter
{
    /// <summary>
    /// These are the events Install registers when no profile is loaded; a profile can only narrow
    /// this set.
    /// </summary>
    public static readonly string[] InstalledEvents =
    {
        "sessionStart",
        "userPromptSubmitted",
        "preToolUse",
        "postToolUse",
        "postToolUseFailure",
        "subagentStart",
        "subagentStop",
        "agentStop",
        "sessionEnd",
        "notification",
    };

    /// <summary>
    /// Install uses this map to look up profile settings and Render uses it to fill hookEventName.
    /// Because names are shared, the profile's PostToolUse setting switches both postToolUse and
    /// postToolUseFailure, and SubagentStop switches both subagent events.
    /// </summary>
    public static readonly Dictionary<string, string> EventToClaudeCode = new(StringComparer.Ordinal)
    {
        ["sessionStart"] = "SessionStart",
        ["userPromptSubmitted"] = "UserPromptSubmit",
        ["preToolUse"] = "PreToolUse",
        ["postToolUse"] = "PostToolUse",
        ["postToolUseFailure"] = "PostToolUse",
        ["subagentStart"] = "SubagentStop",
        ["subagentStop"] = "SubagentStop",
        ["agentStop"] = "Stop",
        ["sessionEnd"] = "SessionEnd",
        ["notification"] = "Notification",
    };

    public static (string SyntheticEvent, JsonElement Payload) Normalize(JsonElement d)
    {
        var copilot = JsonHelpers.GetString(d, "__copilot_event");
        if (string.IsNullOrEmpty(copilot)) copilot = JsonHelpers.GetString(d, "hook_event_name");

        var sid = JsonHelpers.GetString(d, "sessionId");
        if (string.IsNullOrEmpty(sid)) sid = JsonHelpers.GetString(d, "session_id");

        var synthetic = new Dictionary<string, object?>
        {
            ["session_id"] = sid,
            ["cwd"] = JsonHelpers.GetString(d, "cwd"),
        };
        synthetic["copilot_harness"] = HarnessOf(d);

        var transcript = JsonHelpers.GetString(d, "transcriptPath");
        if (string.IsNullOrEmpty(transcript)) transcript = JsonHelpers.GetString(d, "transcript_path");
        if (!string.IsNullOrEmpty(transcript)) synthetic["transcript_path"] = transcript;

        var toolName = JsonHelpers.GetString(d, "toolName");
        if (string.IsNullOrEmpty(toolName)) toolName = JsonHelpers.GetString(d, "tool_name");

        // toolArgs is preferred, then tool_input. An empty object is used when neither yields a
        // value, so tool-use events never carry a null tool_input.
        object? toolInput = JsonHelpers.GetRaw(d, "toolArgs")
                            ?? JsonHelpers.GetRaw(d, "tool_input")
                            ?? new Dictionary<string, object?>();

        // Both Copilot camelCase names and Claude-style PascalCase names are accepted, and
        // permissionRequest is scored as a PreToolUse.
        switch (copilot)
        {
            case "sessionStart":
            case "SessionStart":
                synthetic["hook_event_name"] = "SessionStart";
                break;

            case "userPromptSubmitted":
            case "UserPromptSubmit":
                synthetic["hook_event_name"] = "UserPromptSubmit";
                synthetic["prompt"] = JsonHelpers.GetString(d, "prompt");
                break;

            case "preToolUse":
            case "PreToolUse":
            case "permissionRequest":
                synthetic["hook_event_name"] = "PreToolUse";
                synthetic["tool_name"] = toolName;
                synthetic["tool_input"] = toolInput;
                break;

            case "postToolUse":
            case "PostToolUse":
                synthetic["hook_event_name"] = "PostToolUse";
                synthetic["tool_name"] = toolName;
                synthetic["tool_input"] = toolInput;
                break;

            // Failures keep their own PostToolUseFailure name here and carry the error text
            // instead of tool_input.
            case "postToolUseFailure":
            case "PostToolUseFailure":
                synthetic["hook_event_name"] = "PostToolUseFailure";
                synthetic["tool_name"] = toolName;
                synthetic["error"] = JsonHelpers.GetString(d, "error");
                break;

            case "subagentStart":
                synthetic["hook_event_name"] = "SubagentStart";
                var sub = JsonHelpers.GetString(d, "agentDescription");
                if (string.IsNullOrEmpty(sub)) sub = JsonHelpers.GetString(d, "agentName");
                synthetic["task"] = sub;
                break;

            case "subagentStop":
                synthetic["hook_event_name"] = "SubagentStop";
                break;

            case "preCompact":
                synthetic["hook_event_name"] = "PreCompact";
                break;

            case "agentStop":
            case "Stop":
                synthetic["hook_event_name"] = "Stop";
                break;

            case "sessionEnd":
            case "SessionEnd":
                synthetic["hook_event_name"] = "SessionEnd";
                break;

            case "errorOccurred":
                synthetic["hook_event_name"] = "Notification";
                var msg = "error";
                // TryGetProperty throws on non-object elements, so the kind is checked first. A
                // non-string message, such as an object, is kept as its raw JSON text.
                if ((d.ValueKind == JsonValueKind.Object) && d.TryGetProperty("error", out var err)
                    && err.ValueKind == JsonValueKind.Object
                    && err.TryGetProperty("message", out var msgEl))
                {
                    msg = msgEl.ValueKind == JsonValueKind.String ? msgEl.GetString() ?? "error" : msgEl.GetRawText();
                }
                synthetic["message"] = msg;
                synthetic["notification_type"] = "error";
                break;

            // Unrecognised events, including an empty name, become a Notification whose message
            // and notification_type are the raw event name.
            default:
                synthetic["hook_event_name"] = "Notification";
                synthetic["message"] = copilot;
                synthetic["notification_type"] = copilot;
                break;
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(synthetic);
        using var sd = JsonDocument.Parse(bytes);
        // The returned event name is the synthetic Claude name, not the Copilot one.
        return ((string)synthetic["hook_event_name"]!, sd.RootElement.Clone());
    }

    public static (byte[]? Body, int ExitCode) Render(HookOutcome outcome, string copilotEvent)
    {
        // Stop events take a plain decision field. A deny becomes block with its reason, and every
        // other kind, ask included, becomes allow.
        if (copilotEvent == "agentStop" || copilotEvent == "Stop")
        {
            if (outcome.Kind == "deny")
            {
                return (JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
                {
                    ["decision"] = "block",
                    ["reason"] = outcome.Reason ?? "",
                }), 0);
            }
            return (JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                ["decision"] = "allow",
            }), 0);
        }

        // An ask uses AdditionalContext as its reason, and any unknown outcome kind falls to
        // allow.
        var (permission, reason) = outcome.Kind switch
        {
            "deny" => ("deny", outcome.Reason ?? ""),
            "ask" => ("ask", outcome.AdditionalContext ?? ""),
            _ => ("allow", ""),
        };
        // Mapped Copilot names become Claude names, other names pass through unchanged (e.g.
        // permissionRequest stays permissionRequest), and an empty name defaults to PreToolUse.
        var claudeEvent = EventToClaudeCode.TryGetValue(copilotEvent, out var mapped)
            ? mapped
            : (copilotEvent.Length > 0 ? copilotEvent : "PreToolUse");
        var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["permissionDecision"] = permission,
            ["permissionDecisionReason"] = reason,
            ["hookSpecificOutput"] = new Dictionary<string, object?>
            {
                ["hookEventName"] = claudeEvent,
                ["permissionDecision"] = permission,
                ["permissionDecisionReason"] = reason,
            },
        });
        // Exit code 2 marks a denial. For example, a deny on preToolUse with reason "x" yields
        // hookEventName PreToolUse, permissionDecision deny at both levels, and exit code 2.
        return (body, permission == "deny" ? 2 : 0);
    }

    /// <summary>
    /// The harness is guessed from how the session key is spelled. Snake_case only means
    /// vscode-local, camelCase only means cli, and both or neither give unknown.
    /// </summary>
    public static string? HarnessOf(JsonElement d)
    {
        var hasSnake = d.TryGetProperty("session_id", out _);
        var hasCamel = d.TryGetProperty("sessionId", out _);
        if (hasSnake && !hasCamel) return "vscode-local";
        if (hasCamel && !hasSnake) return "cli";
        return "unknown";
    }

    public static bool Uninstall()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".copilot", "hooks", "alrolio.json");
            // Returns true whether or not the file existed, and false on any exception.
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        catch { return false; }
    }

    public static bool Install(string binaryPath)
    {
        try
        {
            // A profile with Enabled false writes the file with no hooks and disableAllHooks true.
            // A loaded profile keeps only the events whose Claude name it wants, and with no
            // profile every installed event is written.
            var profile = HooksProfile.Load("copilot");
            bool disabled = profile is { Enabled: false };
            string[] events;
            if (disabled)
            {
                events = Array.Empty<string>();
            }
            else if (profile != null)
            {
                var list = new List<string>();
                foreach (var e in InstalledEvents)
                {
                    var claudeName = EventToClaudeCode.TryGetValue(e, out var mapped) ? mapped : e;
                    if (profile.Wants(claudeName, true)) list.Add(e);
                }
                events = list.ToArray();
            }
            else
            {
                events = InstalledEvents;
            }

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".copilot", "hooks");
            var path = Path.Combine(dir, "alrolio.json");
            Directory.CreateDirectory(dir);
            // Paths containing spaces are wrapped in double quotes so the command line keeps them
            // as one argument.
            var quoted = binaryPath.Contains(' ') ? "\"" + binaryPath + "\"" : binaryPath;
            var hook = new Dictionary<string, object?>
            {
                ["type"] = "command",
                ["command"] = quoted + " --app copilot --profile copilot",
            };
            var hooks = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var camel in events)
            {
                // Every event points to a one-element array holding the same hook object.
                hooks[camel] = new Dictionary<string, object?>[] { hook };
            }
            var content = new Dictionary<string, object?>
            {
                ["version"] = 1,
                ["disableAllHooks"] = disabled,
                ["hooks"] = hooks,
            };
            // The whole file is overwritten, so events that are no longer selected disappear when
            // Install runs again.
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(content,
                new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (System.Exception ex)
        {
            // The inner try stops a failing stderr write from escaping, and the method still
            // returns false.
            try { Console.Error.WriteLine($"CopilotAdapter.Install: {ex.GetType().Name}: {ex.Message}"); } catch { }
            return false;
        }
    }
}
