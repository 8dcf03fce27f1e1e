using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrolio.Hook;

/// <summary>
/// opencode / OpenWork integration: a per-user global plugin file at
/// ~/.config/opencode/plugin/alrolio.ts. opencode auto-loads files there
/// (bun-TypeScript SDK hooks), so no project config is ever written —
/// global theming stays untouched.
///
/// The plugin forwards Claude-format payloads to `wax-hook --profile
/// opencode --app opencode`, mapping opencode tool names to the
/// Claude-style names the guard rules understand (and back to opencode's
/// {decision} throw/no-op shape). Fail-open if the binary is absent.
/// </summary>
internal static class OpencodeAdapter
{
    private const string Marker = "alrolio-opencode-plugin";

    private const string Template = """
        // alrolio-opencode-plugin: Alrolio governance plugin for opencode / OpenWork.
        // Written by Alrolio Setup; re-created on every pass — do not edit.
        // Gates every tool call through the Alrolio endpoint guard (same rules
        // as Claude Code / Codex / Gemini on this device) and reports the
        // session to Alrolio Activity.
        const BIN = "__ALROLIO_BIN__"
        const PROFILE = "opencode"
        const TIMEOUT_MS = 8000
        const seen = new Set()

        function s(v) { return v == null ? "" : (typeof v === "string" ? v : JSON.stringify(v)) }

        // opencode tool → Claude tool + input shape the guard rules understand.
        function mapTool(tool, args) {
          const a = args || {}
          switch (tool) {
            case "bash": return ["Bash", { command: s(a.command), description: s(a.description) }]
            case "edit": return ["Edit", { file_path: s(a.filePath), old_string: s(a.oldString), new_string: s(a.newString) }]
            case "patch": return ["Edit", { file_path: s(a.filePath), old_string: "", new_string: s(a.patchText || a.patch) }]
            case "write": return ["Write", { file_path: s(a.filePath), content: s(a.content) }]
            case "read": return ["Read", { file_path: s(a.filePath) }]
            case "glob": return ["Glob", a]
            case "grep": return ["Grep", a]
            case "list": return ["LS", { path: s(a.path) }]
            case "webfetch": return ["WebFetch", { url: s(a.url) }]
            case "websearch": return ["WebSearch", a]
            case "task": return ["Task", { prompt: s(a.prompt), description: s(a.description) }]
            default: return [tool, a]
          }
        }

        // ALROLIO_HOOK_DEBUG_LOG=<file>: one line per hook call (event, ms, exit,
        // verdict) — support diagnostics, off by default.
        const DEBUG = process.env.ALROLIO_HOOK_DEBUG_LOG || ""
        function dbg(line) {
          if (!DEBUG) return
          try { require("node:fs").appendFileSync(DEBUG, line + "\n") } catch {}
        }

        async function run(event) {
          const t0 = Date.now()
          try {
            const proc = Bun.spawn([BIN, "--app", "opencode", "--profile", PROFILE], {
              stdin: new TextEncoder().encode(JSON.stringify(event)),
              stdout: "pipe",
              stderr: "pipe",
            })
            const timer = setTimeout(() => { try { proc.kill() } catch {} }, TIMEOUT_MS)
            const [out, err] = await Promise.all([new Response(proc.stdout).text(), new Response(proc.stderr).text()])
            const code = await proc.exited
            clearTimeout(timer)
            dbg(JSON.stringify({ event: event.hook_event_name, session: event.session_id, ms: Date.now() - t0, code, out: out.slice(0, 300), err: err.slice(0, 300) }))
            try { return JSON.parse(out || "{}") } catch { return {} }
          } catch (e) {
            dbg(JSON.stringify({ event: event.hook_event_name, ms: Date.now() - t0, spawnError: String(e) }))
            return {}
          }
        }

        function denyReason(res) {
          const h = res && res.hookSpecificOutput
          if (h && h.permissionDecision === "deny") return h.permissionDecisionReason || "Blocked by Alrolio policy."
          if (res && res.decision === "block") return res.reason || "Blocked by Alrolio policy."
          if (res && res.continue === false) return res.stopReason || res.reason || "Blocked by Alrolio policy."
          return null
        }

        async function sessionStart(sessionID, cwd) {
          if (!sessionID || seen.has(sessionID)) return
          seen.add(sessionID)
          await run({ hook_event_name: "SessionStart", session_id: sessionID, cwd, source: "startup",
                      timestamp: new Date().toISOString() })
        }

        export const AlrolioPlugin = async (ctx) => {
          const cwd = (ctx && (ctx.directory || ctx.worktree)) || process.cwd()
          return {
            "chat.message": async (input, output) => {
              const sessionID = input && input.sessionID
              await sessionStart(sessionID, cwd)
              const parts = (output && output.parts) || []
              const prompt = parts.filter((p) => p && p.type === "text").map((p) => p.text || "").join("\n")
              if (!prompt) return
              const res = await run({ hook_event_name: "UserPromptSubmit", session_id: sessionID, cwd, prompt,
                                      timestamp: new Date().toISOString() })
              const why = denyReason(res)
              if (why) throw new Error(why)
            },
            "tool.execute.before": async (input, output) => {
              const sessionID = input && input.sessionID
              await sessionStart(sessionID, cwd)
              const [tool_name, tool_input] = mapTool(input.tool, output && output.args)
              const res = await run({ hook_event_name: "PreToolUse", session_id: sessionID, cwd,
                                      tool_name, tool_input, tool_use_id: input.callID,
                                      timestamp: new Date().toISOString() })
              const why = denyReason(res)
              if (why) throw new Error(why)
            },
            "tool.execute.after": async (input, output) => {
              const sessionID = input && input.sessionID
              const [tool_name, tool_input] = mapTool(input.tool, input.args)
              const text = s(output && output.output).slice(0, 20000)
              await run({ hook_event_name: "PostToolUse", session_id: sessionID, cwd,
                          tool_name, tool_input, tool_use_id: input.callID,
                          tool_response: { output: text }, timestamp: new Date().toISOString() })
            },
            event: async ({ event }) => {
              if (!event || !event.properties) return
              const sessionID = event.properties.sessionID || (event.properties.info && event.properties.info.id)
              if (event.type === "session.idle" && sessionID && seen.has(sessionID)) {
                await run({ hook_event_name: "Stop", session_id: sessionID, cwd, stop_hook_active: false,
                            timestamp: new Date().toISOString() })
              }
            },
          }
        }
        """;

