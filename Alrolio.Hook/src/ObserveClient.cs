using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.Hook;

/// <summary>
/// HTTP client for the ALROLIO Observe API.
///
/// Endpoints:
///   POST /api/v1/observe/runs/start/
///   POST /api/v1/observe/runs/daily/
///   POST /api/v1/observe/runs/{run_id}/complete/
///   POST /api/v1/observe/runs/{run_id}/steps/
///   POST /api/v1/observe/runs/{run_id}/llm-calls/
///   POST /api/v1/observe/events/
///   POST /api/v1/observe/policy-check/
///
/// Fire-and-forget with bounded retry: failures never propagate.
/// </summary>
public sealed class ObserveClient
{
    /// <summary>Default HTTP request timeout.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Default maximum number of attempts (1 initial + retries).</summary>
    public const int DefaultAttempts = 3;

    /// <summary>Default base delay for exponential backoff between retries.</summary>
    public static readonly TimeSpan DefaultBaseDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Never-ignore means null values in the body go out as JSON null instead of being dropped, so
    /// the keys are always present.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private readonly HttpClient _http;

    public AlrolioHookConfig Config { get; }
    public TimeSpan Timeout { get; }
    public int MaxAttempts { get; }
    public TimeSpan BaseDelay { get; }

    public ObserveClient(
        AlrolioHookConfig config,
        TimeSpan? timeout = null,
        int? maxAttempts = null,
        TimeSpan? baseDelay = null)
    {
        Config = config;
        Timeout = timeout ?? DefaultTimeout;
        MaxAttempts = maxAttempts ?? DefaultAttempts;
        BaseDelay = baseDelay ?? DefaultBaseDelay;
        // One HttpClient lives for the life of this instance, and its Timeout bounds each single
        // attempt, not the whole retry sequence.
        _http = new HttpClient { Timeout = Timeout };
    }

    /// <summary>Start a new agent run. Returns the run id and workflow id from the server, or null.</summary>
    public StartRunResult? StartRun(
        string agentName,
        string workflowName = "default",
        Dictionary<string, object?>? inputs = null,
        Dictionary<string, object?>? metadata = null,
        string sessionId = "",
        string agentSlug = "")
    {
        // Null inputs or metadata are sent as empty objects, never as JSON null, so the server
        // always receives objects.
        var body = new Dictionary<string, object?>
        {
            ["agent_name"] = agentName,
            ["workflow_name"] = workflowName,
            ["inputs"] = inputs ?? [],
            ["metadata"] = metadata ?? [],
        };
        // Empty optional fields are left out of the body rather than sent as "".
        if (!string.IsNullOrEmpty(sessionId))
            body["session_id"] = sessionId;
        // An explicit agent_slug wins; otherwise the configured AgentSlug goes out
        // as the explicit hook identity — the same key the gateway recorder
        // sends, so hook and gateway agree on agent.slug for one agent.
        var slug = string.IsNullOrEmpty(agentSlug) ? Config.AgentSlug : agentSlug;
        if (!string.IsNullOrEmpty(slug))
            body["agent_slug"] = slug;

        var result = Post("/api/v1/observe/runs/start/", body);
        if (result == null)
            return null;
        return new StartRunResult(
            RunId: JsonGetString(result.Value, "run_id"),
            WorkflowId: JsonGetString(result.Value, "workflow_id"),
            StartedAt: JsonGetString(result.Value, "started_at"));
    }

    /// <summary>Idempotently get-or-create the per-(agent, date) daily run. Created
    /// here OFF the request path only when this device is the daily owner.</summary>
    public DailyRunResult? StartDailyRun(
        string agentSlug,
        string agentType = "mcp",
        string date = "")
    {
        // `??` treats "" as a value, not nil — so an empty date would ship "" and
        // 400. Match the server + the gateway's `date or today` fallback: empty → today.
        var body = new Dictionary<string, object?>
        {
            ["agent_slug"] = agentSlug,
            ["agent_type"] = agentType,
            ["date"] = string.IsNullOrEmpty(date)
                ? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : date,
        };
        // This device's OWN where — set only from the device's own
        // region (its device locale), NEVER reported about a third-party runtime.
        var deviceRegion = DeviceRegionIso();
        // When the region can't be read, the key is left out instead of sending an empty string or
        // null.
        if (!string.IsNullOrEmpty(deviceRegion))
            body["execution_region"] = deviceRegion;
        var result = Post("/api/v1/observe/runs/daily/", body);
        if (result == null)
            return null;
        return new DailyRunResult(
            RunId: JsonGetString(result.Value, "run_id"),
            WorkflowId: JsonGetString(result.Value, "workflow_id"),
            StartedAt: JsonGetString(result.Value, "started_at"),
            Date: JsonGetString(result.Value, "date"),
            Created: JsonGetBool(result.Value, "created"));
    }

