// Stand-in for the control plane that the hook, the watcher and the two services talk to. The real
// server can't be had here; this one does the work of each call the programs make, on this machine:
// runs are kept in memory, policy comes from files in the data folder, enrollment signs with a CA
// made at start. Every request is appended as one JSON line to <data>/requests.jsonl.
//
//   dotnet run --project stubs/ControlPlane -- --urls http://127.0.0.1:<port> --data <folder>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var dataDir = Path.GetFullPath(app.Configuration["data"] ?? ".");
var tenant = app.Configuration["tenant"] ?? "local";
Directory.CreateDirectory(dataDir);

var runs = new ConcurrentDictionary<string, Run>();
var dailyRuns = new ConcurrentDictionary<(string Slug, string Date), string>();
var fileLock = new object();
using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var caRequest = new CertificateRequest($"CN=Stand-in Tenant Root CA, O={tenant}", caKey, HashAlgorithmName.SHA256);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
using var caCert = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

string DataFile(string name) => Path.Combine(dataDir, name);
string NowIso() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
JsonObject Body(HttpContext ctx) => ctx.Items["body"] as JsonObject ?? new JsonObject();
string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
// The length of the first array in the body: the captures, apps, servers or ids a call carries.
int Count(JsonObject o) => o.Select(kv => kv.Value).OfType<JsonArray>().FirstOrDefault()?.Count ?? 0;

// Every request is logged, then refused without a key.
app.Use(async (ctx, next) =>
{
    ctx.Request.EnableBuffering();
    var raw = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
    ctx.Request.Body.Position = 0;
    JsonNode? body = null;
    try { body = raw.Length == 0 ? null : JsonNode.Parse(raw); } catch { body = raw; }
    ctx.Items["body"] = body;
    var line = new JsonObject
    {
        ["ts"] = NowIso(),
        ["method"] = ctx.Request.Method,
        ["path"] = ctx.Request.Path.Value + ctx.Request.QueryString.Value,
        ["key"] = ctx.Request.Headers["X-Wax-Key"].ToString(),
        ["if_none_match"] = ctx.Request.Headers.IfNoneMatch.ToString(),
        ["body"] = body?.DeepClone(),
    };
    lock (fileLock) File.AppendAllText(DataFile("requests.jsonl"), line.ToJsonString() + "\n");
    if (string.IsNullOrEmpty(ctx.Request.Headers["X-Wax-Key"]))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { detail = "X-Wax-Key required" });
        return;
    }
    await next();
});

// ── Observe API ─────────────────────────────────────────────────────────────
Run NewRun(string startedAt, string source)
{
    var run = new Run(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), startedAt, source);
    runs[run.Id] = run;
    return run;
}

app.MapPost("/api/v1/observe/runs/start/", (HttpContext ctx) =>
{
    var run = NewRun(NowIso(), Str(Body(ctx), "agent_name"));
    return Results.Json(new { run_id = run.Id, workflow_id = run.WorkflowId, started_at = run.StartedAt });
});

app.MapPost("/api/v1/observe/runs/daily/", (HttpContext ctx) =>
{
    var body = Body(ctx);
    var slug = Str(body, "agent_slug");
    var date = Str(body, "date") is { Length: > 0 } d ? d : DateTime.UtcNow.ToString("yyyy-MM-dd");
    if (slug.Length == 0) return Results.BadRequest(new { detail = "agent_slug required" });
    var created = false;
    var id = dailyRuns.GetOrAdd((slug, date), _ =>
    {
        created = true;
        return NewRun(date + "T00:00:00.000000Z", Str(body, "agent_type")).Id;
    });
    var run = runs[id];
    return Results.Json(new
    {
        run_id = run.Id, workflow_id = run.WorkflowId, started_at = run.StartedAt, date,
        created, content_source = run.Source,
    });
});

IResult Append(HttpContext ctx, string runId, string listKey)
{
    if (!runs.TryGetValue(runId, out var run)) return Results.NotFound(new { detail = "unknown run" });
    var items = Body(ctx)[listKey] as JsonArray ?? new JsonArray();
    lock (run) run.Records(listKey).AddRange(items.Select(i => i?.DeepClone()));
    return Results.Json(new { run_id = run.Id, recorded = items.Count });
}

app.MapPost("/api/v1/observe/runs/{run}/steps/", (HttpContext ctx, string run) => Append(ctx, run, "steps"));
app.MapPost("/api/v1/observe/runs/{run}/spans/", (HttpContext ctx, string run) => Append(ctx, run, "spans"));
app.MapPost("/api/v1/observe/runs/{run}/llm-calls/", (HttpContext ctx, string run) => Append(ctx, run, "calls"));

app.MapPost("/api/v1/observe/runs/{run}/complete/", (HttpContext ctx, string run) =>
{
    if (!runs.TryGetValue(run, out var r)) return Results.NotFound(new { detail = "unknown run" });
    r.Status = Str(Body(ctx), "status") is { Length: > 0 } s ? s : "success";
    return Results.Json(new { run_id = r.Id, status = r.Status });
});

