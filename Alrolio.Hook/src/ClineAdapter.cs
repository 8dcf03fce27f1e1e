using System.Text;
using System.Text.Json.Nodes;

namespace Alrolio.Hook;

/// <summary>
/// Cline adapter. Cline's hook contract is Claude-Code-shaped: it execs
/// PowerShell scripts named after the event (PreToolUse.ps1, …) with a JSON
/// envelope on stdin and reads a JSON control object from stdout.
/// </summary>
internal static class ClineAdapter
{
    /// <summary>
    /// Install and Uninstall treat any script containing this text, in any letter case, as one of
    /// ours; ScriptBody's header line carries it, so changing either breaks recognition of scripts
    /// already on disk.
    /// </summary>
    private const string Marker = "wax-hook";
    public static readonly string[] Events =
        { "PreToolUse", "PostToolUse", "UserPromptSubmit",
          "TaskStart", "TaskComplete", "TaskCancel" };

    // -- input shaping --------------------------------------------------------

    private static string Str(JsonNode? n) =>
        n == null ? "" : n is JsonValue v && v.TryGetValue<string>(out var s)
            ? s : n.ToJsonString().Trim('"');

    private static string Str(JsonNode? o, string k) => o is JsonObject j ? Str(j[k]) : "";

    /// <param name="name">the NAMED lifecycle tool identity (toolName)</param>
    /// <param name="input">the structured tool arguments</param>
    public static (string Name, JsonNode? Input) MapTool(string name, JsonNode? input)
    {
        switch (name)
        {
            // Shell.
            case "run_commands":
            case "execute_command":
            case "bash":
                // Real wire shape is {"commands":["npm test","npm run lint"]}; some
                // builds ship a singular {"command":...}. Join to "&&" to match the
                // sibling adapters' Bash-command throughput.
                return ("Bash", new JsonObject
                {
                    ["command"] = JoinCommands(input),
                    ["description"] = Str(input, "description"),
                });

            // File editing. ONE native tool, TWO contracts — disambiguate by
            // whether the payload is an edit (old_text present).
            case "editor":
                // An empty old_text counts as no edit, so the same tool is routed to Write with
                // new_text as the whole content.
                var isEdit = Str(input, "old_text").Length > 0;
                var file = new JsonObject { ["file_path"] = FirstStr(input, "path", "file_path", "filePath") };
                if (isEdit)
                {
                    file["old_string"] = Str(input, "old_text");
                    file["new_string"] = Str(input, "new_text");
                    return ("Edit", file);
                }
                file["content"] = Str(input, "new_text");
                return ("Write", file);

            case "apply_patch":
                // The wire shape is free-form and undocumented: the patch text
                // arrives in `input` or as a bare string. Pull
                // `*** <verb> File: <p>` markers out of it — never the ---/+++
                // diff targets.
                var patch = Str(input, "input");
                // A bare string input is taken as the patch only when no input member was found.
                if (patch.Length == 0 && input is JsonValue) patch = Str(input);
                var paths = new JsonArray();
                foreach (var pth in PatchPaths(patch)) paths.Add(pth);
                return ("Write", new JsonObject
                {
                    ["file_path"] = paths.Count > 0 ? Str(paths[0]) : "",
                    ["paths"] = paths,
                    ["content"] = patch,
                });
            case "write_to_file":
            case "write_file":
            case "new_file":
                return ("Write", new JsonObject
                {
                    ["file_path"] = FirstStr(input, "path", "file_path", "filePath"),
                    ["content"] = Str(input, "content"),
                });
            case "replace_in_file":
            case "apply_diff":
            case "edit_file":
                return ("Edit", new JsonObject
                {
                    ["file_path"] = FirstStr(input, "path", "file_path", "filePath"),
                    ["old_string"] = FirstStr(input, "old_string", "old_text", "diff"),
                    ["new_string"] = FirstStr(input, "new_string", "new_text"),
                });

            case "read_files":
            case "read_file":
                // Real wire shape is {"files":["src/WordReductionService.cs"]} —
                // earlier builds carried {"paths":[...]}, and some emit several
                // file-path shapes in ONE invocation (live: files array + single
                // path in one read_files call), so gather across ALL of them.
                // A string member may itself be a stringified JSON array
                // ("[\".github/dependabot.yml\", ...]") — parse those.
                var rpaths = new JsonArray();
                foreach (var pth in ReadPaths(input)) rpaths.Add(pth);
                return ("Read", new JsonObject
                {
                    ["file_path"] = rpaths.Count > 0 ? Str(rpaths[0]) : "",
                    ["paths"] = rpaths,
                });
            case "list_files":
            case "list_code_definition_names":
                // The listing tools pass their input through unchanged, as a copy so the result
                // does not share nodes with the source document.
                return ("LS", input?.DeepClone());
            case "search_codebase":
                var queries = new List<string>();
                // queries is preferred; a scalar or array input is treated as the queries itself,
                // and any other object yields an empty pattern.
                var sq = (input as JsonObject)?["queries"] ?? (input is JsonValue || input is JsonArray ? input : null);
                CollectStrings(sq, queries);
                return ("Grep", new JsonObject { ["pattern"] = string.Join(" ", queries) });
            case "search_files":
            case "grep":
                return ("Grep", input?.DeepClone());

            case "fetch_web_content":
                // Real wire shape is {"requests":[{"url":":https://claude.ai/code.",...}]}
                // — note the leading ':' in the URL. Keep `.requests` for audit
                // and expose the normalised url the rule looks for.
                var freq = input?["requests"];
                var furls = new List<string>();
                if (freq is JsonArray fra)
                    foreach (var rq in fra) { var u = Str(rq, "url"); if (u.Length > 0) furls.Add(u); }
                // The first non-empty request url is exposed, leading colon and all, so rules see
                // what was sent; otherwise a top-level url is used.
                var wf = new JsonObject { ["url"] = furls.Count > 0 ? furls[0] : Str(input, "url") };
                if (freq != null) wf["requests"] = freq.DeepClone();
                return ("WebFetch", wf);
            case "web_fetch":
                return ("WebFetch", new JsonObject { ["url"] = Str(input, "url") });
            case "skills":
                return ("Skill", new JsonObject { ["skill"] = Str(input, "skill"), ["args"] = Str(input, "args") });
            case "use_mcp_tool":
                // Spaces in the server name become underscores so the composed name stays one
                // token, e.g. "my server" gives "mcp__my_server__tool".
                var srv = Str(input, "server_name").Replace(" ", "_");
                var mcpTool = Str(input, "tool_name");
                // arguments arrive either structured (object) or as a JSON string.
                JsonNode? args = input?["arguments"] is JsonObject ao ? ao.DeepClone()
                                 : TryParseObject(Str(input, "arguments"));
                return ("mcp__" + srv + "__" + mcpTool, args ?? new JsonObject());
            case "task":
            case "new_task":
                return ("Task", new JsonObject
                {
                    ["prompt"] = FirstStr(input, "context", "prompt"),
                });
            default:
                // Unknown tools keep their native name, so rules for them must use that name.
                return (name, input?.DeepClone());
        }
    }