    /// <summary>Complete an existing run. Returns the governance verdict, or null.</summary>
    public CompleteRunResult? CompleteRun(
        string runId,
        Dictionary<string, object?>? result = null,
        string status = "success",
        string error = "",
        List<Dictionary<string, object?>>? steps = null)
    {
        var body = new Dictionary<string, object?>
        {
            ["result"] = result ?? [],
            ["status"] = status,
            ["error"] = error,
            ["steps"] = steps ?? [],
        };
        var resp = Post($"/api/v1/observe/runs/{runId}/complete/", body);
        if (resp == null)
            return null;
        // A missing or non-object "governance" field gives the defaults below: action "allow",
        // empty reason and feedback, and 0 max retries.
        var gov = resp.Value.TryGetProperty("governance", out var govEl) &&
                  govEl.ValueKind == JsonValueKind.Object
            ? govEl
            : default(JsonElement?);
        return new CompleteRunResult(
            RunId: JsonGetString(resp.Value, "run_id", runId),
            GovernanceAction: gov is { } g ? JsonGetString(g, "action", "allow") : "allow",
            GovernanceReason: gov is { } h ? JsonGetString(h, "reason") : "",
            RetryFeedback: gov is { } f ? JsonGetString(f, "retry_feedback") : "",
            MaxRetries: gov is { } r ? JsonGetInt(r, "max_retries") : 0);
    }

    /// <summary>Record steps to a run (append-only).</summary>
    public JsonElement? RecordSteps(string runId, List<Dictionary<string, object?>> steps)
    {
        // An empty list sends nothing and returns null, the same value that a failed POST returns.
        if (steps.Count == 0)
            return null;
        var body = new Dictionary<string, object?>
        {
            ["steps"] = steps,
            ["hardware_uuid"] = HardwareIdentity.ReadOrUnknown(),
        };
        // This text only labels the activity log, for example "1 step" or "3 steps".
        var count = $"{steps.Count} step{(steps.Count == 1 ? "" : "s")}";
        return Post($"/api/v1/observe/runs/{runId}/steps/", body, summary: count);
    }

    /// <summary>Record LLM calls for a run (the canonical LLMCall model, append-only).</summary>
    public JsonElement? RecordLlmCalls(string runId, List<Dictionary<string, object?>> calls)
    {
        if (calls.Count == 0)
            return null;
        var body = new Dictionary<string, object?>
        {
            ["calls"] = calls,
            ["hardware_uuid"] = HardwareIdentity.ReadOrUnknown(),
        };
        var count = $"{calls.Count} call{(calls.Count == 1 ? "" : "s")}";
        return Post($"/api/v1/observe/runs/{runId}/llm-calls/", body, summary: count);
    }

    /// <summary>Record standalone observability events. Used when a hook can't
    /// (or shouldn't) open a run — e.g. a single tool call.</summary>
    public JsonElement? RecordEvents(List<Dictionary<string, object?>> events)
    {
        if (events.Count == 0)
            return null;
        var summary = $"{events.Count} event{(events.Count == 1 ? "" : "s")}";
        return Post("/api/v1/observe/events/", new Dictionary<string, object?>
        {
            ["events"] = events,
        }, summary: summary);
    }

    /// <summary>
    /// This device's OWN execution region as an upper-case ISO 3166-1 alpha-2 code, or
    /// null when it can't be read. Captured from the device's own regional setting —
    /// NEVER a third-party model runtime's location. Returned as-is
    /// and normalized server-side.
    /// </summary>
    private static string? DeviceRegionIso()
    {
        return DeviceRegion.IsoCountry();
    }

