// Registers the hook in Antigravity's hooks.json under its own group and
// translates Antigravity's hook payloads into the Claude Code event and
// tool vocabulary.
//
// Windows: Antigravity will not execute a bare .exe hook command (nothing
// starts, nothing is reported), but it does execute a .cmd. So the
// registration points at a generated launcher rather than the binary directly.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrolio.Hook;

internal static class AntigravityAdapter
{
    /// <summary>
    /// Top-level key in hooks.json that holds every entry this adapter registers. Install replaces
    /// it whole and Uninstall removes it, while other top-level keys are written back as read.
    /// </summary>
    public const string GroupKey = "alrolio";
    public const string LauncherName = "antigravity-hook.cmd";

    /// <summary>
    /// One registration: the host event name, an optional tool matcher (null gives a bare handler,
    /// see RegistrationEntry) and the timeout written into the entry.
    /// </summary>
    public sealed record Spec(string Event, string? Matcher, int TimeoutSeconds);

    /// <summary>
    /// PreInvocation, PreToolUse and PostToolUse get 10 seconds and Stop gets 30; only the two tool
    /// events carry the "*" matcher.
    /// </summary>
    public static readonly Spec[] Specs =
    {
        new("PreInvocation", null, 10),
        new("PreToolUse", "*", 10),
        new("PostToolUse", "*", 10),
        new("Stop", null, 30),
    };

