using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrolio.Hook;

/// <summary>
/// Mac-installer parity for hook governance — the pure managed-file paths+shapes from
/// releases/lib/install-hooks.sh and install-cowork.sh (apps app/.../install_hooks.rs).
/// The desktop app shells `wax-hook --install|--uninstall --app <n>`; these are its handlers.
/// Shared machine/org files merge-preserve foreign entries (our entries identified by the
/// wax-hook marker in the command); app-owned files (copilot/cowork) are written/removed whole.
/// An unknown app reports failure WITHOUT touching anything — never a bogus-path write.
/// </summary>
internal static class ManagedHooks
{
    public const string Marker = "wax-hook";

    /// ALROLIO_MANAGED_PREFIX re-roots the fixed POSIX install locations onto a test/CI prefix (unset = real system paths).
    static string ManagedPath(params string[] parts)
    {
        var abs = Path.Combine(parts);
        var prefix = Environment.GetEnvironmentVariable("ALROLIO_MANAGED_PREFIX") ?? "";
        if (prefix.Length == 0) return abs;
        // The root is stripped before re-rooting, otherwise Path.Combine would return the absolute
        // path and ignore the prefix.
        var root = Path.GetPathRoot(abs) ?? "";     // "/" on POSIX, "C:\" on Windows
        // Example: prefix "/tmp/t" with "C:\ProgramData\Cursor\hooks.json" gives
        // "/tmp/t/ProgramData\Cursor\hooks.json".
        return Path.Combine(prefix, abs[root.Length..].TrimStart('\\', '/'));
    }

