/*
 * Translates between Cursor's hook protocol and the Claude-Code-shaped envelope the rest of the
 * hook reads. Normalize takes one incoming Cursor event, copies the session, cwd, model and
 * transcript fields, renames the event-specific fields, and returns the translated event name with
 * a standalone JsonElement. Render goes the other way: it turns a HookOutcome into the JSON body
 * sent back, shaped by whether the event was a prompt submission. Install and Uninstall both
 * rebuild ~/.cursor/hooks.json by first keeping each existing entry whose command lacks
 * "wax-hook". Install then appends one hook command per chosen event, while Uninstall writes the
 * remaining entries back or deletes the file if none remain.
 */
using System.Text.Json;

namespace Alrolio.Hook;

/// <summary>
/// Adapter for Cursor's native hook wire format.
///
/// Translates Cursor's native hook events into the Claude-Code-shaped
/// envelope, renders the hook response Cursor expects, and installs or
/// removes the Brain entries in ~/.cursor/hooks.json.
/// </summary>
public static class CursorAdapter
{
    /// <summary>
    /// Cursor hook events the installed file (hooks.json) covers.
    /// </summary>
    public static readonly string[] InstalledEvents =
    {
        "sessionStart",
        "beforeSubmitPrompt",
        "preToolUse", "postToolUse",
        "beforeShellExecution", "afterShellExecution",
        "beforeMCPExecution",
        "afterAgentResponse",
        "subagentStart", "subagentStop",
        "stop",
        "sessionEnd",
    };

    /// <summary>
    /// Cursor event → Claude Code event it sits beneath, for the central
    /// Events toggles. Cursor speaks its own native vocabulary; we translate
    /// at this boundary so the cloud toggle page can stay runtime-agnostic.
    /// Shell and MCP execution events fold into Pre/PostToolUse.
    /// </summary>
    public static readonly Dictionary<string, string> EventToClaudeCode =
        new(StringComparer.Ordinal)
        {
            ["sessionStart"] = "SessionStart",
            ["beforeSubmitPrompt"] = "UserPromptSubmit",
            // Cursor's preToolUse / postToolUse map directly onto the Claude
            // Code events.
            ["preToolUse"] = "PreToolUse",
            ["beforeShellExecution"] = "PreToolUse",
            ["beforeMCPExecution"] = "PreToolUse",
            ["postToolUse"] = "PostToolUse",
            ["afterShellExecution"] = "PostToolUse",
            ["afterAgentResponse"] = "Notification",
            // Subagents alias with Stop semantics.
            ["subagentStart"] = "SubagentStop",
            ["subagentStop"] = "SubagentStop",
            ["stop"] = "Stop",
            ["sessionEnd"] = "SessionEnd",
        };

