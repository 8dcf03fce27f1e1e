using System.Text.Json;
using System.Text.Json.Nodes;
using Alrolio.CoworkWatcher;

namespace Alrolio.Tests;

public sealed class WatcherTests(ControlPlane cp) : IClassFixture<ControlPlane>
{
    private static readonly string Watcher = Built.Output("Alrolio.CoworkWatcher", "AlrolioCoworkWatcher.dll");

    private const string Audit = """
        {"type":"system","subtype":"init","session_id":"s1","cwd":"/w","model":"m1","tools":["Bash"],"_audit_timestamp":"2026-12-13T10:00:00Z"}
        {"type":"user","session_id":"s1","message":{"role":"user","content":"list files"}}
        {"type":"assistant","session_id":"s1","message":{"id":"msg_1","model":"m1","content":[{"type":"text","text":"Listing"},{"type":"tool_use","id":"tu1","name":"Bash","input":{"command":"ls"}}],"usage":{"input_tokens":10,"output_tokens":5,"cache_read_input_tokens":2}}}
        {"type":"system","subtype":"permission_request","session_id":"s1","tool_name":"Bash","tool_input":{"command":"ls"},"decision":"ask"}
        not json at all

        """;

    private string HomeWithConfig()
    {
        var home = Built.NewHome();
        Directory.CreateDirectory(Path.Combine(home, ".alrolio"));
        File.WriteAllText(Path.Combine(home, ".alrolio", "config"),
            $"[connect]\napi_url = {cp.Url}\napi_key = wax_sk_watcher\n[claude-cowork]\nagent_slug = acme-cowork\n");
        return home;
    }

    private static string AuditFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "alrolio-audit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "session"));
        File.WriteAllText(Path.Combine(dir, "session", "audit.jsonl"), Audit);
        return dir;
    }

    [Fact]
    public void UploadsEachAuditLineOnceAsStepsOfTheDailyRun()
    {
        var home = HomeWithConfig();
        var folder = AuditFolder();
        cp.Clear();

        Assert.Equal(0, Built.Run(Watcher, [folder, "--once"], home).Code);
        var sent = cp.Requests();
        var paths = sent.Select(r => (string)r["path"]!).ToList();
        Assert.Equal("/api/v1/observe/runs/daily/", paths[0]);
        Assert.Equal("acme-cowork", (string)sent[0]["body"]!["agent_slug"]!);
        Assert.Equal("[\"s1\"]", sent[1]["body"]!["session_ids"]!.ToJsonString());
        var steps = (JsonArray)sent.Single(r => ((string)r["path"]!).EndsWith("/steps/"))["body"]!["steps"]!;
        Assert.Equal(["session_init", "user_message", "assistant", "tool_use", "permission:request"],
            steps.Select(s => (string)s!["output"]!["kind"]!));
        var call = sent.Single(r => ((string)r["path"]!).EndsWith("/llm-calls/"))["body"]!["calls"]![0]!;
        Assert.Equal((10, 5, "list files"), ((int)call["tokens_in"]!, (int)call["tokens_out"]!, (string)call["prompt_preview"]!));
        Assert.EndsWith("/agents/acme-cowork/heartbeat/", paths[^1]);
        Assert.All(sent, r => Assert.Equal("wax_sk_watcher", (string)r["key"]!));

        cp.Clear();
        // The same folder spelled another way: its lines were sent already.
        var respelled = Path.Combine(folder, "..", Path.GetFileName(folder)) + Path.DirectorySeparatorChar;
        Assert.Equal(0, Built.Run(Watcher, [respelled, "--once"], home).Code);
        Assert.Equal(["/api/v1/observe/agents/acme-cowork/heartbeat/"], cp.Paths());
    }

    [Fact]
    public void WithoutAConnectionOnlyADryRunGoesOn()
    {
        var home = Built.NewHome();
        var folder = AuditFolder();
        cp.Clear();

        var refused = Built.Run(Watcher, [folder, "--once"], home);
        Assert.Equal(1, refused.Code);
        Assert.Contains("No api_url/api_key", refused.Err);

        var dry = Built.Run(Watcher, [folder, "--once", "--dry-run"], home);
        Assert.Equal(0, dry.Code);
        Assert.Contains("[DRY] POST /api/v1/observe/runs/dryrun/steps/", dry.Out);
        Assert.Empty(cp.Requests());
    }
}

public sealed class AuditParserTests
{
    private static List<CoworkEvent> Parse(string json) => AuditParser.Parse(JsonDocument.Parse(json).RootElement.Clone());

    [Fact]
    public void SystemRecordsBecomeTheirOwnKinds()
    {
        var init = Parse("""{"type":"system","subtype":"init","session_id":"s","model":"m","tools":["Bash",1]}""").Single();
        Assert.Equal(("session_init", "m"), (init.Kind, init.Payload["model"]));
        Assert.Equal(new List<object?> { "Bash", 1L }, init.Payload["tools"]);

        var auto = Parse("""{"type":"system","subtype":"permission_auto_approved","session_id":"s","tool_name":"Bash","tool_input":{"command":"export K=AKIAABCDEFGHIJKLMNOP"}}""").Single();
        Assert.Equal("permission:auto_approved", auto.Kind);
        Assert.Equal(true, auto.Payload["auto_approved"]);
        Assert.DoesNotContain("AKIA", JsonSerializer.Serialize(auto.Payload["tool_input"]));

        var compact = Parse("""{"type":"system","subtype":"compact_boundary","pre_tokens":900}""").Single();
        Assert.Equal(900L, compact.Payload["pre_tokens"]);
        Assert.False(compact.Payload.ContainsKey("post_tokens"));

        Assert.Equal("unknown", Parse("""{"type":"system","subtype":"other"}""").Single().Kind);
        Assert.Equal("result:success", Parse("""{"type":"result","subtype":"success","total_cost_usd":0.5}""").Single().Kind);
    }

    [Fact]
    public void UserRecordsGiveToolResultsBeforeTheJoinedText()
    {
        var events = Parse("""{"type":"user","session_id":"s","message":{"content":[{"type":"text","text":"a"},{"type":"tool_result","tool_use_id":"t","content":[{"type":"text","text":"out"}]},{"type":"text","text":"b"}]}}""");
        Assert.Equal(["tool_result", "user_message"], events.Select(e => e.Kind));
        Assert.Equal("out", events[0].Payload["content"]);
        Assert.Equal("a\nb", events[1].Payload["text"]);
        Assert.Empty(Parse("""{"type":"user","message":{"content":""}}"""));
    }

    [Fact]
    public void AssistantTurnsCarryUsageAndOneEventPerToolUse()
    {
        var events = Parse("""{"type":"assistant","message":{"id":"m1","model":"x","content":[{"type":"tool_use","id":"t1","name":"Bash","input":{}},{"type":"tool_use","id":"t2","name":"Read","input":{}}],"usage":{"input_tokens":3}}}""");
        Assert.Equal(["assistant", "tool_use", "tool_use"], events.Select(e => e.Kind));
        var usage = (Dictionary<string, object?>)events[0].Payload["usage"]!;
        Assert.Equal((3, 0), ((int)usage["input_tokens"]!, (int)usage["output_tokens"]!));
        Assert.Equal(("t2", "m1"), (events[2].Payload["tool_use_id"], events[2].Payload["message_id"]));
        // Without a session key the message id stands in for it.
        Assert.Equal("m1", events[0].SessionId);
        Assert.Empty(Parse("""{"type":"assistant"}"""));
        Assert.Empty(Parse("[1,2]"));
    }
}
