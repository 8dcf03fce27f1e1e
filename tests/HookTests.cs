using System.Text.Json.Nodes;

namespace Alrolio.Tests;

/// <summary>wax-hook as the hosts run it: the built apphost, an event on stdin, each test in its own home.</summary>
[Collection("machine")]
public sealed class HookTests(ControlPlane cp) : IClassFixture<ControlPlane>
{
    private static readonly string WaxHook = Built.Output("Alrolio.Hook", "wax-hook");
    private readonly string _home = Built.NewHome();

    private Dictionary<string, string> Env(string? slug = "acme-claude", string? url = null) => new()
    {
        ["ALROLIO_API_URL"] = url ?? cp.Url,
        ["ALROLIO_API_KEY"] = "wax_sk_hook",
        ["ALROLIO_AGENT_SLUG"] = slug ?? "",
    };

    private (int Code, string Out) Hook(string stdin, Dictionary<string, string>? env = null, params string[] args)
    {
        var r = Built.Run(WaxHook, args, _home, stdin, env ?? Env());
        return (r.Code, r.Out);
    }

    private void Guard(string effectiveJson)
    {
        Directory.CreateDirectory(Path.Combine(_home, ".alrolio"));
        File.WriteAllText(Path.Combine(_home, ".alrolio", "guard-effective.json"), effectiveJson);
    }

    private static string Event(string name, string extra = "", string session = "s1") =>
        $$"""{"hook_event_name":"{{name}}","session_id":"{{session}}","cwd":"/tmp/proj"{{extra}}}""";

    private string Transcript(params string[] messageIds)
    {
        var path = Path.Combine(_home, "transcript.jsonl");
        File.AppendAllLines(path, messageIds.SelectMany(id => new[]
        {
            """{"type":"user","message":{"role":"user","content":"hi"}}""",
            """{"type":"assistant","timestamp":"2026-12-13T10:00:00Z","message":{"id":"ID","model":"claude-sonnet-4-5-20250929","content":[{"type":"text","text":"ok"}],"usage":{"input_tokens":100,"output_tokens":10}}}""".Replace("ID", id),
        }));
        return path;
    }

    private List<JsonObject> Sent(string pathPart) => cp.Requests().Where(r => ((string)r["path"]!).Contains(pathPart)).ToList();

    [Fact]
    public void ADailySessionRecordsItsToolsAndEachTranscriptCallOnce()
    {
        cp.Clear();
        // A device whose culture counts years in another calendar still asks for today's run.
        var thai = new Dictionary<string, string>(Env()) { ["LC_ALL"] = "th_TH.UTF-8" };
        Assert.Equal("{\"continue\":true}", Hook(Event("SessionStart", ",\"source\":\"startup\""), thai).Out);
        var daily = Sent("/runs/daily/").Single()["body"]!;
        Assert.Equal(("acme-claude", DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)), ((string)daily["agent_slug"]!, (string)daily["date"]!));

        Hook(Event("PostToolUse", ",\"tool_name\":\"Read\",\"tool_input\":{\"file_path\":\"a.txt\"},\"tool_response\":{\"content\":\"x\"}"));
        Assert.Contains(Sent("/steps/"), r => (string)r["body"]!["steps"]![0]!["step_name"]! == "hook:tool_use:Read");

        // The other observed events each record their step (and the tool and subagent ones a span).
        Hook(Event("PostToolUseFailure", ",\"tool_name\":\"Bash\",\"error\":\"exit 1\""));
        Hook(Event("SubagentStart", ",\"agent_id\":\"a1\",\"agent_type\":\"explore\""));
        Hook(Event("SubagentStop", ",\"agent_id\":\"a1\",\"agent_type\":\"explore\""));
        Hook(Event("TeammateIdle"));
        Hook(Event("Notification", ",\"message\":\"waiting\""));
        var names = Sent("/steps/").Select(r => (string)r["body"]!["steps"]![0]!["step_name"]!).ToList();
        Assert.Superset(new HashSet<string> { "hook:tool_failure", "hook:subagent_start", "hook:subagent_stop", "hook:teammate_idle", "hook:notification" }, names.ToHashSet());
        Assert.Equal(["Read", "Bash", "subagent:explore", "teammate_idle"], Sent("/spans/").Select(r => (string)r["body"]!["spans"]![0]!["name"]!));