    /// <summary>
    /// Translate Cursor's native hook envelope to the Claude-Code-shaped
    /// envelope <see cref="ToolParams.TryParse"/> expects. Shell and MCP
    /// events carry no canonical tool_name, so we synthesise it here.
    /// </summary>
    public static (string claudeCodeEvent, JsonElement normalized) Normalize(JsonElement d)
    {
        // Every field is read through JsonHelpers.GetString, which yields "" for a non-object
        // root, a missing property, null, arrays or objects. An unknown or malformed payload
        // therefore reaches the default branch below instead of throwing.
        string cursorEvent = JsonHelpers.GetString(d, "hook_event_name");
        string sessionId = JsonHelpers.GetString(d, "session_id");
        // When session_id is missing or empty, conversation_id is used instead; if both are
        // absent, session_id is emitted as "".
        if (string.IsNullOrEmpty(sessionId))
            sessionId = JsonHelpers.GetString(d, "conversation_id");
        string cwd = JsonHelpers.GetString(d, "cwd");
        // cwd can be empty — fall back to the first workspace root.
        if (string.IsNullOrEmpty(cwd) && d.ValueKind == JsonValueKind.Object
            && d.TryGetProperty("workspace_roots", out var roots)
            && roots.ValueKind == JsonValueKind.Array)
        {
            // Only the first string element is taken and non-string elements are skipped, so [1,
            // "/a", "/b"] yields "/a". An empty array, or one with no strings, leaves cwd as "".
            foreach (var root in roots.EnumerateArray())
            {
                if (root.ValueKind == JsonValueKind.String)
                {
                    cwd = root.GetString() ?? "";
                    break;
                }
            }
        }

        // session_id and cwd are always emitted, even when empty, whereas model and
        // transcript_path are added only when non-empty.
        var output = new Dictionary<string, object?>
        {
            ["session_id"] = sessionId,
            ["cwd"] = cwd,
        };

        var model = JsonHelpers.GetString(d, "model");
        if (!string.IsNullOrEmpty(model)) output["model"] = model;
        var transcript = JsonHelpers.GetString(d, "transcript_path");
        if (!string.IsNullOrEmpty(transcript)) output["transcript_path"] = transcript;

        switch (cursorEvent)
        {
            case "sessionStart":
                output["hook_event_name"] = "SessionStart";
                break;

            case "preToolUse":
                output["hook_event_name"] = "PreToolUse";
                output["tool_name"] = JsonHelpers.GetString(d, "tool_name");
                // GetRaw returns a cloned element, so tool_input is passed through in whatever
                // JSON shape arrived; a missing field becomes {}.
                output["tool_input"] = JsonHelpers.GetRaw(d, "tool_input") ?? new Dictionary<string, object?>();
                break;
            case "beforeShellExecution":
                output["hook_event_name"] = "PreToolUse";
                // Shell events carry no tool_name, so they are presented as the Bash tool with the
                // command string as their only input field, the same shape afterShellExecution
                // produces below.
                output["tool_name"] = "Bash";
                output["tool_input"] = new Dictionary<string, object?>
                {
                    ["command"] = JsonHelpers.GetString(d, "command"),
                };
                break;
            case "beforeMCPExecution":
                // Explicit action gate for MCP. tool_input is kept as the
                // raw string.
                output["hook_event_name"] = "PreToolUse";
                // The prefix separates MCP tools from built-in ones: a tool_name of "search"
                // becomes "MCP:search". Because tool_input is read with GetString, an object or
                // array value gives raw "" and a number gives its literal text.
                output["tool_name"] = "MCP:" + JsonHelpers.GetString(d, "tool_name");
                output["tool_input"] = new Dictionary<string, object?>
                {
                    ["raw"] = JsonHelpers.GetString(d, "tool_input"),
                };
                break;

            case "postToolUse":
                output["hook_event_name"] = "PostToolUse";
                output["tool_name"] = JsonHelpers.GetString(d, "tool_name");
                output["tool_input"] = JsonHelpers.GetRaw(d, "tool_input") ?? new Dictionary<string, object?>();
                // duration falls back to the integer 0 when absent; when present, the cloned
                // element is serialized as is, whatever its JSON type.
                output["duration"] = JsonHelpers.GetRaw(d, "duration") ?? 0;
                break;
            case "afterShellExecution":
                output["hook_event_name"] = "PostToolUse";
                output["tool_name"] = "Bash";
                output["tool_input"] = new Dictionary<string, object?>
                {
                    ["command"] = JsonHelpers.GetString(d, "command"),
                };
                break;

            case "beforeSubmitPrompt":
                output["hook_event_name"] = "UserPromptSubmit";
                output["prompt"] = JsonHelpers.GetString(d, "prompt");
                break;
            case "afterAgentResponse":
                output["hook_event_name"] = "Notification";
                // The response arrives under text and is forwarded as message, with a fixed
                // notification_type that sets it apart from default-branch notifications, whose
                // type is the raw event name.
                output["message"] = JsonHelpers.GetString(d, "text");
                output["notification_type"] = "assistant_response";
                break;

            case "subagentStart":
                output["hook_event_name"] = "SubagentStart";
                // The task field is carried only for subagent starts; subagentStop forwards no
                // extra fields.
                output["task"] = JsonHelpers.GetString(d, "task");
                break;
            case "subagentStop":
                output["hook_event_name"] = "SubagentStop";
                break;
            // preCompact is translated here but is not in InstalledEvents, so Install does not
            // register this hook for it.
            case "preCompact":
                output["hook_event_name"] = "PreCompact";
                break;
            case "stop":
                output["hook_event_name"] = "Stop";
                break;
            case "sessionEnd":
                output["hook_event_name"] = "SessionEnd";
                break;

            // Unrecognised events, including an empty or missing hook_event_name, are not dropped.
            // They become a Notification whose message and notification_type both hold the Cursor
            // name, so "fooEvent" yields message "fooEvent".
            default:
                output["hook_event_name"] = "Notification";
                output["message"] = cursorEvent;
                output["notification_type"] = cursorEvent;
                break;
        }

        // The dictionary is serialized and reparsed to produce a JsonElement. Clone detaches the
        // root from rootDoc, which the using declaration disposes on return, so the returned
        // element stays valid.
        var revJson = JsonSerializer.Serialize(output);
        using var rootDoc = JsonDocument.Parse(revJson);
        // The cast holds because every switch branch, including default, assigns hook_event_name a
        // string.
        return ((string)output["hook_event_name"]!, rootDoc.RootElement.Clone());
    }