// policy-check.json: {"rules": [{"workflow_name": "tool:Bash", "action": "block", "reason": "...",
// "metadata": {...}}]}; the first rule naming the request's workflow_name decides.
app.MapPost("/api/v1/observe/policy-check/", (HttpContext ctx) =>
{
    var workflow = Str(Body(ctx), "workflow_name");
    var rules = ReadJson(DataFile("policy-check.json"))?["rules"] as JsonArray ?? new JsonArray();
    var rule = rules.OfType<JsonObject>().FirstOrDefault(r => Str(r, "workflow_name") == workflow);
    return Results.Json(new JsonObject
    {
        ["action"] = rule is null ? "allow" : Str(rule, "action"),
        ["reason"] = rule is null ? "" : Str(rule, "reason"),
        ["metadata"] = rule?["metadata"]?.DeepClone() ?? new JsonObject(),
    });
});

app.MapPost("/api/v1/observe/agents/{slug}/heartbeat/", (string slug) =>
    Results.Json(new { agent_slug = slug, last_seen = NowIso() }));

// ── Endpoint API ────────────────────────────────────────────────────────────
foreach (var intake in new[] { "captures", "cowork-session-device", "health", "device-apps", "mcp-servers" })
    app.MapPost($"/api/alrolio/v1/endpoint/{intake}/", (HttpContext ctx) => Results.Json(new { received = Count(Body(ctx)) }));
app.MapPost("/api/ingest/capture", (HttpContext ctx) => Results.Json(new { received = Count(Body(ctx)) }));

app.MapGet("/api/alrolio/v1/endpoint/catalog/", () => ServeFile("catalog.json"));
app.MapGet("/api/alrolio/v1/endpoint/app-catalog/", () => ServeFile("app-catalog.json"));

app.MapPost("/api/alrolio/v1/endpoint/enroll/", (HttpContext ctx) =>
{
    var csrPem = Str(Body(ctx), "csr_pem");
    CertificateRequest csr;
    try { csr = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256); }
    catch (Exception e) { return Results.BadRequest(new { detail = "bad csr_pem: " + e.Message }); }
    var serial = RandomNumberGenerator.GetBytes(16);
    using var issued = csr.Create(caCert, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), serial);
    return Results.Json(new
    {
        intermediate_pem = issued.ExportCertificatePem(),
        root_cert_pem = caCert.ExportCertificatePem(),
        device_id = Guid.NewGuid().ToString(),
        device_token = "dev_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
        tenant_slug = tenant,
    });
});

// commands.json: {"commands": [{"id", "device", "command", "args": {...}, "reason"}]}; a command
// without a device is for every device. PATCH acks one by id and drops it from the queue.
app.MapGet("/api/alrolio/v1/endpoint/commands/", (string? device) =>
{
    lock (fileLock)
    {
        var queued = ReadJson(DataFile("commands.json"))?["commands"] as JsonArray ?? new JsonArray();
        var mine = queued.OfType<JsonObject>()
            .Where(c => Str(c, "device") is var d && (d.Length == 0 || d == device))
            .Select(c => c.DeepClone());
        return Results.Json(new JsonObject { ["commands"] = new JsonArray(mine.ToArray()) });
    }
});

app.MapMethods("/api/alrolio/v1/endpoint/commands/", new[] { "PATCH" }, (HttpContext ctx) =>
{
    var id = Str(Body(ctx), "id");
    lock (fileLock)
    {
        var doc = ReadJson(DataFile("commands.json")) ?? new JsonObject();
        var queued = doc["commands"] as JsonArray ?? new JsonArray();
        var hit = queued.OfType<JsonObject>().FirstOrDefault(c => Str(c, "id") == id);
        if (hit is null) return Results.NotFound(new { detail = "unknown command" });
        queued.Remove(hit);
        doc["commands"] = queued;
        File.WriteAllText(DataFile("commands.json"), doc.ToJsonString());
        File.AppendAllText(DataFile("acks.jsonl"), Body(ctx).ToJsonString() + "\n");
    }
    return Results.Json(new { id, status = Str(Body(ctx), "status") });
});

// ── Policy API ──────────────────────────────────────────────────────────────
app.MapGet("/api/alrolio/v1/connect/guard-config/", (HttpContext ctx) =>
{
    var path = DataFile("machine-policy.json");
    if (!File.Exists(path)) return Results.NotFound(new { detail = "no machine policy" });
    var bytes = File.ReadAllBytes(path);
    var etag = Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant();
    if (ctx.Request.Headers.IfNoneMatch.ToString() == "\"" + etag + "\"") return Results.StatusCode(304);
    var policy = JsonNode.Parse(bytes) as JsonObject ?? new JsonObject();
    policy["etag"] = etag;
    return Results.Json(policy);
});

app.MapGet("/api/alrolio/v1/guard/effective/", () => ServeFile("guard-effective.json"));

app.Run();

IResult ServeFile(string name)
{
    var path = DataFile(name);
    return File.Exists(path)
        ? Results.Text(File.ReadAllText(path), "application/json")
        : Results.NotFound(new { detail = name + " not in the data folder" });
}

JsonObject? ReadJson(string path)
{
    try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null; }
    catch { return null; }
}

sealed class Run(string id, string workflowId, string startedAt, string source)
{
    public string Id { get; } = id;
    public string WorkflowId { get; } = workflowId;
    public string StartedAt { get; } = startedAt;
    public string Source { get; } = source;
    public string Status { get; set; } = "running";
    private readonly Dictionary<string, List<JsonNode?>> _records = new();
    public List<JsonNode?> Records(string kind) =>
        _records.TryGetValue(kind, out var l) ? l : _records[kind] = new List<JsonNode?>();
}