    /// <summary>
    /// Policy pre-check before a tool call runs. Returns the verdict, or null on transport
    /// failure (caller should default to allow — fail-open). Target endpoint:
    /// POST /api/v1/observe/policy-check/.
    /// </summary>
    public PolicyCheckResult? CheckPolicy(
        string agentName,
        string workflowName = "",
        string agentId = "",
        Dictionary<string, object?>? inputs = null,
        string userId = "",
        string userGroup = "",
        string sessionId = "")
    {
        var body = new Dictionary<string, object?>
        {
            ["agent_name"] = agentName,
            ["workflow_name"] = workflowName,
            ["agent_id"] = agentId,
        };
        if (!string.IsNullOrEmpty(sessionId))
            body["session_id"] = sessionId;
        // Inputs are left out when they are null or empty, so the server never gets an empty
        // inputs object on a policy check.
        if (inputs is { Count: > 0 })
            body["inputs"] = inputs;
        if (!string.IsNullOrEmpty(userId))
            body["user_id"] = userId;
        if (!string.IsNullOrEmpty(userGroup))
            body["user_group"] = userGroup;
        // The device samples its OWN where (its device locale) so the
        // bridge ingress can attribute this execution's region. NEVER runtime-derived.
        var deviceRegion = DeviceRegionIso();
        // Metadata is attached only when a region was read; otherwise the body has no metadata key
        // at all.
        if (!string.IsNullOrEmpty(deviceRegion))
        {
            body["metadata"] = new Dictionary<string, object?>
            {
                ["execution_region"] = deviceRegion,
                ["execution_region_source"] = "device_locale",
            };
        }

        // A null result here means transport failure or a 4xx response, not a verdict.
        var resp = Post("/api/v1/observe/policy-check/", body);
        if (resp == null)
            return null;
        // When the server omits these fields, they stay as default JsonElement values with
        // ValueKind Undefined, so callers must check ValueKind before reading them.
        var metadata = resp.Value.TryGetProperty("metadata", out var mdEl) ? mdEl : default;
        var evaluations = resp.Value.TryGetProperty("evaluations", out var evEl) ? evEl : default;
        return new PolicyCheckResult(
            Action: JsonGetString(resp.Value, "action", "allow"),
            Reason: JsonGetString(resp.Value, "reason"),
            Metadata: metadata,
            Evaluations: evaluations);
    }

    // -------------------------------------------------------------------------
    // Transport
    // -------------------------------------------------------------------------

    /// <summary>POST with retry. Returns the parsed response body, or null on
    /// failure. 4xx responses are not retried — fail-open.</summary>
    public JsonElement? Post(string path, Dictionary<string, object?> body, string summary = "")
    {
        // With no usable configuration nothing is sent and nothing is logged; the result is the
        // same null that callers get for a failure.
        if (!Config.IsConfigured)
            return null;

        Uri url;
        try
        {
            // Trailing slashes are dropped from the base URL because every path starts with "/",
            // which keeps a single separator. A malformed URL gives null before any attempt is
            // made.
            url = new Uri(Config.ApiUrl.TrimEnd('/') + path);
        }
        catch
        {
            return null;
        }

        byte[] payload;
        try
        {
            // Serialization runs once, outside the retry loop, so every attempt sends identical
            // bytes. A body that can't be serialized returns null without a request.
            payload = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        }
        catch
        {
            return null;
        }

        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            var sw = Stopwatch.StartNew();
            var (rawData, responseStatus, error) = DoPostOnce(url, payload);
            sw.Stop();
            var responseMs = (int)sw.ElapsedMilliseconds;
            var respBytes = rawData?.Length ?? 0;

            // A transport failure (no response, or the HttpClient timeout firing) is logged with
            // status 0 and 0 bytes, then retried like a non-4xx status.
            if (error != null)
            {
                ActivityLog.Record("POST", url.AbsoluteUri, 0, responseMs, 0, summary, error.Message);
                // Backoff doubles from BaseDelay: with the defaults, attempt 1 waits 1s and
                // attempt 2 waits 2s, so three failed attempts add at most 3s of sleep.
                if (attempt < MaxAttempts)
                    Wait(BaseDelay.TotalSeconds * Math.Pow(2, attempt - 1));
                else
                    return null;
                continue;
            }

            ActivityLog.Record("POST", url.AbsoluteUri, responseStatus, responseMs, respBytes, summary, null);

            // Any 2xx counts as success. An empty or unparseable body still returns an empty JSON
            // object, so callers can tell success apart from the null that means failure.
            if (responseStatus is >= 200 and < 300)
            {
                if (rawData == null || rawData.Length == 0)
                    return JsonDocument.Parse("{}").RootElement;
                try
                {
                    return JsonDocument.Parse(rawData).RootElement;
                }
                catch
                {
                    return JsonDocument.Parse("{}").RootElement;
                }
            }

            // 4xx — do not retry.
            if (responseStatus is >= 400 and < 500)
                return null;

            // Statuses outside 2xx and 4xx, such as 5xx or an unfollowed 3xx, fall through to here
            // and are retried with the same backoff.
            if (attempt < MaxAttempts)
                Wait(BaseDelay.TotalSeconds * Math.Pow(2, attempt - 1));
            else
                return null;
        }