    private static string FirstStr(JsonNode? o, params string[] keys)
    {
        foreach (var k in keys) { var s = Str(o, k); if (s.Length > 0) return s; }
        return "";
    }

    private static void CollectStrings(JsonNode? n, List<string> into)
    {
        if (n == null) return;
        if (n is JsonArray arr) { foreach (var e in arr) CollectStrings(e, into); return; }
        if (n is JsonObject ob)
        {
            // From an object only the first non-empty path-like member is taken; objects without
            // one contribute nothing.
            foreach (var k in new[] { "path", "file_path", "filePath" })
            {
                var s = Str(ob, k);
                if (s.Length > 0) { into.Add(s); return; }
            }
            return;
        }
        // Whitespace-only strings are dropped; numbers and booleans are kept as their JSON text.
        var str = Str(n); if (!string.IsNullOrWhiteSpace(str)) into.Add(str);
    }

    /// <summary>
    /// Every path a read_files/read_file invocation names, across all observed
    /// shapes: `files` array, `paths` array, single `path`/`file_path`, and
    /// string members holding stringified JSON arrays. Deduped, order-stable.
    /// </summary>
    internal static IEnumerable<string> ReadPaths(JsonNode? input)
    {
        var raw = new List<string>();
        // A bare string or array is treated as the path list itself.
        if (input is JsonValue || input is JsonArray) CollectStrings(input, raw);
        else if (input is JsonObject ro)
        {
            foreach (var k in new[] { "files", "file_paths", "filePaths", "paths" })
            {
                var n = ro[k]; if (n != null) CollectStrings(n, raw);
            }
            var single = FirstStr(ro, "path", "file_path", "filePath");
            // The single path is added after the array members, so it sorts after them in the
            // output.
            if (single.Length > 0) raw.Add(single);
        }
        var expanded = new List<string>();
        foreach (var s in raw)
        {
            var t = s.TrimStart();
            // Only text that starts with a bracket or brace is tried as JSON, so ordinary paths
            // never pay for a parse.
            if (t.StartsWith('[') || t.StartsWith('{'))
            {
                try
                {
                    var parsed = JsonNode.Parse(s);
                    var inner = new List<string>();
                    CollectStrings(parsed, inner);
                    // Parsed JSON that yields no strings, and text that does not parse, are kept
                    // as the raw string.
                    if (inner.Count > 0) { expanded.AddRange(inner); continue; }
                }
                catch { /* not JSON — keep raw */ }
            }
            expanded.Add(s);
        }
        // Dedup ignores case, so "A.cs" and "a.cs" count as one path; the first spelling seen is
        // kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in expanded)
            if (seen.Add(p)) yield return p;
    }

