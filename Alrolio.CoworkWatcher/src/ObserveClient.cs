/*
 * Wraps the observe and endpoint HTTP APIs: each public method builds a dictionary body, sends it
 * through the one Post helper, and turns the reply into a record or a success flag. Post adds the
 * device-plane and key headers, serializes the body as JSON, records each real request to
 * ActivityLog, and yields the parsed root element only for 2xx replies. In dry-run mode Post
 * prints the body and returns a canned reply carrying run_id, workflow_id, started_at, date and
 * created, so StartRun and StartDailyRun still produce results without network access. All calls
 * of an instance share one HttpClient with a 30-second timeout.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.CoworkWatcher;

/// <summary>
/// HTTP client for /api/v1/observe/. Same auth shape as the SDK
/// (X-Wax-Key + X-Alrolio-Plane: device). Every call is recorded to the
/// activity log.
/// </summary>
public sealed class ObserveClient
{
    private readonly HttpClient _http;
    private readonly bool _dryRun;

    public string ApiUrl { get; }
    public string ApiKey { get; }

    public ObserveClient(string apiUrl, string apiKey, bool dryRun = false)
    {
        ApiUrl = apiUrl.TrimEnd('/');
        ApiKey = apiKey;
        _dryRun = dryRun;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public sealed record StartRunResult(string RunId, string WorkflowId, string StartedAt);

    public StartRunResult? StartRun(
        string agentName,
        string workflowName,
        Dictionary<string, object?>? inputs = null,
        Dictionary<string, object?>? metadata = null,
        string sessionId = "",
        string? agentSlug = null)
    {
        var body = new Dictionary<string, object?>
        {
            ["agent_name"] = agentName,
            ["workflow_name"] = workflowName,
            ["inputs"] = inputs ?? new Dictionary<string, object?>(),
            ["metadata"] = metadata ?? new Dictionary<string, object?>(),
        };
        if (!string.IsNullOrEmpty(sessionId)) body["session_id"] = sessionId;
        if (!string.IsNullOrEmpty(agentSlug)) body["agent_slug"] = agentSlug;

        var resp = Post("/api/v1/observe/runs/start/", body);
        // A failed or non-2xx POST yields null, but a reply that lacks a field still succeeds,
        // with that field as an empty string.
        if (resp is not { } r) return null;
        return new StartRunResult(JStr(r, "run_id"), JStr(r, "workflow_id"), JStr(r, "started_at"));
    }

    /// <summary>
    /// Get-or-create the daily run for (agent_slug, date). ContentSource
    /// defaults to "watcher" when the response carries none.
    /// </summary>
    public sealed record DailyRunResult(string RunId, string WorkflowId, string Date, bool Created, string ContentSource);

    public DailyRunResult? StartDailyRun(
        string agentSlug,
        string agentType = "claude-cowork",
        string? date = null,
        string? hardwareUuid = null)
    {
        var body = new Dictionary<string, object?>
        {
            ["agent_slug"] = agentSlug,
            ["agent_type"] = agentType,
        };
        if (!string.IsNullOrEmpty(date)) body["date"] = date;
        if (!string.IsNullOrEmpty(hardwareUuid)) body["hardware_uuid"] = hardwareUuid;

        var resp = Post("/api/v1/observe/runs/daily/", body);
        if (resp is not { } r) return null;
        // An empty or absent content_source falls back to "watcher", which also covers the dry-run
        // reply, since it has no such key.
        var src = JStr(r, "content_source");
        return new DailyRunResult(
            JStr(r, "run_id"), JStr(r, "workflow_id"), JStr(r, "date"),
            JBool(r, "created"), string.IsNullOrEmpty(src) ? "watcher" : src);
    }

    /// <summary>
    /// Always sends an empty error string and an empty steps list, and returns true only when Post
    /// got a 2xx reply.
    /// </summary>
    public bool CompleteRun(string runId, string status, Dictionary<string, object?> result)
        => Post($"/api/v1/observe/runs/{runId}/complete/", new Dictionary<string, object?>
        {
            ["status"] = status,
            ["result"] = result,
            ["error"] = "",
            ["steps"] = new List<object?>(),
        }) is not null;

    public bool RecordSteps(string runId, List<Dictionary<string, object?>> steps)
    {
        // An empty batch returns true without any request, so nothing is written to the activity
        // log for it.
        if (steps.Count == 0) return true;
        var body = new Dictionary<string, object?>
        {
            ["steps"] = steps,
            ["hardware_uuid"] = HardwareIdentity.ReadOrUnknown(),
        };
        return Post($"/api/v1/observe/runs/{runId}/steps/", body) is not null;
    }

    public bool RecordLlmCalls(string runId, List<Dictionary<string, object?>> calls)
    {
        // Same empty-batch shortcut as RecordSteps.
        if (calls.Count == 0) return true;
        var body = new Dictionary<string, object?>
        {
            ["calls"] = calls,
            ["hardware_uuid"] = HardwareIdentity.ReadOrUnknown(),
        };
        return Post($"/api/v1/observe/runs/{runId}/llm-calls/", body) is not null;
    }

    public bool Heartbeat(string agentSlug)
        => Post($"/api/v1/observe/agents/{agentSlug}/heartbeat/", new Dictionary<string, object?>()) is not null;

    /// <summary>
    /// POST /api/alrolio/v1/endpoint/captures/ — the observer's raw-evidence
    /// intake. No organization in the URL —
    /// body = { device, captures: [...] }.
    /// </summary>
    public bool PostCapture(Dictionary<string, object?> capture)
    {
        // The single capture is wrapped in a one-element captures list beside a device block built
        // from the local machine name and OS version.
        var body = new Dictionary<string, object?>
        {
            ["device"] = new Dictionary<string, object?>
            {
                ["hardware_uuid"] = HardwareIdentity.ReadOrUnknown(),
                ["hostname"] = Environment.MachineName,
                ["os"] = "Windows",
                ["os_version"] = Environment.OSVersion.Version.ToString(),
            },
            ["captures"] = new List<object?> { capture },
        };
        return Post("/api/alrolio/v1/endpoint/captures/", body) is not null;
    }

    /// <summary>
    /// POST /api/alrolio/v1/endpoint/cowork-session-device/ — register which
    /// device owns these cowork session ids.
    /// </summary>
    public bool RegisterSessionDevice(List<string> sessionIds)
    {
        // No ids means nothing to register, which is reported as success without a request.
        if (sessionIds.Count == 0) return true;
        var body = new Dictionary<string, object?>
        {
            ["hardware_uuid"] = HardwareIdentity.ReadOrUnknown(),
            ["session_ids"] = sessionIds,
        };
        return Post("/api/alrolio/v1/endpoint/cowork-session-device/", body) is not null;
    }

    /// <returns>parsed body JsonElement on 2xx, null on failure (logged either way).</returns>
    private JsonElement? Post(string path, Dictionary<string, object?> body)
    {
        if (_dryRun)
        {
            // Dry-run output goes to the console and never reaches ActivityLog.
            Console.WriteLine($"[DRY] POST {path}\n      {JsonSerializer.Serialize(body)}");
            var fake = "{\"run_id\":\"dryrun\",\"workflow_id\":\"dryrun-wf\",\"started_at\":\"\",\"date\":\""
                       + DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\",\"created\":true}";
            // Clone detaches the element from the JsonDocument so it stays usable after this
            // method returns.
            return JsonDocument.Parse(fake).RootElement.Clone();
        }

        Uri uri;
        // A path that does not form a valid URI returns null before any request and without a log
        // entry.
        try { uri = new Uri(ApiUrl + path); } catch { return null; }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, uri);
            req.Headers.Add("X-Alrolio-Plane", "device");
            req.Headers.Add("X-Wax-Key", ApiKey);
            var bodyBytes = JsonSerializer.SerializeToUtf8Bytes(body);
            req.Content = new ByteArrayContent(bodyBytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // Send is the synchronous HttpClient call, so each public method blocks its caller for
            // up to the 30-second timeout.
            using var resp = _http.Send(req);
            var status = (int)resp.StatusCode;
            using var respStream = new MemoryStream();
            // The whole body is buffered so its length can be logged and it can still be parsed
            // after the log line is written.
            resp.Content.ReadAsStream().CopyTo(respStream);

            // Record to the activity log.
            ActivityLog.Record("POST", uri.AbsoluteUri, status, 0, (int)respStream.Length);

            // Non-2xx replies are logged with their real status above, then reported to callers as
            // null.
            if (status is < 200 or >= 300) return null;
            // An empty 2xx body becomes an empty object, so the boolean methods see success and
            // JStr returns empty strings.
            if (respStream.Length == 0) return JsonDocument.Parse("{}").RootElement;
            // A reply that isn't JSON is already logged with its real status, not again as a failure.
            try { return JsonDocument.Parse(respStream.ToArray()).RootElement; } catch { return null; }
        }
        catch (Exception e)
        {
            // Transport errors, including the timeout, are logged with status 0, zero bytes and
            // the exception message.
            ActivityLog.Record("POST", uri.AbsoluteUri, 0, 0, 0, error: e.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns an empty string when the element is not an object, the key is missing, or the value
    /// is not a JSON string, so a numeric run_id would read as "".
    /// </summary>
    private static string JStr(JsonElement el, string key)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Only a literal JSON true counts: false, a missing key, the string "true" and the number 1
    /// all give false.
    /// </summary>
    private static bool JBool(JsonElement el, string key)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
}