        // Reached only when MaxAttempts is zero or negative, because then the loop never runs and
        // no request is sent.
        return null;
    }

    /// <summary>Single POST attempt. Stamps the X-Alrolio-Plane header so the control plane
    /// enforces the right lane (only-our-hook-writes enforcement). Returns
    /// (rawResponseBody, statusCode, exception?) — exception is non-null only for
    /// transport-level failures. Response body is captured so it can be logged,
    /// not merely drained.</summary>
    private (byte[]? data, int status, Exception? error) DoPostOnce(Uri url, byte[] body)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // Surface hook provenance server-side.
            req.Headers.Add("X-Alrolio-Plane", "device");
            // `X-Wax-Key` is the canonical credential header.
            req.Headers.Add("X-Wax-Key", Config.ApiKey);
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // Non-success statuses do not throw here. Only transport-level problems, including the
            // client timeout, reach the catch and come back as an error.
            using var resp = _http.Send(req);
            // The whole response body is buffered for every status, so its size can be logged even
            // for 4xx and 5xx responses.
            using var ms = new MemoryStream();
            resp.Content.ReadAsStream().CopyTo(ms);
            return (ms.ToArray(), (int)resp.StatusCode, null);
        }
        catch (Exception ex)
        {
            return (null, 0, ex);
        }
    }

    /// <summary>Sleep for the given number of seconds (synchronous — called from hook code path).</summary>
    private static void Wait(double seconds)
    {
        // A zero or negative BaseDelay turns the retries into immediate back-to-back attempts.
        if (seconds <= 0)
            return;
        // Each sleep is capped at 30s, so a large BaseDelay or a high attempt count can't block
        // the hook path for longer than that per retry.
        Thread.Sleep(TimeSpan.FromSeconds(Math.Min(seconds, 30)));
    }

    // -------------------------------------------------------------------------
    // JSON helpers
    // -------------------------------------------------------------------------

    private static string JsonGetString(JsonElement el, string key, string fallback = "") =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Only a literal JSON true gives true; a missing key, false, null, a string or a number gives
    /// false.
    /// </summary>
    private static bool JsonGetBool(JsonElement el, string key) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Numbers outside the Int32 range, fractions, strings and missing keys all read as 0.
    /// </summary>
    private static int JsonGetInt(JsonElement el, string key) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var i)
            ? i
            : 0;

    // -------------------------------------------------------------------------
    // Value records
    // -------------------------------------------------------------------------

    public sealed record StartRunResult(
        string RunId,
        string WorkflowId,
        string StartedAt
    );

    /// <summary>
    /// Created is false both when the run already existed and when the server omitted the field.
    /// </summary>
    public sealed record DailyRunResult(
        string RunId,
        string WorkflowId,
        string StartedAt,
        string Date,
        bool Created
    );

    public sealed record CompleteRunResult(
        string RunId,
        string GovernanceAction,
        string GovernanceReason,
        string RetryFeedback,
        int MaxRetries
    );

    public sealed record PolicyCheckResult(
        string Action,
        string Reason,
        JsonElement Metadata,
        JsonElement Evaluations
    );
}