    private static readonly char[] PatchTrim = { ' ', '\t', '\r', '"', '\'' };
    private static readonly string[] PatchVerbs =
        { "Add File:", "Update File:", "Delete File:", "Move to:" };

    /// <summary>
    /// Every file a freeform apply_patch names through its
    /// `*** <verb> File:` markers, wherever they appear in the text.
    /// Deduped, order-stable.
    /// </summary>
    internal static IEnumerable<string> PatchPaths(string patch)
    {
        if (string.IsNullOrEmpty(patch)) yield break;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in patch.Split('\n'))
        {
            var t = line.Trim();
            if (!t.StartsWith("***", StringComparison.Ordinal)) continue;
            // Any spacing after the stars is accepted, e.g. "***Add File: x" as well as "*** Add
            // File: x".
            var t2 = t[3..].TrimStart();
            foreach (var verb in PatchVerbs)
            {
                if (!t2.StartsWith(verb, StringComparison.OrdinalIgnoreCase)) continue;
                // Surrounding quotes and stray carriage returns from CRLF text are stripped; a
                // marker with no path after it is ignored.
                var p = t2[verb.Length..].Trim().Trim(PatchTrim);
                if (p.Length > 0 && seen.Add(p)) yield return p;
                // Only the first matching verb applies to a line.
                break;
            }
        }
    }

    /// <summary>
    /// Flatten a shell-command input to the single pseudo-command string the
    /// sibling adapters' shellCommandEntered throughput carries, so the same
    /// rule covers Cline. Handles, in priority order:
    /// `{"commands":["cmd", …]}` (real wire) → every command joined with
    /// " &amp;&amp; "; `{"commands":"claude --dangerously-…"}` → that string;
    /// singular `{"command":…}` / `{"cmd":…}` (+ optional `args` tail, Codex
    /// execLaunch shape) → the command with its args; or a bare command scalar.
    /// </summary>
    internal static string JoinCommands(JsonNode? input)
    {
        var parts = new List<string>();
        if (input is JsonArray || input is JsonValue)
            AddCommand(input, parts);
        else if (input is JsonObject io)
        {
            var cmds = io["commands"];
            if (cmds != null)
            {
                if (cmds is JsonValue cv)
                {
                    // Some builds send "commands" as ONE command string.
                    var single = Str(cv);
                    JsonNode? maybeArray = null;
                    // A string that is not a JSON array is kept whole as one command, even if it
                    // holds several commands.
                    try { maybeArray = JsonNode.Parse(single); } catch { }
                    if (maybeArray is JsonArray) AddCommand(maybeArray, parts);
                    else parts.Add(single);
                }
                else AddCommand(cmds, parts);
            }
            // The singular command or cmd is used only when commands produced nothing, so both
            // being present never doubles the command.
            if (parts.Count == 0)
            {
                var cmd = CommandOf(io);
                if (cmd.Length > 0) parts.Add(cmd);
            }
        }
        // Empty input yields an empty string rather than null.
        return string.Join(" && ", parts);
    }

    /// <summary>
    /// One command entry (or an array of them) flattened to command strings,
    /// each expanded with its sibling `args` tail — e.g.
    /// `{"cmd":"bash","args":["-c","npm test"]}` → "bash -c npm test".
    /// </summary>
    internal static string CommandOf(JsonNode? n)
    {
        if (n is JsonObject o)
        {
            var cmd = FirstStr(o, "command", "cmd");
            if (o["args"] is JsonArray a)
            {
                var bits = new List<string> { cmd };
                foreach (var x in a) bits.Add(Str(x));
                // The Trim removes the leading space left when the args carry no command name.
                return string.Join(" ", bits).Trim();
            }
            return cmd;
        }
        return Str(n);
    }

    internal static void AddCommand(JsonNode? n, List<string> into)
    {
        if (n is JsonArray arr)
        {
            foreach (var e in arr) AddCommand(e, into);
            return;
        }
        var c = CommandOf(n);
        // Blank commands are dropped, so an array of empty strings joins to an empty result.
        if (!string.IsNullOrWhiteSpace(c)) into.Add(c);
    }

    /// <summary>
    /// A Cline tool invocation's identity. The rich PreToolUse/PostToolUse
    /// hooks carry the NATIVE name in `toolName` and the INTERNAL id (what the
    /// rule table keys on) only in the structured `name` field; the general hook
    /// gives us whichever is present. Prefer the structured pairing.
    /// </summary>
    internal static (string Name, JsonNode? Input) FromInvocation(JsonNode? named, JsonNode? structured)
    {
        var structuredName = Str(structured, "name");
        // The structured name is preferred because the rule table keys on the internal id;
        // toolName is the fallback for the general hook.
        var name = structuredName.Length > 0 ? structuredName : Str(named, "toolName");
        var input = structured?["input"];
        // Structured input wins; when it is absent the named sibling's parameters are used
        // instead.
        if (input == null) input = named?["parameters"];
        return MapTool(name, input);
    }

    private static JsonNode? TryParseObject(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try { return JsonNode.Parse(s) as JsonObject; } catch { return null; }
    }

    // -- Normalize to a synthetic HookEvent ------------------------------------

    /// <summary>
    /// Returns (event, normalizedDoc, nativeLifecycle). Handles BOTH known wire
    /// shapes: the rich per-tool hooks (preToolUse/postToolUse/userPromptSubmit,
    /// paired with tool_call / tool_result) and the general ones
    /// (PreToolUse/PostToolUse/TaskStart/TaskResume/TaskComplete/TaskCancel/
    /// TaskError/agent_end, envelope flat at top level).
    /// </summary>
    public static (string Event, JsonObject Doc, bool NativeLifecycle) Normalize(JsonObject d)
    {
        var raw = Str(d, "hookName");
        // hookName wins when both are present; a document with neither falls through to the
        // default Notification with an empty message.
        if (raw.Length == 0) raw = Str(d, "hook_event_name");   // Claude-style escape hatch

        // A Claude-style snake_case name such as tool_call or agent_end has an underscore, so it
        // also counts as the native shape even without agent_id or tool_call present.
        var native = d["agent_id"] != null || d["tool_call"] != null || raw.Contains('_');

        // Correlation id: the root session id, else the task id (general
        // TaskStart/TaskResume carry no sessionContext).
        var rootSession = Str(d["sessionContext"], "rootSessionId"); // general: top-level context
        // The workspace path is read from the top-level workspaceRoots[0],
        // falling back to workspaceInfo.rootPath.
        var cwd = "";
        if (d["workspaceRoots"] is JsonArray roots && roots.Count > 0) cwd = Str(roots[0]);
        if (cwd.Length == 0) cwd = Str(d["workspaceInfo"], "rootPath");

        var doc = new JsonObject
        {
            ["session_id"] = rootSession.Length > 0 ? rootSession : Str(d, "taskId"),
            ["cwd"] = cwd,
        };
        // Cline's clock is authoritative: stamping ingest time instead can order
        // a PreToolUse AFTER its PostToolUse once batches fan out over the
        // server's parallel POST handlers.
        var ts = Str(d, "timestamp");
        // With no timestamp the field is left absent rather than stamped with ingest time.
        if (ts.Length > 0) doc["timestamp"] = ts;

        var pre = d["preToolUse"];
        var post = d["postToolUse"];
        var tc = d["tool_call"];                                  // native ~/.cline/data/hooks path
        var tr = d["tool_result"];

        switch (raw)
        {
            // ---- task lifecycle (general hook) -------------------------------
            // Cline's REAL wire names are TaskStart/TaskResume/TaskComplete/
            // TaskCancel/TaskError (observed live); the agent_* spellings are
            // kept for documented/historical payloads.
            case "TaskStart":
            case "agent_start":
            case "TaskResume":
            case "agent_resume":
                doc["hook_event_name"] = "SessionStart";
                // Matches both TaskResume and agent_resume by suffix; every other start spelling
                // reports startup.
                doc["source"] = raw.EndsWith("esume", StringComparison.Ordinal) ? "resume" : "startup";
                if (d["model"] is JsonObject m) doc["model"] = Str(m, "slug");
                break;

            // ---- tool calls (native ~/.cline/data/hooks path) ----------------
            // The native path may lack root `name`: the name can ride ONLY in
            // the structured tool_call.name, so sibling-first MapTool would be
            // a no-op. Pair named-sibling identity with structured input.
            case "tool_call":
            case "PreToolUse":
            {
                var (pn, pi) = FromInvocation(pre, tc);
                doc["hook_event_name"] = "PreToolUse";
                doc["tool_name"] = pn;
                doc["tool_input"] = pi;
                // Without a native tool-call id, synthesize one from the REAL
                // wire timestamp, not ingest time, so the PreToolUse still pairs
                // with its PostToolUse when fanned-out POST handlers reorder.
                var pid = Str(tc, "id");
                // Fallback id has the form "session:ToolName:timestamp", e.g.
                // "t1:Bash:1700000000"; two calls of the same tool with the same timestamp in one
                // session would share an id.
                doc["tool_use_id"] = pid.Length > 0 ? pid : $"{doc["session_id"]}:{pn}:{ts}";
                break;
            }
            case "PostToolUse":
            case "tool_result":
            {
                var (pn, pi) = FromInvocation(post, tr);
                doc["hook_event_name"] = "PostToolUse";
                doc["tool_name"] = pn;
                doc["tool_input"] = pi;
                // general: postToolUse.result is a plain output string. Native:
                // tool_result.output may be a content-block array, which is
                // carried as its JSON text.
                var resp = new JsonObject();
                // The general result wins over the native output when both are present; a
                // non-string result is carried as its JSON text.
                if (post?["result"] != null) resp["output"] = Str(post["result"]);
                else if (tr?["output"] != null) resp["output"] = Str(tr["output"]);
                // Only an explicit false marks failure; a missing or non-boolean success leaves no
                // error.
                if (post?["success"] is JsonValue sv && sv.TryGetValue<bool>(out var okv) && !okv)
                    resp["error"] = "tool failed";
                doc["tool_response"] = resp;
                var ptid = Str(tr, "id");
                // Without a native id no tool_use_id is set here, unlike PreToolUse, which always
                // synthesizes one.
                if (ptid.Length > 0) doc["tool_use_id"] = ptid;
                break;
            }

            // ---- prompt ------------------------------------------------------
            case "UserPromptSubmit":
            case "prompt_submit":
                doc["hook_event_name"] = "UserPromptSubmit";
                doc["prompt"] = Str(d["userPromptSubmit"], "prompt");
                break;

            // ---- turn end / session end -------------------------------------
            case "agent_end":
            case "TaskComplete":
                doc["hook_event_name"] = "Stop";
                doc["stop_hook_active"] = false;
                break;
            case "agent_abort":
            case "TaskCancel":
            case "session_shutdown":
                doc["hook_event_name"] = "SessionEnd";
                // Only session_shutdown maps to exit; abort and cancel both report cancel.
                doc["reason"] = raw == "session_shutdown" ? "exit" : "cancel";
                break;

            case "TaskError":
            case "agent_error":
                doc["hook_event_name"] = "Notification";
                doc["message"] = "error";
                doc["notification_type"] = "error";
                break;

            // ---- observable but not yet registered natively ------------------
            case "pre_compact":
            case "PreCompact":
                doc["hook_event_name"] = "PreCompact";
                break;

            default:
                doc["hook_event_name"] = "Notification";
                doc["message"] = raw;
                doc["notification_type"] = raw;
                break;
        }

        // Every branch sets hook_event_name to a string, so this read cannot fail.
        return (doc["hook_event_name"]!.GetValue<string>(), doc, native);
    }

    // -- Outcome -> Cline control object --------------------------------------

    /// <summary>
    /// (stdout bytes, exit code) for a resolved verdict. Cline reads STDOUT and
    /// treats a NON-ZERO EXIT as a script error (fail-open!), so a verdict must
    /// still exit 0 — the in-band cancel object is the enforcement signal.
    /// </summary>
    public static (byte[] Stdout, int ExitCode) Render(HookOutcome outcome, string clineEvent, bool isCli)
    {
        byte[] J(JsonObject o) => Encoding.UTF8.GetBytes(o.ToJsonString());
        switch (outcome.Kind)
        {
            case "ask":
                // Ask has no native prompt here; it is rendered as extra context with the product
                // prefix, and the tool call is not cancelled.
                return (J(new JsonObject { ["contextModification"] = "Alrolio: " + outcome.AdditionalContext }), 0);
            // Exit code stays 0 even for a block: the cancel object on stdout is what stops the
            // tool, and a non-zero exit would be read as a script failure and let the call
            // through.
            case "deny":
                var halt = new JsonObject { ["cancel"] = true };
                if (!string.IsNullOrEmpty(outcome.Reason)) halt["errorMessage"] = outcome.Reason;
                else halt["errorMessage"] = "Blocked by Alrolio policy.";
                return (J(halt), 0);
            default:
                // Allow and any unknown outcome kind both produce an empty object, meaning no
                // change to the call.
                return (J(new JsonObject()), 0);
        }
    }

    // -- install / uninstall (the extension has no settings file to merge) ----

    /// <summary>
    /// Both Cline hook roots (~/Documents/Cline/Hooks and ~/.cline/hooks) are
    /// scanned; a script exits harmlessly when the server registers no such
    /// hook, so both are installed.
    /// </summary>
    public static IEnumerable<string> HookDirs()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return Path.Combine(home, ".cline", "hooks");
        yield return Path.Combine(home, "Documents", "Cline", "Hooks");
    }

    /// <summary>PowerShell script that pipes stdin to the hook binary and passes its exit code through.</summary>
    public static string ScriptBody(string binaryPath) =>
        "# Alrolio managed Cline hook (wax-hook). Rewritten by Alrolio Setup.\n"
        + "$ErrorActionPreference = 'Continue'\n"
        + "$input | & \"" + binaryPath + "\" --app cline --profile cline\n"
        + "exit $LASTEXITCODE\n";

    public static bool Install(string binaryPath, IEnumerable<string>? dirs = null)
    {
        var ok = true;
        foreach (var dir in dirs ?? HookDirs())
        {
            try
            {
                Directory.CreateDirectory(dir);
                foreach (var evt in Events)
                {
                    var p = Path.Combine(dir, evt + ".ps1");
                    // A foreign script at the same name is skipped silently and the install still
                    // reports success for that directory.
                    if (File.Exists(p) && !IsOurs(p)) continue; // never clobber a user's hook
                    var body = ScriptBody(binaryPath);
                    // Rewrites only when the body differs, so repeated installs leave an unchanged
                    // file untouched, while a new binaryPath replaces our own older scripts.
                    if (File.Exists(p) && File.ReadAllText(p) == body) continue;
                    // UTF-8 without a byte order mark, so the text compares equal to ScriptBody on
                    // the next install.
                    File.WriteAllText(p, body, new UTF8Encoding(false));
                }
            }
            catch { ok = false; }
        }
        return ok;
    }

    public static bool Uninstall(IEnumerable<string>? dirs = null)
    {
        var ok = true;
        foreach (var dir in dirs ?? HookDirs())
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var evt in Events)
                {
                    var p = Path.Combine(dir, evt + ".ps1");
                    if (File.Exists(p) && IsOurs(p)) File.Delete(p);
                }
            }
            catch { ok = false; }
        }
        return ok;
    }

    public static bool IsOurs(string path)
    {
        // A file that cannot be read counts as not ours, so Install leaves it alone and Uninstall
        // never deletes it.
        try { return File.ReadAllText(path).Contains(Marker, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