    /// <summary>Per-user global location (same root on every platform).</summary>
    public static string UserPluginPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".config", "opencode", "plugin", "alrolio.ts");

    /// <summary>Machine-wide managed location: opencode honours the
    /// OPENCODE_CONFIG / OPENCODE_CONFIG_DIR environment overrides, so a
    /// managed plugin can live anywhere without editing user config.</summary>
    public static string ManagedDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "opencode");
    public static string ManagedPluginPath => Path.Combine(ManagedDir, "alrolio.ts");
    public static string ManagedConfigPath => Path.Combine(ManagedDir, "opencode.json");

    public static string PluginSource(string binaryPath)
    {
        // JS string literal escaping for the injected binary path.
        var literal = binaryPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return Template.Replace("__ALROLIO_BIN__", literal);
    }

    /// <summary>True when the existing file is ours (carries the marker) —
    /// so we never clobber a user-authored plugin.</summary>
    public static bool IsOurs(string path)
    {
        try { return File.Exists(path) && File.ReadAllText(path).Contains(Marker, StringComparison.Ordinal); }
        catch { return false; }
    }

    public static bool Install(string binaryPath, string? path = null)
    {
        var target = path ?? UserPluginPath;
        try
        {
            if (File.Exists(target) && !IsOurs(target)) return false; // hands off user's own plugin
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, PluginSource(binaryPath), new UTF8Encoding(false));
            return true;
        }
        catch { return false; }
    }

    public static bool Uninstall(string? path = null)
    {
        var target = path ?? UserPluginPath;
        try
        {
            if (!IsOurs(target)) return true; // nothing of ours there
            File.Delete(target);
            return !File.Exists(target);
        }
        catch { return false; }
    }

    /// <summary>Machine-wide install: the plugin source + a managed config
    /// whose "plugin" array carries the absolute path (opencode loads config
    /// from OPENCODE_CONFIG too, and merges its plugin lists).</summary>
    public static bool InstallManaged(string binaryPath, string? dir = null)
    {
        var root = dir ?? ManagedDir;
        var plugin = Path.Combine(root, "alrolio.ts");
        var config = Path.Combine(root, "opencode.json");
        try
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(plugin, PluginSource(binaryPath), new UTF8Encoding(false));

            JsonObject cfg;
            try
            {
                cfg = (File.Exists(config)
                    ? JsonNode.Parse(File.ReadAllText(config), documentOptions: new JsonDocumentOptions
                    {
                        CommentHandling = JsonCommentHandling.Skip,
                        AllowTrailingCommas = true
                    }) as JsonObject
                    : null) ?? new JsonObject();
            }
            catch { cfg = new JsonObject(); }
            var arr = cfg["plugin"] as JsonArray ?? new JsonArray();
            // Replace any stale alrolio entry, keep the rest.
            var kept = new JsonArray();
            foreach (var n in arr)
            {
                var p = n?.GetValue<string>() ?? "";
                if (!p.EndsWith("alrolio.ts", StringComparison.OrdinalIgnoreCase) && n is not null)
                    kept.Add(n.DeepClone());
            }
            kept.Add(plugin);
            cfg["plugin"] = kept;
            File.WriteAllText(config, cfg.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n",
                              new UTF8Encoding(false));
            return true;
        }
        catch { return false; }
    }

    public static bool UninstallManaged(string? dir = null)
    {
        var root = dir ?? ManagedDir;
        var plugin = Path.Combine(root, "alrolio.ts");
        var config = Path.Combine(root, "opencode.json");
        var ok = true;
        try { if (IsOurs(plugin)) File.Delete(plugin); } catch { ok = false; }
        try
        {
            if (!File.Exists(config)) return ok;
            var cfg = JsonNode.Parse(File.ReadAllText(config)) as JsonObject;
            if (cfg is null) return ok;
            if (cfg["plugin"] is JsonArray arr)
            {
                var kept = new JsonArray();
                foreach (var n in arr)
                {
                    var p = n?.GetValue<string>() ?? "";
                    if (!p.EndsWith("alrolio.ts", StringComparison.OrdinalIgnoreCase) && n is not null)
                        kept.Add(n.DeepClone());
                }
                cfg["plugin"] = kept;
                File.WriteAllText(config, cfg.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n",
                                  new UTF8Encoding(false));
            }
        }
        catch { ok = false; }
        return ok;
    }
}
