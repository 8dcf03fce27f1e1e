/*
 * Adapts Codex hook traffic to the Claude Code rule engine and back. Normalize passes every
 * payload except apply_patch through unchanged. For apply_patch, it uses PatchPaths to pull file
 * paths out of the patch text and rebuilds the payload as a Write call. Render turns the engine's
 * HookOutcome into the body Codex expects for the event, with exit code 0 in every branch.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.Hook;

public static class CodexAdapter
{
    /// <summary>Hook event names accepted from Codex.</summary>
    public static readonly HashSet<string> ValidEvents = new(CodexManagedConfig.Events, StringComparer.Ordinal);

    /// <summary>Extract the file paths Codex's patch block touches.</summary>
    public static List<string> PatchPaths(string? patch)
    {
        var paths = new List<string>();
        // A null or empty patch yields an empty list, never null.
        if (string.IsNullOrEmpty(patch)) return paths;
        // Paths are deduplicated in first-seen order, so "*** Update File: a.cs" followed later by
        // "*** Add File: a.cs" gives just [a.cs].
        foreach (Match m in PatchFileRe.Matches(patch))
        {
            if (m.Groups.Count < 2) continue;
            var p = m.Groups[1].Value;
            if (!string.IsNullOrEmpty(p) && !paths.Contains(p)) paths.Add(p);
        }
        return paths;
    }

    /// <summary>
    /// Normalise a Codex hook payload so the Claude Code rule engine can score it.
    /// <c>apply_patch</c> is rewritten as a Write call whose synthetic
    /// <c>tool_input</c> carries the patch text under <c>content</c> plus the parsed
    /// <c>file_path</c> so rules and the reporter can match on path.
    /// </summary>
    public static (string SyntheticEvent, JsonElement Payload) Normalize(JsonElement d)
    {
        var ev = JsonHelpers.GetString(d, "hook_event_name");
        if (!string.Equals(JsonHelpers.GetString(d, "tool_name"), "apply_patch", StringComparison.Ordinal))
            return (ev, d);

        // A missing or non-object tool_input becomes a default element whose ValueKind is
        // Undefined, so the object checks below skip it and the patch text ends up empty.
        var tiEl = d.TryGetProperty("tool_input", out var t) ? t : default;
        var ti = tiEl.ValueKind == JsonValueKind.Object ? tiEl : default;
        // The patch text comes from command when that is non-empty, otherwise from patch.
        var patch = (ti.ValueKind == JsonValueKind.Object
            ? JsonHelpers.GetString(ti, "command") is { Length: > 0 } c
                ? c
                : JsonHelpers.GetString(ti, "patch")
            : "");
        var paths = PatchPaths(patch);

        var synthIn = new Dictionary<string, object?>();
        if (ti.ValueKind == JsonValueKind.Object)
            foreach (var p in ti.EnumerateObject())
                synthIn[p.Name] = JsonHelpers.GetRaw(ti, p.Name);
        if (paths.Count > 0)
        {
            // file_path holds the first path for rules that match a single path, while file_paths
            // carries all of them.
            synthIn["file_path"] = paths[0];
            synthIn["file_paths"] = paths;
        }
        // A content key already present in tool_input is kept; the patch text only fills it when
        // absent.
        if (!synthIn.ContainsKey("content")) synthIn["content"] = patch;

        var root = new Dictionary<string, object?>();
        foreach (var p in d.EnumerateObject()) root[p.Name] = JsonHelpers.GetRaw(d, p.Name);
        root["tool_name"] = "Write";
        root["tool_input"] = synthIn;
        root["codex_tool_name"] = "apply_patch";
        // Serialising and reparsing turns the dictionaries into a JsonElement, and Clone keeps it
        // valid after the document is disposed.
        using var doc = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(root));
        return (ev, doc.RootElement.Clone());
    }

    /// <summary>Render an Outcome into a Codex hook response payload.</summary>
    public static (byte[]? Body, int ExitCode) Render(HookOutcome outcome, string codexEvent)
    {
        switch (outcome.Kind)
        {
            case "allow":
                return (null, 0);
            case "ask":
                // An ask on PreToolUse renders exactly like allow, with no body; on other events
                // the context is returned as additionalContext.
                if (string.Equals(codexEvent, "PreToolUse", StringComparison.Ordinal))
                    return (null, 0);
                return (JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
                {
                    ["hookSpecificOutput"] = new Dictionary<string, object?>
                    {
                        ["hookEventName"] = codexEvent,
                        ["additionalContext"] = outcome.AdditionalContext ?? "",
                    },
                }), 0);
            case "deny":
                break;
            default:
                return (null, 0);
        }

        var reason = string.IsNullOrEmpty(outcome.Reason) ? "Blocked by Alrolio policy." : outcome.Reason;
        // PreToolUse denials carry permissionDecision inside hookSpecificOutput, while every other
        // event gets a top-level decision of block.
        if (string.Equals(codexEvent, "PreToolUse", StringComparison.Ordinal))
        {
            return (JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                ["hookSpecificOutput"] = new Dictionary<string, object?>
                {
                    ["hookEventName"] = "PreToolUse",
                    ["permissionDecision"] = "deny",
                    ["permissionDecisionReason"] = reason,
                },
            }), 0);
        }
        return (JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["decision"] = "block",
            ["reason"] = reason,
        }), 0);
    }

    /// <summary>
    /// Matches one Add, Update or Delete File header per line; the lazy capture before \s*$ drops
    /// trailing whitespace, including a \r from CRLF text.
    /// </summary>
    private static readonly Regex PatchFileRe = new Regex(
        @"^\*\*\* (?:Add|Update|Delete) File: (.+?)\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);
}