    /// <summary>
    /// beforeSubmitPrompt gets a continue flag, and every other event gets a permission field. An
    /// unrecognised outcome kind falls back to {"continue":true} even for non-prompt events. The
    /// exit code is always 0, so the decision travels only in the JSON.
    /// </summary>
    public static (byte[] responseBytes, int exitCode) Render(HookOutcome outcome, string cursorEvent)
    {
        bool isPromptHook = cursorEvent == "beforeSubmitPrompt";
        // On the prompt hook, ask still continues and shows AdditionalContext as user_message,
        // while deny stops and uses Reason instead. A null text becomes "" in each case.
        var response = outcome.Kind switch
        {
            "allow" => isPromptHook
                ? (object)new Dictionary<string, object?> { ["continue"] = true }
                : new Dictionary<string, object?> { ["permission"] = "allow" },
            "ask" => isPromptHook
                ? new Dictionary<string, object?>
                {
                    ["continue"] = true,
                    ["user_message"] = outcome.AdditionalContext ?? "",
                }
                : new Dictionary<string, object?>
                {
                    ["permission"] = "ask",
                    ["user_message"] = outcome.AdditionalContext ?? "",
                },
            "deny" => isPromptHook
                ? new Dictionary<string, object?>
                {
                    ["continue"] = false,
                    ["user_message"] = outcome.Reason ?? "",
                }
                : new Dictionary<string, object?>
                {
                    ["permission"] = "deny",
                    // user_message → notification UI; agent_message → LLM context.
                    ["user_message"] = outcome.Reason ?? "",
                    ["agent_message"] = outcome.Reason ?? "",
                },
            _ => new Dictionary<string, object?> { ["continue"] = true },
        };

        var json = JsonSerializer.SerializeToUtf8Bytes(response);
        return (json, 0);
    }

    /// <summary>Remove Brain hook entries from ~/.cursor/hooks.json,
    /// preserving any user-managed entries.</summary>
    public static bool Uninstall()
    {
        // Any exception returns false: from file access, from parsing a malformed file, or from a
        // root that is not an object. A hooks.json that fails to parse is therefore not rewritten.
        try
        {
            string hooksPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".cursor", "hooks.json");
            // A missing file counts as already uninstalled.
            if (!File.Exists(hooksPath)) return true;
            var hooksByEvent = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.Ordinal);
            using (var existing = JsonDocument.Parse(File.ReadAllText(hooksPath)))
            {
                if (existing.RootElement.TryGetProperty("hooks", out var h)
                    && h.ValueKind == JsonValueKind.Object)
                {
                    foreach (var evtProp in h.EnumerateObject())
                    {
                        if (evtProp.Value.ValueKind != JsonValueKind.Array) continue;
                        var kept = new List<Dictionary<string, object?>>();
                        foreach (var entry in evtProp.Value.EnumerateArray())
                        {
                            if (entry.ValueKind != JsonValueKind.Object) continue;
                            // Entries count as this program's when their command contains
                            // wax-hook, matched case-sensitively. An entry without a command gives
                            // "" and is kept.
                            if (JsonHelpers.GetString(entry, "command").Contains("wax-hook", StringComparison.Ordinal)) continue;
                            var dict = new Dictionary<string, object?>();
                            foreach (var p in entry.EnumerateObject())
                                dict[p.Name] = JsonHelpers.GetRaw(entry, p.Name);
                            kept.Add(dict);
                        }
                        // Events left with no entries are dropped. Top-level keys other than hooks
                        // are not carried over, so the rewritten file holds only version and
                        // hooks.
                        if (kept.Count > 0) hooksByEvent[evtProp.Name] = kept;
                    }
                }
            }

            // When no user entries remain, the file is deleted rather than left with an empty
            // hooks object.
            if (hooksByEvent.Count == 0)
            {
                File.Delete(hooksPath);
                return true;
            }