        // Each turn costs 0.00045: the cap is passed by the day's second turn, not by either alone.
        cp.Write("policy-check.json", """{"rules":[{"workflow_name":"claude-code:stop","action":"allow","metadata":{"cost_cap":0.0006}}]}""");
        var transcript = Transcript("msg_1");
        var stop = Event("Stop", $",\"transcript_path\":\"{transcript}\"");
        Hook(stop);
        Transcript("msg_2");
        Hook(stop);
        Hook(stop);
        var calls = Sent("/llm-calls/").Select(r => (string)r["body"]!["calls"]![0]!["message_id"]!).ToList();
        Assert.Equal(["msg_1", "msg_2"], calls);
        // The daily run is shared by the day's sessions, so a Stop never completes it.
        Assert.Empty(Sent("/complete/"));
        Assert.Equal(3, Sent("/steps/").Count(r => (string)r["body"]!["steps"]![0]!["step_name"]! == "hook:stop"));
        Assert.Single(Sent("/steps/"), r => (string)r["body"]!["steps"]![0]!["step_name"]! == "hook:guard_decision:post_run_overage");
    }

    [Fact]
    public void WithoutASlugTheSessionHasItsOwnRunCompletedAtSessionEnd()
    {
        cp.Clear();
        Hook(Event("SessionStart"), Env(slug: null));
        Assert.Equal("claude-code", (string)Sent("/runs/start/").Single()["body"]!["agent_name"]!);
        Assert.Empty(Sent("/runs/daily/"));
        Hook(Event("SessionEnd", $",\"transcript_path\":\"{Transcript("msg_1")}\""), Env(slug: null));
        Assert.Single(Sent("/llm-calls/"));
        Assert.Single(Sent("/complete/"));
        cp.Clear();
        Hook(Event("SessionEnd"), Env(slug: null));
        Assert.Empty(cp.Requests());

        // Past midnight a session of its own moves to the day's shared run, which its Stop leaves open.
        Hook(Event("SessionStart", session: "s2"), Env(slug: null));
        var saved = Directory.GetFiles(_home, "s2.json", SearchOption.AllDirectories).Single();
        var state = JsonNode.Parse(File.ReadAllText(saved))!;
        state["started_at"] = "2000-01-01T00:00:00Z";
        File.WriteAllText(saved, state.ToJsonString());
        cp.Clear();
        Hook(Event("Stop", session: "s2"));
        Assert.Single(Sent("/runs/daily/"));
        Assert.Empty(Sent("/complete/"));
    }

    [Fact]
    public void PreToolUseIsJudgedLocallyThenByTheControlPlane()
    {
        Guard("""{"effective":{"rules":[{"name":"no-force-push","tool":"Bash","pattern":"git push .*--force","action":"deny","message":"Force push is not allowed"}]}}""");
        cp.Write("policy-check.json", """{"rules":[{"workflow_name":"tool:Bash","action":"block","reason":"no shell today"},{"workflow_name":"tool:WebFetch","action":"warn","reason":"fetches are logged"}]}""");
        Hook(Event("SessionStart"));
        cp.Clear();

        var local = Hook(Event("PreToolUse", ",\"tool_name\":\"Bash\",\"tool_input\":{\"command\":\"sudo git push origin main --force\"}")).Out;
        Assert.Contains("\"permissionDecision\":\"deny\"", local);
        Assert.Contains("Alrolio guard: Force push is not allowed [rule: no-force-push]", local);
        Assert.Empty(Sent("/policy-check/"));

        var blocked = Hook(Event("PreToolUse", ",\"tool_name\":\"Bash\",\"tool_input\":{\"command\":\"ls\"}")).Out;
        Assert.Contains("Alrolio policy blocked: no shell today", blocked);
        var warned = Hook(Event("PreToolUse", ",\"tool_name\":\"WebFetch\",\"tool_input\":{\"url\":\"https://example.com\"}")).Out;
        Assert.Contains("\"permissionDecision\":\"ask\"", warned);
        Assert.Contains("Policy warning: fetches are logged", warned);
        Assert.Contains("{\"continue\":true}", Hook(Event("PreToolUse", ",\"tool_name\":\"Read\",\"tool_input\":{\"file_path\":\"a\"}")).Out);

        // The control plane unreachable: the tenant's fail default decides.
        var dead = Env(url: "http://127.0.0.1:9");
        dead["ALROLIO_POLICY_CHECK_FAIL_DEFAULT"] = "deny";
        Assert.Contains("policy check failed", Hook(Event("PreToolUse", ",\"tool_name\":\"Read\",\"tool_input\":{}"), dead).Out);
        dead["ALROLIO_POLICY_CHECK_FAIL_DEFAULT"] = "ask";
        Assert.Contains("\"permissionDecision\":\"ask\"", Hook(Event("PreToolUse", ",\"tool_name\":\"Read\",\"tool_input\":{}"), dead).Out);
        dead.Remove("ALROLIO_POLICY_CHECK_FAIL_DEFAULT");
        Assert.Contains("{\"continue\":true}", Hook(Event("PreToolUse", ",\"tool_name\":\"Read\",\"tool_input\":{}"), dead).Out);
    }

    [Fact]
    public void PromptsAreCheckedForSecretsAndCompactionForTheBudget()
    {
        cp.Write("policy-check.json", """{"rules":[{"workflow_name":"claude-code:precompact","action":"block","reason":"over budget"}]}""");
        Hook(Event("SessionStart"));

        var asked = Hook(Event("UserPromptSubmit", ",\"prompt\":\"deploy with AKIAABCDEFGHIJKLMNOP\"")).Out;
        Assert.Contains("Prompt contains secrets: aws_key [rule: secrets]", asked);
        Assert.Contains("additionalContext", asked);
        Assert.DoesNotContain("AKIAABCDEFGHIJKLMNOP", cp.Requests().Last(r => ((string)r["path"]!).EndsWith("/steps/")).ToJsonString());
        Assert.Equal("{\"continue\":true}", Hook(Event("UserPromptSubmit", ",\"prompt\":\"hello\"")).Out);
        Guard("""{"secrets_action":"deny"}""");
        Assert.Contains("\"decision\":\"block\"", Hook(Event("UserPromptSubmit", ",\"prompt\":\"key AKIAABCDEFGHIJKLMNOP\"")).Out);

        Assert.Contains("Alrolio policy blocked compaction: over budget", Hook(Event("PreCompact", ",\"pre_tokens\":90000")).Out);
    }

    [Fact]
    public void WritesAskWhenACoworkPeerHasTheFileOrTheSessionPassesItsFileLimits()
    {
        Guard("""{"effective":{"max_file_changes":2,"warn_file_changes":2}}""");
        string Write(string session, string file, string ev = "PreToolUse") =>
            Hook(Event(ev, $",\"tool_name\":\"Write\",\"tool_input\":{{\"file_path\":\"/tmp/proj/{file}\"}}", session)).Out;

        Hook(Event("SessionStart", session: "lead"));
        Assert.Equal("{\"continue\":true}", Write("lead", "a.txt"));
        Write("lead", "a.txt", "PostToolUse");
        Assert.Contains("approaching limit", Write("lead", "b.txt"));
        Write("lead", "b.txt", "PostToolUse");
        Assert.Contains("Session has modified 3 files (limit: 2)", Write("lead", "c.txt"));

        // A second session in the same folder is a cowork peer of the first.
        Hook(Event("SessionStart", session: "mate"));
        Assert.Contains("Cowork conflict: teammate already modified /tmp/proj/a.txt", Write("mate", "a.txt"));
    }

    [Fact]
    public void EveryHostIsAnsweredInItsOwnFormat()
    {
        Guard("""{"rules":[{"name":"no-rm","tool":"Bash","pattern":"rm -rf","action":"deny","message":"no recursive delete"}]}""");
        const string reason = "Alrolio guard: no recursive delete [rule: no-rm]";
        (int Code, string Out) Run(string app, string stdin, params string[] more) => Hook(stdin, null, ["--app", app, .. more]);

        Assert.Equal((0, $$"""{"permission":"deny","user_message":"{{reason}}","agent_message":"{{reason}}"}"""),
            Run("cursor", """{"hook_event_name":"beforeShellExecution","conversation_id":"c1","command":"rm -rf /"}"""));
        Assert.Equal((2, ""), Run("windsurf", """{"agent_action_name":"pre_run_command","trajectory_id":"w1","tool_info":{"command_line":"rm -rf /"}}"""));
        Assert.Contains("\"permissionDecision\":\"deny\"", Run("codex", """{"hook_event_name":"PreToolUse","session_id":"x1","tool_name":"Bash","tool_input":{"command":"rm -rf /"}}""").Out);
        Assert.Equal((0, $$"""{"decision":"deny","reason":"{{reason}}"}"""),
            Run("gemini", """{"hook_event_name":"BeforeTool","session_id":"g1","tool_name":"run_shell_command","tool_input":{"command":"rm -rf /"}}"""));
        Assert.Equal((0, $$"""{"cancel":true,"errorMessage":"{{reason}}"}"""),
            Run("cline", """{"hookName":"PreToolUse","taskId":"t1","preToolUse":{"toolName":"execute_command","parameters":{"command":"rm -rf /"}}}"""));
        Assert.Contains("\"permissionDecision\":\"deny\"", Run("opencode", """{"hook_event_name":"PreToolUse","session_id":"o1","tool_name":"Bash","tool_input":{"command":"rm -rf /"}}""").Out);
        var copilot = Run("copilot", """{"hook_event_name":"preToolUse","sessionId":"p1","toolName":"Bash","toolArgs":{"command":"rm -rf /"}}""");
        Assert.Equal(2, copilot.Code);
        Assert.Contains("\"permissionDecision\":\"deny\"", copilot.Out);
        Assert.Equal((0, $$"""{"decision":"deny","reason":"{{reason}}"}"""),
            Run("antigravity", """{"conversationId":"a1","toolCall":{"name":"run_command","args":{"CommandLine":"rm -rf /"}}}""", "--event", "PreToolUse"));
        Assert.Contains("\"permissionDecision\":\"deny\"", Run("cowork", """{"hook_event_name":"PreToolUse","session_id":"k1","tool_name":"mcp__workspace__bash","tool_input":{"command":"rm -rf /"}}""").Out);

        // A harmless call passes on every host.
        Assert.Equal((0, """{"permission":"allow"}"""), Run("cursor", """{"hook_event_name":"beforeShellExecution","conversation_id":"c1","command":"ls"}"""));
        Assert.Equal((0, ""), Run("windsurf", """{"agent_action_name":"pre_run_command","trajectory_id":"w1","tool_info":{"command_line":"ls"}}"""));
    }

    [Fact]
    public void ExplainPrintsTheEffectiveConfigAndItsSource()
    {
        File.Delete(Alrolio.NetworkMonitor.Shared.PolicyPaths.MachineEffectiveGuardPath);
        var (code, defaults) = Hook("", null, "--explain");
        Assert.Equal(0, code);
        var d = JsonNode.Parse(defaults)!;
        Assert.Equal("built-in defaults", (string)d["source"]!);
        Assert.Empty(d["rules"]!.AsArray());

        Guard("""{"effective":{"max_file_changes":5,"protected_paths":[{"name":"env","path":".env"}],"rules":[{"name":"bad","pattern":"("}]}}""");
        var e = JsonNode.Parse(Hook("", null, "--effective-config").Out)!;
        Assert.EndsWith(".alrolio/guard-effective.json", (string)e["source"]!);
        Assert.Equal(5, (int)e["max_file_changes"]!);
        Assert.Equal(Path.Combine(_home, ".env"), (string)e["protected_paths"]![0]!["path"]!);
        Assert.Equal("deny", (string)e["protected_paths"]![0]!["action"]!);
        Assert.Empty(e["rules"]!.AsArray());
        Assert.Contains("warn_file_changes", e["defaulted"]!.AsArray().Select(k => (string)k!));
    }

    [Fact]
    public void EachHostIsInstalledForTheUserAndUninstalled()
    {
        var prefix = Path.Combine(_home, "machine");
        var env = new Dictionary<string, string> { ["ALROLIO_MANAGED_PREFIX"] = prefix };
        // Each host's file, and what in it names our hook (Antigravity runs a launcher that runs it).
        var files = new Dictionary<string, (string File, string Ours)>
        {
            ["cursor"] = (".cursor/hooks.json", WaxHook),
            ["copilot"] = (".copilot/hooks/alrolio.json", WaxHook),
            ["windsurf"] = (".codeium/windsurf/hooks.json", WaxHook),
            ["gemini"] = (".gemini/settings.json", WaxHook),
            ["cline"] = (".cline/hooks/PreToolUse.ps1", WaxHook),
            ["opencode"] = (".config/opencode/plugin/alrolio.ts", WaxHook),
            ["antigravity"] = (".gemini/config/hooks.json", "--app antigravity"),
            ["codex"] = ("machine/etc/codex/requirements.toml", WaxHook),
        };
        foreach (var (host, (file, ours)) in files)
        {
            var path = Path.Combine(_home, file);
            Assert.Equal((0, "{\"installed\":true}"), Hook("", env, "--install-" + host));
            Assert.Contains(ours, File.ReadAllText(path));
            Assert.Equal((0, "{\"uninstalled\":true}"), Hook("", env, "--uninstall-" + host));
            Assert.False(File.Exists(path) && File.ReadAllText(path).Contains(ours), host);
        }
        // A config that doesn't parse may hold the user's own settings, so it is left as it is.
        foreach (var host in new[] { "gemini", "windsurf" })
        {
            var path = Path.Combine(_home, files[host].File);
            File.WriteAllText(path, "{\"hooks\": {");
            Assert.Equal("{\"installed\":false}", Hook("", env, "--install-" + host).Out);
            Assert.Equal("{\"uninstalled\":false}", Hook("", env, "--uninstall-" + host).Out);
            Assert.Equal("{\"hooks\": {", File.ReadAllText(path));
        }
    }

    [Fact]
    public void EachHostIsInstalledMachineWideAndUninstalled()
    {
        var env = new Dictionary<string, string> { ["ALROLIO_MANAGED_PREFIX"] = Path.Combine(_home, "machine") };
        // Gemini's and opencode's managed files aren't re-rooted by the prefix.
        var unrooted = new[] { Alrolio.Hook.GeminiAdapter.ManagedSettingsPath, Alrolio.Hook.OpencodeAdapter.ManagedConfigPath }
            .Where(f => !File.Exists(f)).ToList();
        // Another tool's entries of other shapes stay through an install and uninstall.
        var cursor = Path.Combine(_home, "machine", "usr", "share", "Cursor", "hooks.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cursor)!);
        File.WriteAllText(cursor, """{"hooks":{"stop":[{"command":["audit"]},"audit"]}}""");
        foreach (var host in new[] { "gemini", "opencode", "codex", "cursor", "cowork", "windsurf", "claude-code", "copilot" })
        {
            Assert.Equal((0, $$"""{"managed":"{{host}}","ok":true}"""), Hook("", env, "--install-managed", host));
            // Windsurf shows as installed from either of its two files.
            if (host == "windsurf") File.Delete(Path.Combine(_home, "machine", "usr", "share", "Windsurf", "hooks.json"));
            if (host is not ("gemini" or "opencode" or "codex"))
                Assert.Equal($$"""{"managed":"{{host}}","installed":true}""", Hook("", env, "--managed-state", host).Out);
            Assert.Equal((0, $$"""{"managed":"{{host}}","ok":true}"""), Hook("", env, "--uninstall-managed", host));
            Assert.Equal($$"""{"managed":"{{host}}","installed":false}""", Hook("", env, "--managed-state", host).Out);
        }
        Assert.Equal(1, Hook("", env, "--install-managed", "nosuchhost").Code);
        Assert.Equal("""{"stop":[{"command":["audit"]},"audit"]}""", JsonNode.Parse(File.ReadAllText(cursor))!["hooks"]!.ToJsonString());
        foreach (var f in unrooted)
        {
            File.Delete(f);
            if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(f)!).Any()) Directory.Delete(Path.GetDirectoryName(f)!);
        }
    }

    [Fact]
    public void SessionStartRepairsTheUsersClaudeRegistration()
    {
        var settings = Path.Combine(_home, ".claude", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, """
            {"model":"opus","hooks":{"PreToolUse":[{"matcher":"Bash","hooks":[{"type":"command","command":"\"EXE\" --profile claude-code"}]}],
             "Stop":[{"hooks":[{"type":"command","command":"other-tool"}]}]}}
            """.Replace("EXE", WaxHook));
        Hook(Event("SessionStart"), Env(slug: null));

        var hooks = JsonNode.Parse(File.ReadAllText(settings))!["hooks"]!;
        Assert.Equal("Bash|Edit|Write|Read|Grep|WebFetch", (string)hooks["PreToolUse"]![0]!["matcher"]!);
        foreach (var ev in new[] { "SessionStart", "UserPromptSubmit", "PostToolUse", "SubagentStop", "SessionEnd", "Notification", "PreCompact" })
            Assert.Contains(WaxHook, hooks[ev]!.ToJsonString());
        Assert.Equal(2, hooks["Stop"]!.AsArray().Count);
        Assert.Equal("opus", (string)JsonNode.Parse(File.ReadAllText(settings))!["model"]!);
    }
}
