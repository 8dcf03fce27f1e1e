/*
 * Runs as a command-line hook for several AI coding hosts and also as its own installer. Main
 * first gathers flags, then picks exactly one mode in a fixed priority: managed-state query,
 * managed install or uninstall, per-editor uninstall, per-editor install, effective-config
 * explain, and finally hook mode. In hook mode the stdin payload is parsed once, then the --app
 * value selects a host branch. Most branches follow the same path: the host adapter's Normalize,
 * then EventRouter.Handle, then the adapter's Render. Each branch writes the rendered bytes to
 * stdout and returns the exit code. Read, parse and routing failures fall back to allowing the
 * command, usually through EmitContinue.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.Hook;

/// <summary>
/// wax-hook: a small, self-contained HOST adapter. An AI coding agent's host fires this for
/// every configured hook event. The payload is normalized per host, passed to the event
/// router, and rendered back in that host's envelope. Never blocks the user's command.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        // Flag values default here; app starts as "claude", which falls through to the generic
        // branch at the end of hook mode.
        string? profile = null;
        string app = "claude";
        // Set only when --app is given explicitly, so EventRouter.ProcessFor can tell an explicit
        // host apart from the "claude" default.
        string? appOverride = null;
        string? editor = null;
        string? uninstallEditor = null;
        string? installManaged = null;
        string? managedState = null;
        // Only meaningful with installManaged: true for --install-managed, false for
        // --uninstall-managed.
        bool activeState = true;
        bool explain = false;
        string? hookEvent = null;

        // A later flag overwrites an earlier one, so "--install-managed gemini --uninstall-managed
        // gemini" removes the hook. A value flag given as the last argument is skipped because of
        // the i + 1 check, and unknown arguments are ignored.
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--profile" && i + 1 < args.Length) { profile = args[++i]; }
            else if (args[i] == "--app" && i + 1 < args.Length) { app = args[++i]; appOverride = app; }
            else if (args[i] == "--event" && i + 1 < args.Length) { hookEvent = args[++i]; }
            else if (args[i] == "--explain" || args[i] == "--effective-config") { explain = true; }
            else if (args[i] == "--install-cursor") { editor = "cursor"; }
            else if (args[i] == "--install-copilot") { editor = "copilot"; }
            else if (args[i] == "--install-windsurf") { editor = "windsurf"; }
            else if (args[i] == "--install-codex") { editor = "codex"; }
            else if (args[i] == "--install-managed" && i + 1 < args.Length) { installManaged = args[++i]; activeState = true; }
            else if (args[i] == "--uninstall-managed" && i + 1 < args.Length) { installManaged = args[++i]; activeState = false; }
            else if (args[i] == "--managed-state" && i + 1 < args.Length) { managedState = args[++i]; }
            else if (args[i] == "--install-gemini") { editor = "gemini"; }
            else if (args[i] == "--install-cline") { editor = "cline"; }
            else if (args[i] == "--install-opencode") { editor = "opencode"; }
            else if (args[i] == "--install-antigravity") { editor = "antigravity"; }
            else if (args[i] == "--uninstall-cursor") { uninstallEditor = "cursor"; }
            else if (args[i] == "--uninstall-copilot") { uninstallEditor = "copilot"; }
            else if (args[i] == "--uninstall-windsurf") { uninstallEditor = "windsurf"; }
            else if (args[i] == "--uninstall-codex") { uninstallEditor = "codex"; }
            else if (args[i] == "--uninstall-gemini") { uninstallEditor = "gemini"; }
            else if (args[i] == "--uninstall-cline") { uninstallEditor = "cline"; }
            else if (args[i] == "--uninstall-opencode") { uninstallEditor = "opencode"; }
            else if (args[i] == "--uninstall-antigravity") { uninstallEditor = "antigravity"; }
        }

        // Managed state: whether one host's managed enforcement is installed, for the desktop app.
        if (managedState != null)
        {
            // Emits for example {"managed":"cursor","installed":true}; the query always exits 0,
            // whatever the answer.
            var state = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?> { ["managed"] = managedState, ["installed"] = ManagedHooks.IsManaged(managedState) });
            using var o = Console.OpenStandardOutput();
            o.Write(state, 0, state.Length); o.Flush();
            return 0;
        }

        // Managed global hooks mode: install or remove the managed hook for one host.
        if (installManaged != null)
        {
            var self = SelfPath();
            // Gemini, OpenCode and Codex use their own managed mechanisms, and the remaining
            // listed hosts share ManagedHooks. Any other name gives ok = false, which produces
            // exit code 1.
            var ok = installManaged switch
            {
                "gemini" => activeState
                    ? GeminiAdapter.Install(self, GeminiAdapter.ManagedSettingsPath)
                    : GeminiAdapter.Uninstall(GeminiAdapter.ManagedSettingsPath),
                "opencode" => activeState ? OpencodeAdapter.InstallManaged(self) : OpencodeAdapter.UninstallManaged(),
                "codex" => activeState
                    ? CodexManagedConfig.Install(self)
                    : CodexManagedConfig.Uninstall(),
                "cursor" or "cowork" or "windsurf" or "claude-code" or "copilot" =>
                    activeState ? ManagedHooks.Install(installManaged, self) : ManagedHooks.Uninstall(installManaged),
                _ => false,
            };
            var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?> { ["managed"] = installManaged, ["ok"] = ok });
            using var o = Console.OpenStandardOutput();
            o.Write(body, 0, body.Length); o.Flush();
            return ok ? 0 : 1;
        }

        // Uninstall mode: remove Alrolio hooks from per-editor user config.
        if (uninstallEditor != null)
        {
            // The default arm covers "cursor", the only other value the flag loop can assign.
            var removed = uninstallEditor switch
            {
                "copilot" => CopilotAdapter.Uninstall(),
                "windsurf" => WindsurfAdapter.Uninstall(),
                "codex" => CodexManagedConfig.Uninstall(),
                "gemini" => GeminiAdapter.Uninstall(),
                "cline" => ClineAdapter.Uninstall(),
                "opencode" => OpencodeAdapter.Uninstall() & OpencodeAdapter.UninstallManaged(),
                "antigravity" => AntigravityAdapter.Uninstall(),
                _ => CursorAdapter.Uninstall(),
            };
            var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?> { ["uninstalled"] = removed });
            using var o = Console.OpenStandardOutput();
            o.Write(body, 0, body.Length);
            o.Flush();
            return removed ? 0 : 1;
        }

        // Install mode: write per-editor hook config.
        if (editor != null)
        {
            var self = SelfPath();
            // Codex installs through the same CodexManagedConfig used by --install-managed codex.
            // The default arm handles "cursor".
            var ok = editor switch
            {
                "copilot" => CopilotAdapter.Install(self),
                "windsurf" => WindsurfAdapter.Install(self),
                "codex" => CodexManagedConfig.Install(self),
                "gemini" => GeminiAdapter.Install(self),
                "cline" => ClineAdapter.Install(self),
                "opencode" => OpencodeAdapter.Install(self),
                "antigravity" => AntigravityAdapter.Install(self),
                _ => CursorAdapter.Install(self),
            };
            var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?> { ["installed"] = ok });
            using var o = Console.OpenStandardOutput();
            o.Write(body, 0, body.Length);
            o.Flush();
            return ok ? 0 : 1;
        }

        if (explain)
        {
            // Resolves configuration relative to the current working directory, so the result
            // depends on where the binary is launched.
            var explained = new HookHandler().ExplainEffectiveConfig(Directory.GetCurrentDirectory());
            var explainedJson = JsonSerializer.SerializeToUtf8Bytes(explained, new JsonSerializerOptions { WriteIndented = true });
            using var explainStdout = Console.OpenStandardOutput();
            explainStdout.Write(explainedJson, 0, explainedJson.Length);
            explainStdout.Flush();
            return 0;
        }

        // Everything below is hook mode, reached only when no install, uninstall, state or explain
        // flag was given.
        byte[] stdin;
        try
        {
            using (var ms = new MemoryStream())
            { Console.OpenStandardInput().CopyTo(ms); stdin = ms.ToArray(); }
        }
        catch
        {
            // Unreadable stdin → fail open: never block the user.
            EmitContinue();
            return 0;
        }
        // An empty payload carries nothing to judge, so the hook acknowledges and exits 0 rather
        // than attempting a parse.
        if (stdin.Length == 0) { EmitContinue(); return 0; }
        JsonDocument doc;
        try { doc = JsonDocument.Parse(stdin); }
        catch { EmitContinue(); return 0; }

        // Every branch reads from root, which belongs to doc, so all use of it must finish before
        // the finally block disposes the document.
        try
        {
            var root = doc.RootElement;
            // Computed once for all branches; the cowork branch ignores it and passes "Claude"
            // instead.
            var process = EventRouter.ProcessFor(appOverride, profile);

            if (app == "cursor")
            {
                var norm = CursorAdapter.Normalize(root);
                // The event name is read from the raw payload, not the normalized one, because
                // Render needs the host's own event name to pick its envelope.
                var evName = JsonHelpers.GetString(root, "hook_event_name");
                HookOutcome cOut;
                try { cOut = EventRouter.Handle(norm.normalized, profile, process); }
                catch (Exception ex)
                {
                    try { Console.Error.WriteLine("wax-hook[cursor]: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                    // Fail open: never block Cursor's user.
                    EmitContinue();
                    return 0;
                }
                // Render returns the bytes to print (null means print nothing) and the exit code
                // Cursor should see.
                var (cj, cc) = CursorAdapter.Render(cOut, evName);
                if (cj != null)
                {
                    using var so = Console.OpenStandardOutput();
                    so.Write(cj, 0, cj.Length); so.Flush();
                }
                return cc;
            }
            if (app == "windsurf")
            {
                var evt = JsonHelpers.GetString(root, "agent_action_name");
                var norm = WindsurfAdapter.Normalize(root);
                HookOutcome o;
                // Windsurf uses the default profile when none is given; only codex, cowork,
                // antigravity, gemini, cline and opencode supply a fallback profile name.
                try { o = EventRouter.Handle(norm.Element, profile, process); }
                catch (Exception ex)
                {
                    // On failure this branch returns 0 with no output at all, unlike the branches
                    // that call EmitContinue.
                    try { Console.Error.WriteLine("wax-hook[windsurf]: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                    // Fail open: never block Cascade.
                    return 0;
                }
                // Windsurf's verdict goes to stderr, not stdout; the exit code carries the allow
                // or block decision.
                var (stderrBody, exitCode) = WindsurfAdapter.Render(o, evt);
                if (!string.IsNullOrEmpty(stderrBody)) { try { Console.Error.WriteLine(stderrBody); } catch { } }
                return exitCode;
            }
            if (app == "codex")
            {
                // Like Cursor, the event name comes from the unnormalized payload so Render can
                // shape Codex's reply.
                var evt = JsonHelpers.GetString(root, "hook_event_name");
                var norm = CodexAdapter.Normalize(root);
                HookOutcome out2;
                try { out2 = EventRouter.Handle(norm.Payload, profile ?? "codex", process); }
                catch (Exception ex)
                {
                    try { Console.Error.WriteLine("wax-hook[codex]: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                    return 0; // Fail open: never block Codex.
                }
                var (cj, cc) = CodexAdapter.Render(out2, evt);
                if (cj != null)
                {
                    using var so = Console.OpenStandardOutput();
                    so.Write(cj, 0, cj.Length); so.Flush();
                }
                return cc;
            }
            if (app == "cowork")
            {
                // Claude Cowork's workspace tools are mapped onto Claude's Bash / WebFetch
                // shapes so the generic pipeline applies. Unknown tools pass through.
                var raw = root.GetRawText();
                JsonObject? cow = null;
                // Parsed into a mutable JsonObject so tool_name and tool_input can be rewritten in
                // place; a non-object or invalid payload falls through to a plain continue.
                try { cow = JsonNode.Parse(raw) as JsonObject; } catch { cow = null; }
                if (cow == null) { EmitContinue(); return 0; }
                var toolName = cow["tool_name"]?.GetValue<string>() ?? "";
                // Captured before the switch replaces tool_input, so Str still reads the host's
                // original fields.
                var toolIn = cow["tool_input"];
                switch (toolName)
                {
                case "mcp__workspace__bash":
                case "mcp__workspace__shell":
                    // Missing command or description fields become "" through Str, so the
                    // rewritten input always has both keys.
                    cow["tool_name"] = "Bash";
                    cow["tool_input"] = new JsonObject
                    {
                        ["command"] = Str(toolIn, "command"),
                        ["description"] = Str(toolIn, "description"),
                    };
                    break;
                case "mcp__workspace__web_fetch":
                    cow["tool_name"] = "WebFetch";
                    // Only the url is carried over; any other web_fetch inputs are dropped.
                    cow["tool_input"] = new JsonObject { ["url"] = Str(toolIn, "url") };
                    break;
                }
                HookOutcome cow2;
                // ToElement converts the edited node back into a JsonElement, the form
                // EventRouter.Handle takes.
                try { cow2 = EventRouter.Handle(ToElement(cow), profile ?? "claude-cowork", "Claude"); }
                catch (Exception ex)
                {
                    try { Console.Error.WriteLine("wax-hook[cowork]: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                    EmitContinue(); // fail open
                    return 0;
                }
                // Cowork has no adapter Render, so the outcome's own JSON and exit code are used
                // directly, as in the generic branch.
                var cj = cow2.RenderJson();
                if (cj != null)
                {
                    using var so = Console.OpenStandardOutput();
                    so.Write(cj, 0, cj.Length);
                    so.Flush();
                }
                return cow2.ExitCode;
            }
            if (app == "antigravity")
            {
                // --event <name> names the Antigravity hook; stdin is the hook payload.
                var evName = hookEvent ?? "";
                JsonObject? agp = null;
                try { agp = JsonNode.Parse(root.GetRawText()) as JsonObject; } catch { agp = null; }
                // A null result means the payload is unparsable or the event has no mapping;
                // either way the host still gets an allow in its own envelope.
                var agEvent = agp is null ? null : AntigravityAdapter.Normalize(evName, agp);
                if (agEvent == null)
                {
                    // Trivial allow (no mapping / unparsable payload) — nothing to relay.
                    var (ajUnmapped, _) = AntigravityAdapter.Render(HookOutcome.Allow(), evName);
                    using var ao = Console.OpenStandardOutput();
                    ao.Write(ajUnmapped, 0, ajUnmapped.Length);
                    ao.Flush();
                    return 0;
                }
                HookOutcome ag;
                try
                {
                    ag = EventRouter.Handle(ToElement(agEvent.Value.Doc), profile ?? "antigravity", process);
                }
                catch (Exception ex)
                {
                    try { Console.Error.WriteLine("wax-hook[antigravity]: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                    // Fail open: never block Antigravity.
                    ag = HookOutcome.Allow();
                }
                var (agj, agc) = AntigravityAdapter.Render(ag, evName);
                if (agj != null)
                {
                    using var so = Console.OpenStandardOutput();
                    so.Write(agj, 0, agj.Length);
                    so.Flush();
                }
                return agc;
            }
            if (app == "gemini")
            {
                // Gemini CLI hook payloads are normalized per-tool into Alrolio vocabulary
                // in GeminiAdapter.
                var evt = JsonHelpers.GetString(root, "hook_event_name");
                JsonObject? gIn = null;
                try { gIn = JsonNode.Parse(root.GetRawText()) as JsonObject; } catch { gIn = null; }
                if (gIn == null) { EmitContinue(); return 0; }
                // Normalize returns a Payload object that ToElement turns back into a JsonElement
                // for the router.
                var norm = GeminiAdapter.Normalize(gIn);
                HookOutcome g;
                try { g = EventRouter.Handle(ToElement(norm.Payload), profile ?? "gemini", process); }
                catch (Exception ex)
                {
                    try { Console.Error.WriteLine("wax-hook[gemini]: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                    // Fail open: never block Gemini.
                    return 0;
                }
                var (cj, cc) = GeminiAdapter.Render(g, evt);
                if (cj != null)
                {
                    using var so = Console.OpenStandardOutput();
                    so.Write(cj, 0, cj.Length);
                    so.Flush();
                }
                return cc;
            }
            if (app == "cline")
            {
                JsonObject? clIn = null;
                try { clIn = JsonNode.Parse(root.GetRawText()) as JsonObject; } catch { clIn = null; }
                if (clIn == null) { EmitContinue(); return 0; }
                // Normalize yields three things: the event name, the normalized payload, and
                // whether the event fires after the tool ran. Render needs both the name and the
                // flag to choose its reply.
                var (clEvt, clNorm, clIsAfter) = ClineAdapter.Normalize(clIn);
                HookOutcome cl;
                try { cl = EventRouter.Handle(ToElement(clNorm), profile ?? "cline", process); }
                catch (Exception ex)
                {
                    try { Console.Error.WriteLine("wax-hook[cline]: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                    return 0; // fail open
                }
                var (cj, cc) = ClineAdapter.Render(cl, clEvt, clIsAfter);
                if (cj != null)
                {
                    using var so = Console.OpenStandardOutput();
                    so.Write(cj, 0, cj.Length);
                    so.Flush();
                }
                return cc;
            }
            if (app == "opencode")
            {
                // OpenCode's plugin relays events already in Alrolio's event/tool names,
                // so the payload goes to the router unchanged.
                HookOutcome o;
                // root goes in directly with no conversion, since it is already a JsonElement.
                try { o = EventRouter.Handle(root, profile ?? "opencode", process); }
                catch (Exception ex)
                {
                    try { Console.Error.WriteLine("wax-hook[opencode]: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                    // Fail open: never block OpenCode's agent loop.
                    EmitContinue();
                    return 0;
                }
                var body = o.RenderJson();
                if (body != null)
                {
                    using var so = Console.OpenStandardOutput();
                    so.Write(body, 0, body.Length);
                    so.Flush();
                }
                return o.ExitCode;
            }
            if (app == "copilot")
            {
                // `__copilot_event` wins when present; else the regular hook event name.
                var evt = JsonHelpers.GetString(root, "__copilot_event");
                // For example, a payload with only hook_event_name "PreToolUse" uses that name,
                // while a non-empty __copilot_event overrides it.
                if (string.IsNullOrEmpty(evt)) evt = JsonHelpers.GetString(root, "hook_event_name");
                var norm = CopilotAdapter.Normalize(root);
                HookOutcome o;
                try { o = EventRouter.Handle(norm.Payload, profile, process); }
                catch (Exception ex)
                {
                    try { Console.Error.WriteLine("wax-hook[copilot]: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                    EmitContinue(); // fail open
                    return 0;
                }
                var (cj, cc) = CopilotAdapter.Render(o, evt);
                if (cj != null)
                {
                    using var so = Console.OpenStandardOutput();
                    so.Write(cj, 0, cj.Length); so.Flush();
                }
                return cc;
            }

            HookOutcome outcome;
            // Reached for "claude" and for any --app value not matched above, so an unknown host
            // is treated as Claude-shaped.
            try { outcome = EventRouter.Handle(root, profile, process); }
            catch (Exception ex)
            {
                try { Console.Error.WriteLine("wax-hook: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                // Fail open: never block the user.
                EmitContinue();
                return 0;
            }

            // A null body means the outcome has nothing to print; the process then reports only
            // through the exit code.
            var body2 = outcome.RenderJson();
            if (body2 != null)
            {
                using var so = Console.OpenStandardOutput();
                so.Write(body2, 0, body2.Length);
                so.Flush();
            }
            return outcome.ExitCode;
        }
        finally { doc.Dispose(); }
    }

    /// <summary>Fail-open acknowledgment: writes `{"continue":true}` to stdout.</summary>
    private static void EmitContinue()
    {
        // Serializes to the compact form {"continue":true}, the acknowledgment every fail-open
        // path writes before exiting 0.
        var ok = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?> { ["continue"] = true });
        using var o = Console.OpenStandardOutput(); o.Write(ok, 0, ok.Length); o.Flush();
    }

    private static JsonElement ToElement(JsonObject o)
    {
        // Round-trips through a JSON string because a JsonObject cannot be read as a JsonElement
        // directly.
        using var doc = JsonDocument.Parse(o.ToJsonString());
        // Clone copies the element out of doc, which the using disposes on return; without it the
        // returned element would refer to a disposed document.
        return doc.RootElement.Clone();
    }

    /// <summary>Path of the running hook binary, written into host hook configs.</summary>
    private static string SelfPath()
    {
        // Environment.ProcessPath can be null or empty, which triggers the app-directory fallback
        // below.
        var p = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(p)) return p;
        // No process path: fall back to the binary in the app directory.
        return AppContext.BaseDirectory + "wax-hook.exe";
    }

    /// <summary>
    /// Returns "" both when o is null and when key k is missing, so callers always get a string;
    /// for example Str(null, "url") is "".
    /// </summary>
    internal static string? Str(JsonNode? o, string k) => o?[k]?.GetValue<string>() ?? "";
}