            var hooksRoot = new Dictionary<string, object?>
            {
                ["version"] = 1,
                ["hooks"] = hooksByEvent,
            };
            File.WriteAllBytes(hooksPath, JsonSerializer.SerializeToUtf8Bytes(hooksRoot,
                new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool Install(string binaryPath)
    {
        try
        {
            // A profile that exists but is disabled yields an empty subset, so the file is still
            // rewritten and existing wax-hook entries are stripped, with none added. With no
            // profile at all, every event in InstalledEvents is installed.
            var profile = HooksProfile.Load("cursor");
            string[] subset;
            if (profile != null && !profile.Enabled)
            {
                subset = Array.Empty<string>();
            }
            else if (profile != null)
            {
                var kept = new List<string>();
                foreach (var e in InstalledEvents)
                {
                    // Translate Cursor's vocab into Claude Code's for the
                    // shared catalog. Unknown Cursor events just pass
                    // through unchanged.
                    var cc = EventToClaudeCode.TryGetValue(e, out var v) ? v : e;
                    // Each event is checked under its Claude Code name, so one PreToolUse toggle
                    // governs preToolUse, beforeShellExecution and beforeMCPExecution together.
                    if (profile.Wants(cc, true)) kept.Add(e);
                }
                subset = kept.ToArray();
            }
            else
            {
                subset = InstalledEvents;
            }

            string cursorDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cursor");
            string hooksPath = Path.Combine(cursorDir, "hooks.json");
            // CreateDirectory does nothing when the folder already exists, and it lets a first
            // install succeed when ~/.cursor is absent.
            Directory.CreateDirectory(cursorDir);

            var hooksByEvent = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.Ordinal);
            if (File.Exists(hooksPath))
            {
                // Unlike Uninstall, Install tolerates a malformed file: the parse error is
                // swallowed, and the file is overwritten with only the new entries, so its
                // previous contents are lost.
                try
                {
                    using var existing = JsonDocument.Parse(File.ReadAllText(hooksPath));
                    if (existing.RootElement.TryGetProperty("hooks", out var existingHooks)
                        && existingHooks.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var evtProp in existingHooks.EnumerateObject())
                        {
                            if (evtProp.Value.ValueKind != JsonValueKind.Array) continue;
                            var kept = new List<Dictionary<string, object?>>();
                            foreach (var entry in evtProp.Value.EnumerateArray())
                            {
                                if (entry.ValueKind != JsonValueKind.Object) continue;
                                // As in Uninstall, entries whose command contains wax-hook are
                                // dropped before the new entries are appended.
                                if (JsonHelpers.GetString(entry, "command").Contains("wax-hook", StringComparison.Ordinal)) continue;
                                var dict = new Dictionary<string, object?>();
                                foreach (var prop in entry.EnumerateObject())
                                    dict[prop.Name] = JsonHelpers.GetRaw(entry, prop.Name);
                                kept.Add(dict);
                            }
                            if (kept.Count > 0) hooksByEvent[evtProp.Name] = kept;
                        }
                    }
                }
                catch { /* if existing parse fails, overwrite cleanly */ }
            }

            // A path containing a space is wrapped in double quotes, so C:\Program Files\x.exe is
            // written as "C:\Program Files\x.exe" and stays one token on the command line.
            string cmd = binaryPath.Contains(' ') ? $"\"{binaryPath}\"" : binaryPath;
            // No matcher, no timeout.
            var hookEntry = new Dictionary<string, object?>
            {
                ["command"] = $"{cmd} --app cursor --profile cursor",
            };

            // The same dictionary instance is appended to every chosen event's list and serialized
            // once per occurrence. New entries come after any kept user entries for that event.
            foreach (var ev in subset)
            {
                if (!hooksByEvent.TryGetValue(ev, out var list))
                {
                    list = new List<Dictionary<string, object?>>();
                    hooksByEvent[ev] = list;
                }
                list.Add(hookEntry);
            }

            var hooksRoot = new Dictionary<string, object?>
            {
                ["version"] = 1,
                ["hooks"] = hooksByEvent,
            };
            File.WriteAllBytes(hooksPath, JsonSerializer.SerializeToUtf8Bytes(hooksRoot,
                new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex)
        {
            // The failure is written to stderr inside its own guard, so an unusable error stream
            // cannot raise a second exception; the caller sees only false.
            try { Console.Error.WriteLine($"CursorAdapter.Install: {ex.GetType().Name}: {ex.Message}"); } catch { }
            return false;
        }
    }
}