    static string ProgramData =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); // C:\ProgramData

    static string ProgramFiles =>
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);          // C:\Program Files

    public static string ClaudeDropIn => ManagedPath(ProgramFiles, "ClaudeCode", "managed-settings.d", "50-alrolio-hooks.json");
    public static string CursorFile => ManagedPath(ProgramData, "Cursor", "hooks.json");
    public static string DevinFile => ManagedPath(ProgramData, "Devin", "hooks.json");
    /// <summary>The pre-Devin Windsurf/Cascade location. No longer installed, but the managed-state
    /// check still recognizes it so a machine that wrote it under the old name reads as installed.</summary>
    public static string WindsurfLegacyFile => ManagedPath(ProgramData, "Windsurf", "hooks.json");
    public static string CopilotFile => ManagedPath(ProgramData, "GitHub", "Copilot", "policy.d", "alrolio.json");
    public static string CoworkPluginDir => ManagedPath(ProgramFiles, "Claude", "org-plugins", "alrolio");
    public static string CoworkManifest => Path.Combine(CoworkPluginDir, ".claude-plugin", "plugin.json");
    public static string CoworkHooksFile => Path.Combine(CoworkPluginDir, "hooks", "hooks.json");

    /// <summary>The files that make an app "managed" — every location one resolved managed enforcement
    /// lands its hooks in. The desktop app reads these through `wax-hook --managed-state` to show
    /// what each harness is getting, and an app with none of them has nothing to show until it is
    /// installed from there. Unknown app -> none.</summary>
    public static string[] FilesFor(string app) => app switch
    {
        "claude-code" => new[] { ClaudeDropIn },
        "cursor" => new[] { CursorFile },
        "cowork" => new[] { CoworkHooksFile },
        // Devin and Cascade differ only in location. A machine that wrote the ProgramData\Windsurf
        // file under the old name reads as installed from either, since other harnesses sometimes
        // reach that file.
        "windsurf" => new[] { DevinFile, WindsurfLegacyFile },
        "copilot" => new[] { CopilotFile },
        _ => Array.Empty<string>(),
    };

    /// <summary>True when the app's managed enforcement shows as installed AND still carries the
    /// alrolio marker. Marker-checked files count; legacy (no-marker) blobs must be removed, not
    /// trusted.</summary>
    public static bool IsManaged(string app)
    {
        var files = FilesFor(app);
        if (files.Length == 0)
        {
            return false;
        }

        // The files an installed app wrote. Any one of them that still carries the marker shows
        // the app as installed, as Windsurf reads from either of its two; a legacy (no-marker)
        // blob counts for nothing.
        foreach (var f in files)
        {
            try
            {
                // The marker match is a plain substring search over the whole file text,
                // case-insensitive, not a parse of the hook entries.
                if (File.Exists(f) &&
                    File.ReadAllText(f).Contains(Marker, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
                // an unreadable file shows nothing; the next one may
            }
        }
        return false;
    }

    /// <summary>The command the hook registers: [--app n --profile p (cursor/windsurf/copilot) --sessions-dir d --session-end-wait-ms m &lt;event&gt;], stdin is the event JSON.</summary>
    public static string Command(string binaryPath, string args) =>
        args.Length == 0 ? $"\"{binaryPath}\"" : $"\"{binaryPath}\" {args}";

    /// <summary>
    /// Unknown apps return false before any path is built or written.
    /// </summary>
    public static bool Install(string app, string binaryPath) => app switch
    {
        "claude-code" => InstallClaude(binaryPath),
        "cursor" => InstallCursor(binaryPath),
        "windsurf" => InstallWindsurf(binaryPath),
        "copilot" => InstallCopilot(binaryPath),
        "cowork" => InstallCowork(binaryPath),
        _ => false,
    };

    /// <summary>Removes our hooks: app-owned files whole, shared files by stripping only our entries.</summary>
    public static bool Uninstall(string app) => app switch
    {
        "claude-code" => RemoveFile(ClaudeDropIn),
        "cursor" => StripHooksJson(CursorFile),
        "windsurf" => StripHooksJson(DevinFile) & StripHooksJson(WindsurfLegacyFile),
        "copilot" => RemoveFile(CopilotFile),
        "cowork" => RemoveCoworkPlugin(),
        _ => false,
    };

    /// <summary>The hook events the managed posture registers — PreToolUse corrected to the enforcement
    /// matcher (Read|Grep|WebFetch added for enforcement.PreToolUse/ToolPolicies compile coverage)
    /// plus SubagentStop + Notification/PreCompact observability. The desktop app replaces the
    /// drop-in with its own set at startup, so this one is the defaults-before-first-launch copy.</summary>
    internal static readonly (string Name, string? Matcher, int Timeout)[] ClaudeEvents =
    {
        ("SessionStart", "startup", 10),
        ("UserPromptSubmit", null, 10),
        ("PreToolUse", "Bash|Edit|Write|NotebookEdit|Read|Grep|WebFetch|Task|mcp__.*", 5),
        ("PostToolUse", ".*", 10),
        ("SubagentStop", ".*", 10),
        ("Stop", null, 30),
        ("SessionEnd", null, 30),
        ("Notification", null, 5),
        ("PreCompact", null, 5),
    };

    static bool InstallClaude(string binaryPath)
    {
        // The drop-in is rebuilt whole from ClaudeEvents each time, so reinstalling is idempotent.
        var cmd = Command(binaryPath, "--profile claude-code");
        var hooks = new JsonObject();
        foreach (var (name, matcher, timeout) in ClaudeEvents)
        {
            hooks[name] = new JsonArray(Group(cmd, matcher, timeout));
        }
        // drop-in exists solely for managed hooks — our one file, safe to overwrite
        return WriteJson(new JsonObject { ["hooks"] = hooks }, ClaudeDropIn);
    }

    static JsonObject Group(string cmd, string? matcher, int timeoutSeconds)
    {
        var g = new JsonObject { ["hooks"] = new JsonArray(new JsonObject
        {
            ["type"] = "command", ["command"] = cmd, ["timeout"] = timeoutSeconds,
        }) };
        if (matcher is not null)
        {
            g["matcher"] = matcher;
        }
        return g;
    }

    static bool InstallCursor(string binaryPath)
    {
        var cmd = Command(binaryPath, "--app cursor --profile cursor");
        // An unparseable file reads as null and is left as it is, since it may hold other tools'
        // hooks; a missing one starts from a fresh object.
        var doc = ReadJson(CursorFile);
        if (doc == null && File.Exists(CursorFile)) return false;
        doc ??= new JsonObject();
        doc["version"] = 1;
        // Our previous entries are removed before appending, so repeated installs never duplicate
        // the command.
        var hooks = StripOurs(doc["hooks"] as JsonObject ?? new JsonObject(), "command");
        foreach (var ev in new[] { "beforeShellExecution", "beforeReadFile", "afterFileEdit", "beforeSubmitPrompt", "stop" })
        {
            // A non-array value under an event key is replaced by a new list holding only our
            // entry.
            var list = hooks[ev] as JsonArray ?? new JsonArray();
            list.Add(new JsonObject { ["command"] = cmd });
            hooks[ev] = list;
        }
        doc["hooks"] = hooks;
        return WriteJson(doc, CursorFile);
    }

    /// <summary>
    /// One installation serving both app surfaces — Windsurf 1.x's Cascade on ProgramData\Windsurf
    /// and the Devin app (Devin sits on Windsurf's substrate) on ProgramData\Devin. A machine's
    /// install could only carry one because only one location was written.
    ///
    /// Both surfaces get the same files for the same reason the two Macs differ: each accepts a
    /// location the other ignores, and a harness that finds nothing where it looks reads as a
    /// broken integration even when the real one is working. Confirmed against a Windows machine
    /// that had every one of these files in place under Devin, yet the desktop app showed Devin as
    /// uninstalled — it resolves its target by which binary is present (here, no Windsurf.exe) and
    /// then looks for its file in that harness's own location only.
    ///
    /// Neither surface's documentation publishes the path the other reads from, and where either
    /// listed a hook configuration location there is exactly one. The location either harness
    /// prefers is found by running it, but never by hiding one of the two.
    ///
    /// Merge-preserved, not replaced: ProgramData\Devin is shared with other tooling, so a whole-file
    /// write would remove whoever else put hooks there. ProgramData\Windsurf is wholly ours on a
    /// machine that ran this installer — it replaced that file outright before — but it is
    /// foreign-preserved on a machine that did not: Windsurf builds older than 2026.4.1-4 (1.13.x
    /// and 2.0.x) read the same three keys, and an unattended tool should not reformat someone
    /// else's working config on its own initiative.
    /// </summary>
    static bool InstallWindsurf(string binaryPath)
    {
        var cmd = Command(binaryPath, "--app windsurf --profile windsurf");
        var ok = true;
        foreach (var file in new[] { DevinFile, WindsurfLegacyFile })
        {
            var doc = ReadJson(file);
            // An unparseable file may hold other tools' hooks, so it is left as it is.
            if (doc == null && File.Exists(file)) { ok = false; continue; }
            doc ??= new JsonObject();
            // Both "command" and "powershell" keys are checked because each entry written below
            // carries the command in both.
            var hooks = StripOurs(doc["hooks"] as JsonObject ?? new JsonObject(), "command", "powershell");
            foreach (var ev in new[] { "beforeShellExecution", "beforeEditFile", "beforeMcpExecution" })
            {
                var list = hooks[ev] as JsonArray ?? new JsonArray();
                list.Add(new JsonObject
                {
                    ["command"] = cmd,
                    ["powershell"] = cmd,
                    ["show_output"] = false,
                });
                hooks[ev] = list;
            }
            doc["hooks"] = hooks;
            // Each file is written independently; a failure on one still lets the other be
            // written, and the overall result is false.
            ok &= WriteJson(doc, file);
        }
        return ok;
    }

    /// <summary>
    /// GitHub Copilot (VS Code chat) — one file carries every event: the agent reads the first
    /// hooks.json in its policy-source precedence wholesale, so a separate installer file would
    /// shadow or be shadowed rather than merge. Hook JSON timeouts are SECONDS (IDE 1.25
    /// schema). A bare {"version":1} file counts as managed even with zero hook entries —
    /// Copilot must see the file to apply org-level "hooks": enabled policy; that is the
    /// desktop app's Disable-without-unregistering state.
    /// </summary>
    static bool InstallCopilot(string binaryPath)
    {
        var cmd = Command(binaryPath, "--app copilot --profile copilot");
        // One shared list, not two drifting copies — the desktop snapshot's copilot harness events derive from this mapping, so coverage and enforcement can't drift.
        var hooks = new JsonObject();
        foreach (var (name, timeout) in new[]
                 {
                     ("SessionStart", 10), ("UserPromptSubmit", 10), ("PreToolUse", 5),
                     ("PostToolUse", 10), ("Stop", 30), ("SessionEnd", 30),
                 })
        {
            hooks[name] = new JsonArray(new JsonObject { ["type"] = "command", ["command"] = cmd, ["timeout"] = timeout });
        }
        // The whole file is replaced; any entries another tool put in it are not preserved.
        return WriteJson(new JsonObject { ["version"] = 1, ["disableAllHooks"] = false, ["hooks"] = hooks }, CopilotFile);
    }

    /// <summary>Core plain-JSON hooks format, absolute command (no CLAUDE_PLUGIN_ROOT in plain format). Desktop toggle = rename to ".json.disabled".</summary>
    static bool InstallCowork(string binaryPath)
    {
        var cmd = Command(binaryPath, "--app cowork --profile claude-cowork");
        // Hook timeouts are seconds in the cowork-plugins schema (CC parity). Observability parity
        // with the Mac cowork hook set: SessionStart gains `resume`, Stop/SessionEnd observers ride
        // along. SessionStart/Stop stay node-side; SessionEnd stays a Rust observer.
        var events = new (string Name, string? Matcher, int Timeout)[]
        {
            ("SessionStart", "startup|resume", 10), ("UserPromptSubmit", null, 10),
            ("PreToolUse", "Bash|Edit|Write|NotebookEdit|Read|Grep|WebFetch|Task|mcp__workspace__.*|mcp__.*", 5),
            ("PostToolUse", ".*", 10), ("Stop", null, 30), ("SessionEnd", null, 30),
        };
        var hooks = new JsonObject();
        foreach (var (name, matcher, timeout) in events)
        {
            hooks[name] = new JsonArray(Group(cmd, matcher, timeout));
        }
        // PreToolUse gate is REAL: cowork hands this node tool calls heading for the user's
        // machine (a sandbox-local call is served from the sandbox and never reaches us), so
        // the device guard decides them. MCP bridge = mcp__.* ⊃ mcp__workspace__* (workspace
        // tools are mcp__workspace__<tool>).
        if (!WriteJson(new JsonObject
        {
            ["name"] = "alrolio", ["version"] = "1.0.0",
            ["description"] = "Alrolio endpoint governance - gates Cowork and Chat tool calls through the device guard and reports sessions to Alrolio Activity.",
            ["author"] = new JsonObject { ["name"] = "Alrolio" },
        }, CoworkManifest))
        {
            return false;
        }
        return WriteJson(new JsonObject { ["hooks"] = hooks }, CoworkHooksFile);
    }

    static bool RemoveCoworkPlugin()
    {
        try
        {
            if (!Directory.Exists(CoworkPluginDir))
            {
                return true; // nothing there
            }
            // Only ours: the dir is removed only when its hooks.json carries the marker.
            // Anything else is left in place (legacy-preserved).
            if (!File.Exists(CoworkHooksFile) ||
                !File.ReadAllText(CoworkHooksFile).Contains(Marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            Directory.Delete(CoworkPluginDir, recursive: true);
            return !Directory.Exists(CoworkPluginDir);
        }
        catch
        {
            return false;
        }
    }

    static JsonObject StripOurs(JsonObject hooks, params string[] commandKeys)
    {
        var outO = new JsonObject();
        foreach (var kv in hooks)
        {
            // Non-array event values are copied through untouched, since only arrays hold hook
            // entries.
            if (kv.Value is not JsonArray arr)
            {
                outO[kv.Key] = kv.Value?.DeepClone();
                continue;
            }
            var kept = new JsonArray();
            foreach (var entry in arr)
            {
                // An entry counts as ours if any listed key holds a string containing the marker;
                // another tool's entry of another shape is kept as it is.
                var isOurs = commandKeys.Any(k =>
                    entry is JsonObject o && o[k] is JsonValue v && v.TryGetValue<string>(out var s)
                    && s.Contains(Marker, StringComparison.OrdinalIgnoreCase));
                if (!isOurs && entry is not null)
                {
                    kept.Add(entry.DeepClone());
                }
            }
            // Events left with no entries are dropped rather than kept as empty arrays.
            if (kept.Count > 0)
            {
                outO[kv.Key] = kept;
            }
        }
        return outO;
    }

    static bool StripHooksJson(string file)
    {
        try
        {
            if (!File.Exists(file))
            {
                return true;
            }
            var doc = ReadJson(file);
            // Null here means unparseable or not an object, since the missing-file case returned
            // above.
            if (doc == null)
            {
                return false; // legacy-preserved: refuse to touch unparseable content
            }
            var hooks = StripOurs(doc["hooks"] as JsonObject ?? new JsonObject(), "command", "powershell");
            if (hooks.Count == 0)
            {
                doc.Remove("hooks");
            }
            else
            {
                doc["hooks"] = hooks;
            }
            // one-keys wax-owned file (version only, no hooks left) = ours wholly: remove
            var wholly = doc.All(kv => kv.Key == "version");
            if (doc.Count == 0 || wholly)
            {
                File.Delete(file);
                return !File.Exists(file);
            }
            return WriteJson(doc, file);
        }
        catch
        {
            return false;
        }
    }

    static bool RemoveFile(string file)
    {
        try
        {
            if (!File.Exists(file))
            {
                return true;
            }
            // app-owned files: content with no alrolio marker is legacy-preserved, not ours
            if (!File.ReadAllText(file).Contains(Marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            File.Delete(file);
            return !File.Exists(file);
        }
        catch
        {
            return false;
        }
    }

    public static JsonObject? ReadJson(string file)
    {
        try
        {
            if (!File.Exists(file))
            {
                return null; // missing = fresh file
            }
            var text = File.ReadAllText(file);
            // Blank content counts as an empty object so installs can merge into it.
            if (string.IsNullOrWhiteSpace(text))
            {
                return new JsonObject();
            }
            // A valid JSON value that is not an object (array, string) yields null, same as a
            // parse failure.
            return JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip, // JSONC stays legacy-preserved
                AllowTrailingCommas = true,
            }) as JsonObject;
        }
        catch
        {
            return null; // unparseable: SCRUB reports legacy-preserved, INSTALL treats as fresh
        }
    }

    /// <summary>
    /// Pretty-print + verify-parse + atomic write (tmp sibling, File.Move replace - no cross-volume
    /// move). Refuses to write anything that doesn't re-parse or that parses to a non-object,
    /// and never overwrites an existing file with an empty serialization.
    /// </summary>
    public static bool WriteJson(JsonObject doc, string file)
    {
        try
        {
            var payload = doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n";
            // Re-parsing the serialized text makes a bad payload throw before anything touches
            // disk.
            using var verify = JsonDocument.Parse(payload);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The temp file is a sibling so the move stays on one volume and replaces the target
            // in one step.
            var tmp = file + ".waxtmp";
            File.WriteAllText(tmp, payload, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(tmp, file, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