    // Antigravity -> Claude Code event vocabulary.
    public static readonly IReadOnlyDictionary<string, string> EventToClaudeCode =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["PreInvocation"] = ClaudeInvocationStart,
            ["PreToolUse"] = ClaudeToolUse,
            ["PostToolUse"] = ClaudeToolOutcome,
            ["Stop"] = ClaudeInvocationEnd,
        };

    /// <summary>
    /// Install and Uninstall use this path unless a path is passed in.
    /// </summary>
    public static string HooksPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".gemini", "config", "hooks.json");

    /// <summary>
    /// Returns the first key of keys present in o: a JSON string as its text, and any other node as
    /// its raw JSON, so a stepIdx of 4 gives "4". A key holding JSON null reads as absent and the
    /// next key is tried. A null o or no match gives "", never null.
    /// </summary>
    private static string Str(JsonNode? o, params string[] keys)
    {
        foreach (var k in keys)
        {
            JsonNode? n = o?[k];
            if (n is JsonValue v && v.TryGetValue<string>(out var s)) return s;
            if (n != null) return n.ToJsonString();
        }
        return "";
    }

    // Antigravity's built-in tool names are snake_case with their own
    // parameter shapes; they are mapped here to Claude Code's tool names
    // and input shapes.
    public static (string Name, JsonNode? Args) MapTool(string name, JsonNode? args)
    {
        // Each mapped case builds a new object, so host parameters not named here are dropped and
        // missing ones become empty strings. For example, run_command with CommandLine "ls" and no
        // Cwd gives ("Bash", {"command":"ls"}) with no cwd key.
        switch (name)
        {
            case "run_command":
            {
                var cwd = Str(args, "Cwd");
                var o = new JsonObject { ["command"] = Str(args, "CommandLine") };
                if (cwd.Length > 0) o["cwd"] = cwd;
                return ("Bash", o);
            }
            case "write_to_file":
            {
                const string n = "Write";
                return (n, new JsonObject
                {
                    ["file_path"] = Str(args, "TargetFile"),
                    ["content"] = Str(args, "CodeContent", "Content"),
                });
            }
            // Both replace tools become one Edit, read only from the top-level TargetContent and
            // ReplacementContent.
            case "replace_file_content":
            case "multi_replace_file_content":
            {
                const string n = "Edit";
                return (n, new JsonObject
                {
                    ["file_path"] = Str(args, "TargetFile"),
                    ["old_string"] = Str(args, "TargetContent"),
                    ["new_string"] = Str(args, "ReplacementContent"),
                });
            }
            case "view_file":
            case "view_file_outline":
            case "view_code_item":
            {
                const string n = "Read";
                return (n, new JsonObject
                {
                    ["file_path"] = Str(args, "AbsolutePath", "File"),
                });
            }
            case "grep_search":
            {
                const string n = "Grep";
                return (n, new JsonObject
                {
                    ["pattern"] = Str(args, "Query"),
                    ["path"] = Str(args, "SearchPath"),
                });
            }
            case "find_by_name":
            {
                const string n = "Glob";
                return (n, new JsonObject
                {
                    ["pattern"] = Str(args, "Pattern"),
                    ["path"] = Str(args, "SearchDirectory"),
                });
            }
            case "list_dir":
            {
                const string n = "LS";
                return (n, new JsonObject
                {
                    ["path"] = Str(args, "DirectoryPath"),
                });
            }
            case "read_url_content":
            {
                const string n = "WebFetch";
                return (n, new JsonObject { ["url"] = Str(args, "Url") });
            }
            case "search_web":
            {
                const string n = "WebSearch";
                return (n, new JsonObject { ["query"] = Str(args, "query", "Query") });
            }
            default:
                // Unknown tools pass through under their own name. The arguments are deep-cloned
                // because they still belong to the incoming document, and a JsonNode that has a
                // parent cannot be placed into tool_input.
                return (name, args?.DeepClone());
        }
    }

    // Claude Code event names.
    internal const string ClaudeInvocationStart = "SessionStart";
    /// <summary>
    /// PreToolUse and PostToolUse have the same name in both vocabularies, so EventToClaudeCode
    /// maps them to themselves.
    /// </summary>
    internal const string ClaudeToolUse = "PreToolUse";
    internal const string ClaudeToolOutcome = "PostToolUse";
    internal const string ClaudeInvocationEnd = "Stop";

    // Antigravity context -> Alrolio hook event. Returns null for events
    // that are not adapted.
    public static (string Ev, JsonObject Doc)? Normalize(string ev, JsonObject d)
    {
        var session = Str(d, "conversationId");
        var wp = d["workspacePaths"] as JsonArray;
        var cwd = "";
        // Only the first workspace path becomes cwd, and only when it is a JSON string; otherwise
        // cwd stays empty.
        if (wp != null && wp.Count > 0 && wp[0] is JsonValue v && v.TryGetValue<string>(out var s)) cwd = s;

        var o = new JsonObject
        {
            ["session_id"] = session,
            ["cwd"] = cwd,
            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
        };
        var tp = Str(d, "transcriptPath");
        if (tp.Length > 0) o["transcript_path"] = tp;
        var model = Str(d, "modelName");
        if (model.Length > 0) o["model"] = model;

        // toolCall is read for every event but used only by the two tool cases. When it is absent,
        // tool is "" and toolArgs is null, so MapTool takes its default branch and returns ("",
        // null).
        var tc = d["toolCall"] as JsonObject;
        var tool = Str(tc, "name");
        JsonNode? toolArgs = tc?["args"];
        var step = Str(d, "stepIdx");

        switch (ev)
        {
            case "PreToolUse":
            {
                var (tn, ti) = MapTool(tool, toolArgs);
                o["hook_event_name"] = ClaudeToolUse;
                o["tool_name"] = tn;
                o["tool_input"] = ti;
                // The id joins conversation and step, so conversationId c1 and stepIdx 4 give
                // "c1:4". PostToolUse builds it the same way, so the before and after events of
                // one step share one id.
                o["tool_use_id"] = $"{session}:{step}";
                return (ClaudeToolUse, o);
            }
            case "PostToolUse":
            {
                var (tn, ti) = MapTool(tool, toolArgs);
                o["hook_event_name"] = ClaudeToolOutcome;
                o["tool_name"] = tn;
                o["tool_input"] = ti;
                o["tool_use_id"] = $"{session}:{step}";
                // tool_response is always present; it gains an error field only when the payload
                // reports a non-empty error.
                var resp = new JsonObject();
                var err = Str(d, "error");
                if (err.Length > 0) resp["error"] = err;
                o["tool_response"] = resp;
                return (ClaudeToolOutcome, o);
            }
            case "PreInvocation":
            {
                // Only the first invocation of a conversation counts as a
                // session start.
                var num = 0;
                // invocationNum may arrive as a number or as a numeric string. A missing or
                // unparseable value leaves num at 0, so that payload is treated as the first
                // invocation.
                if (d["invocationNum"] is JsonValue n)
                {
                    if (n.TryGetValue<int>(out var i)) num = i;
                    else if (n.TryGetValue<string>(out var ss) && int.TryParse(ss, out var i2)) num = i2;
                }
                // A later invocation, such as invocationNum 2, returns null and is not adapted.
                if (num != 0) return null;
                o["hook_event_name"] = ClaudeInvocationStart;
                o["source"] = "startup";
                return (ClaudeInvocationStart, o);
            }
            case "Stop":
            {
                o["hook_event_name"] = ClaudeInvocationEnd;
                // stop_hook_active is always false; the termination reason, when given, is copied
                // into reason.
                o["stop_hook_active"] = false;
                var term = Str(d, "terminationReason");
                if (term.Length > 0) o["reason"] = term;
                return (ClaudeInvocationEnd, o);
            }
            default:
                return null;
        }
    }

    // Every event except PreToolUse is answered with an empty object and
    // exit 0.
    public static (byte[] Bytes, int Exit) Render(HookOutcome outcome, string ev)
    {
        static byte[] J(JsonObject o) => Encoding.UTF8.GetBytes(o.ToJsonString());

        // The comparison is against the target name PreToolUse, that is, the Ev that Normalize
        // returns.
        if (!string.Equals(ev, ClaudeToolUse, StringComparison.Ordinal))
        {
            return (J(new JsonObject()), 0);
        }
        switch (outcome.Kind)
        {
            case "ask":
                // An ask reason is always prefixed, so a null AdditionalContext yields just
                // "Alrolio: ".
                return (J(new JsonObject { ["decision"] = "ask", ["reason"] = "Alrolio: " + outcome.AdditionalContext }), 0);
            case "deny":
                // A null or empty reason falls back to a fixed message, so a deny always carries a
                // reason.
                var reason = string.IsNullOrEmpty(outcome.Reason) ? "Blocked by Alrolio policy." : outcome.Reason;
                return (J(new JsonObject { ["decision"] = "deny", ["reason"] = reason }), 0);
            // Any other kind, including an unrecognised one, allows the call. Every branch exits
            // 0, so the decision travels only in the JSON body.
            default:
                return (J(new JsonObject { ["decision"] = "allow" }), 0);
        }
    }

    /// <summary>
    /// The runner is inserted unquoted, which is why ResolveRunner avoids spaces. ev is the host
    /// event name from Spec: runner R and PreInvocation give "R --app antigravity --profile
    /// antigravity --event PreInvocation".
    /// </summary>
    public static string HookCommand(string runner, string ev)
        => $"{runner} --app antigravity --profile antigravity --event {ev}";

    // The runner that actually gets invoked, which is NOT the binary: on
    // Windows Antigravity will not execute a bare .exe, but it does execute
    // a .cmd. So the registration names a launcher that runs the binary.
    // A launcher directory containing spaces is replaced by its short path,
    // which keeps the command free of spaces.
    public static string ResolveRunner(string? binaryPath, string? launcherDir = null)
    {
        if (string.IsNullOrEmpty(binaryPath)) return binaryPath!;
        try
        {
            var dir = launcherDir ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alrolio");
            Directory.CreateDirectory(dir);
            // When ShortPath yields null, the directory is used as it is.
            var launcherHome = dir.Contains(' ')
                ? ShortPath(dir) ?? dir
                : dir;
            var launcher = Path.Combine(launcherHome, LauncherName);
            // The launcher quotes the binary path and forwards all arguments with %*, so the
            // binary path itself may contain spaces. The file is overwritten on every call.
            var body =
                "@echo off\r\n" +
                "REM Alrolio: Antigravity will not execute a bare .exe hook command on\r\n" +
                "REM Windows -- the process never starts and nothing is reported, so the\r\n" +
                "REM tool runs ungoverned. It does execute a .cmd. Measured 2026-10-05.\r\n" +
                "REM cmd.exe honours the quotes below even where the caller does not.\r\n" +
                "REM Rewritten on every install; edit AntigravityAdapter, not this file.\r\n" +
                $"\"{binaryPath}\" %*\r\n";
            File.WriteAllText(launcher, body, new UTF8Encoding(false));
            return launcher;
        }
        catch
        {
            // Any failure falls back to the bare binary path, which RunnerWillExecute reports as
            // not runnable unless it ends in .cmd.
            return binaryPath;
        }
    }

    // Whether Antigravity will run this entry at all.
    public static bool RunnerWillExecute(string runner)
        => runner.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Events without a matcher register the bare handler, and tool events wrap it. For PreToolUse
    /// this gives {"matcher":"*","hooks":[{"type":"command","command":...,"timeout":10}]}.
    /// </summary>
    public static JsonObject RegistrationEntry(string runner, Spec spec)
    {
        var handler = new JsonObject
        {
            ["type"] = "command",
            ["command"] = HookCommand(runner, spec.Event),
            ["timeout"] = spec.TimeoutSeconds,
        };
        if (spec.Matcher == null) return handler;
        // Claude Code shape: tool-use events filter by a wrapping group.
        return new JsonObject
        {
            ["matcher"] = spec.Matcher,
            ["hooks"] = new JsonArray(handler),
        };
    }

    public static bool Install(string binaryPath, string? path = null, string? launcherDir = null)
    {
        var file = path ?? HooksPath;
        // The launcher is resolved and written before the settings file is read, so it exists even
        // when the install below returns false.
        var runner = ResolveRunner(binaryPath, launcherDir);
        try
        {
            var root = GeminiAdapter.ReadSettings(file);
            // If the file exists but ReadSettings yields null, the install stops and returns false
            // rather than overwriting the file with a fresh object.
            if (root == null && File.Exists(file)) return false;
            root ??= new JsonObject();
            // Profile gate first: a disabled profile must actively remove a
            // surface an earlier install left behind, never only stop adding.
            var profile = HooksProfile.Load("antigravity");
            IEnumerable<Spec> active = Specs;
            if (profile != null && !profile.Enabled)
            {
                active = Array.Empty<Spec>();
            }
            else if (profile != null)
            {
                // Profiles are asked in target names, so PreInvocation is checked as SessionStart
                // and Stop as Stop. The second argument to Wants is true for every event.
                active = Specs.Where(s =>
                    profile.Wants(EventToClaudeCode.TryGetValue(s.Event, out var ce) ? ce : s.Event, true));
            }
            var wanted = active.ToArray();
            if (wanted.Length == 0)
            {
                // Empty means withdrawn: removing the group key takes back
                // what an earlier install registered.
                root.Remove(GroupKey);
                return Write(root, file);
            }
            // The group is rebuilt from scratch and replaces the old one, so an event the profile
            // now excludes disappears from hooks.json. Each event maps to a one-element array.
            var group = new JsonObject { ["enabled"] = true };
            foreach (var spec in wanted)
            {
                group[spec.Event] = new JsonArray(RegistrationEntry(runner, spec));
            }
            root[GroupKey] = group;
            return Write(root, file);
        }
        catch { return false; }
    }

    public static bool Uninstall(string? path = null)
    {
        var file = path ?? HooksPath;
        try
        {
            // Having nothing to remove counts as success: a missing file or a missing group
            // returns true without writing.
            if (!File.Exists(file)) return true;
            var root = GeminiAdapter.ReadSettings(file);
            if (root == null) return false;
            if (root[GroupKey] == null) return true;
            root.Remove(GroupKey);
            return Write(root, file);
        }
        catch { return false; }
    }

    // Indented JSON, no BOM, trailing newline.
    private static bool Write(JsonObject root, string file)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The whole root is rewritten, so every other key it holds is written back along with
            // GroupKey.
            var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(file, json + "\n", new UTF8Encoding(false));
            return true;
        }
        catch { return false; }
    }

#pragma warning disable SYSLIB1054
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);
#pragma warning restore SYSLIB1054

    // The 8.3 short form of an existing path, or null.
    internal static string? ShortPath(string path)
    {
        try
        {
            // Short names exist only for entries on disk, so a path that does not exist returns
            // null without calling the API.
            if (!File.Exists(path) && !Directory.Exists(path)) return null;
            const int cap = 32768;
            var sb = new StringBuilder(cap);
            uint n = GetShortPathNameW(path, sb, (uint)sb.Capacity);
            // A result of 0 means the call failed. A value above the capacity is the buffer size
            // the call would need, so that result is rejected as well.
            if (n == 0 || n > sb.Capacity) return null;
            var result = sb.ToString();
            return string.IsNullOrEmpty(result) ? null : result;
        }
        catch { return null; }
    }
}
