/*
 * Periodically builds a device-health snapshot and POSTs it, with a device identity, to the
 * configured API as JSON. The hosted loop waits a short startup delay, then calls BeaconOnce about
 * once a minute until the host stops. Each cycle resolves credentials afresh, builds the snapshot
 * from local probes (files, services, processes, counters and scanners), and always logs a
 * one-line summary. The POST is only attempted when both key and URL are present. Each probe
 * catches its own failures or yields null, so one broken source leaves a gap in the payload
 * instead of losing the beacon.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Alrolio.NetworkMonitor.Capture;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor;

/// <summary>
/// Fleet-health beacon: a low-frequency POST whose job is to distinguish a device whose
/// agent runs but cannot capture from one that reports nothing at all.
///
/// The beacon carries a snapshot of state gathered on each cycle. Best-effort: a failed
/// POST or a non-2xx response is logged and never breaks capture.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HealthWorker : BackgroundService
{
    /// <summary>
    /// Appended to the API base URL after its trailing slashes are trimmed, so the base may be
    /// given with or without one.
    /// </summary>
    private const string HealthPath = "/api/alrolio/v1/endpoint/health/";
    /// <summary>
    /// Pause between cycles, counted from the end of one cycle, so the actual period is 60 s plus
    /// the time the cycle took.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Delay before the first beacon after the host starts the worker.
    /// </summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(20);

    private readonly CaptureState _state;
    private readonly ILogger<HealthWorker> _logger;
    private readonly HttpClient _http;

    /// <summary>
    /// Never-ignore means null-valued properties are still written as explicit JSON nulls rather
    /// than dropped. The explicit JsonPropertyName attributes on the records take precedence over
    /// the snake-case policy.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public HealthWorker(CaptureState state, ILogger<HealthWorker> logger, IHttpClientFactory httpFactory)
    {
        _state = state;
        _logger = logger;
        // A named client from the factory. The 30 s timeout is set on this instance and stays
        // below the 60 s interval.
        _http = httpFactory.CreateClient("HealthWorker");
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the host stops during the startup delay, the delay throws and the worker exits
        // without ever sending a beacon.
        try { await Task.Delay(InitialDelay, stoppingToken); } catch { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            // Catches anything BeaconOnce lets escape, such as a throwing probe in BuildHealth, so
            // one bad cycle is logged and the loop keeps running.
            try { await BeaconOnce(stoppingToken); }
            catch (Exception ex) { _logger.LogWarning(ex, "health beacon cycle failed"); }
            // A cancelled delay ends the loop at once instead of waiting for the next
            // IsCancellationRequested check.
            try { await Task.Delay(Interval, stoppingToken); } catch { break; }
        }
    }

    private async Task BeaconOnce(CancellationToken ct)
    {
        // Key and api_url come from the shared credential resolver used by every
        // connect-time path.
        var (key, apiUrl) = AlrolioConfig.ResolveConnectCredentials();

        // The snapshot is built and logged before the credential check below, so a device that
        // cannot authenticate still leaves a local record of its state every cycle.
        var health = BuildHealth(credsPresent: !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(apiUrl), apiUrl);
        _logger.LogInformation(
            "health: ver={Ver} enrolled={Enrolled} capture={Capture} creds={Creds} hvci_blocked={Hvci} ca_ok={CaOk} last_upload={Up} svc(cw={Cw},pd={Pd}) doh={Doh}",
            health.AgentVersion, health.Enrolled, health.CaptureActive, health.CredsPresent,
            health.HvciBlocked, health.CaBundleOk, health.LastUploadStatus,
            health.Services.CoworkWatcher, health.Services.PolicyDaemon,
            health.Doh?.Summary);

        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(apiUrl))
        {
            return; // can't authenticate yet
        }

        var beacon = new Beacon(BuildDevice(), health);
        var url = apiUrl.TrimEnd('/') + HealthPath;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(beacon, JsonOpts), Encoding.UTF8, "application/json"),
            };
            // The key is added per request rather than as a default header, so a credential change
            // is picked up on the next cycle.
            req.Headers.Add("X-Wax-Key", key);
            using var resp = await _http.SendAsync(req, ct);
            // Any status outside 2xx lands in the else branch and is only logged. There is no
            // retry before the next interval.
            if (resp.IsSuccessStatusCode)
            {
                _logger.LogInformation("health beacon posted → HTTP {Status}", (int)resp.StatusCode);
            }
            else
            {
                // Expected while the server endpoint is not deployed.
                _logger.LogWarning("health beacon → HTTP {Status} (endpoint deployed?)", (int)resp.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // This also catches timeouts and cancellation during SendAsync. Only the message is
            // logged here, while the outer loop logs the full exception.
            _logger.LogWarning("health beacon POST failed: {Msg}", ex.Message);
        }
    }

    private HealthState BuildHealth(bool credsPresent, string apiUrl)
    {
        // Every field below is recomputed on each call. Nothing is cached between cycles.
        var hvci = HvciDetector.Detect();
        var lastUpload = FlowUploaderActivityLog.LastUpload;
        // Seconds since the capture heartbeat, clamped at 0 so a timestamp slightly in the future
        // reads as 0. Null when no beat has been recorded. Example: a beat 30 s ago gives 30 and
        // filter_running true, while 120 s gives 120 and false, because the cutoff below is 90 s.
        var filterAge = CaptureHeartbeat.LastBeat is { } beat ? (int?)Math.Max(0, (DateTime.UtcNow - beat).TotalSeconds) : null;
        // The NetworkMonitor flag is hard-coded true. BrowserCaptureUploadHeld is either true or
        // null, never false. Enrolled is null when _state.Ca is null.
        return new HealthState(
            AgentVersion: AgentVersion(),
            Enrolled: _state.Ca?.IsEnrolled,
            CaptureActive: File.Exists(PolicyPaths.MachinePacPath) && File.Exists(PolicyPaths.MachineCaBundlePath),
            FilterRunning: filterAge.HasValue && filterAge.Value <= 90,
            FilterHeartbeatAgeS: filterAge,
            CredsPresent: credsPresent,
            HvciBlocked: hvci.L0Blocked,
            CaBundleOk: CaBundleComplete(),
            LastUploadStatus: lastUpload?.Status,
            LastUploadAt: lastUpload?.Ts.ToString("o"),
            Services: new ServiceStates(
                NetworkMonitor: true,
                CoworkWatcher: ProcessRunning("AlrolioCoworkWatcher"),
                PolicyDaemon: ServiceRunning("GarmeDor")),
            QuicSuppression: BuildQuicSuppression(),
            LocalInference: BuildLocalInference(),
            Doh: BuildDoh(),
            ClaudeHooks: BuildHookRegistration(),
            CodexHooks: BuildCodexRegistration(),
            BrowserExtensions: BuildBrowserExtensions(),
            BrowserCaptureUploadHeld: SpoolUploadWorker.BrowserCaptureUploadAllowed() ? null : true,
            PolicyDir: BuildPolicyDir(),
            ApiUrl: apiUrl);
    }

    /// <summary>
    /// The fleet's DoH gauge: evaluates the DoH policy and lists the domains whose
    /// verdict is capture-degraded, with a textual summary of all rows.
    /// </summary>
    private static Doh? BuildDoh()
    {
        // Each row is a (domain, verdict) pair. The flag is true exactly when at least one domain
        // is CaptureDegraded, and the summary describes every row, not only the at-risk ones.
        var rows = DohPolicyReader.Evaluate();
        var atRisk = new List<string>();
        foreach (var (domain, verdict) in rows)
        {
            if (verdict == DohPolicy.Verdict.CaptureDegraded)
            {
                atRisk.Add(domain);
            }
        }

        return new Doh(atRisk.Count > 0, atRisk, DohPolicy.Describe(rows));
    }

    /// <summary>
    /// Local-inference server activity. Null when none found.
    /// </summary>
    private static LocalInference? BuildLocalInference()
    {
        // Scanned servers are copied field by field into the payload record, so the serialized
        // shape stays independent of the scanner's own type.
        var servers = LocalInferenceScanner.Scan(DateTime.UtcNow);
        return servers.Count == 0
            ? null
            : new LocalInference(servers.Select(s => new LocalInferenceServer(s.Kind, s.Port, s.ModelCount, s.Models, s.Loaded)).ToList());
    }

    /// <summary>
    /// QUIC-suppression effectiveness gauge: counts the UDP/443 sends seen by the ETW
    /// provider. Null while there are no sends and no block is active.
    /// </summary>
    private static QuicSuppression? BuildQuicSuppression()
    {
        // Example: a block that is active with zero sends is still reported, showing suppression
        // in force with nothing observed. Zero sends and no block gives null.
        var c = QuicSuppressionCounters.Read();
        if (c.Sends == 0 && !c.BlockActive)
        {
            return null;
        }

        return new QuicSuppression("etw_udp443_sends", c.BlockActive, c.Sends, c.DistinctProcesses, c.DistinctDestinations, c.ByProcess);
    }

    /// <summary>
    /// Hostname, a fixed "Windows" label and the numeric OS version. The hardware value falls back
    /// to whatever ReadOrUnknown returns when it cannot be read.
    /// </summary>
    private static Device BuildDevice()
        => new(HardwareIdentity.ReadOrUnknown(), Environment.MachineName, "Windows", Environment.OSVersion.Version.ToString());

    /// <summary>
    /// Tries three sources in order, falling through on an empty value or an exception: the
    /// informational version attribute, then the assembly version as major.minor.build, then the
    /// executable's product version. If all three fail, it returns "unknown".
    /// </summary>
    private static string AgentVersion()
    {
        try
        {
            // Prefer the informational version so the reported agent_version reflects the build.
            var asm = typeof(HealthWorker).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // Drops any build-metadata suffix after '+'. Example: "1.4.2+abc123" becomes
                // "1.4.2".
                return info.Split('+')[0];
            }

            var v = asm.GetName().Version;
            if (v is not null)
            {
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }
        catch { /* fall through */ }
        try
        {
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path))
            {
                var fv = FileVersionInfo.GetVersionInfo(path).ProductVersion;
                if (!string.IsNullOrWhiteSpace(fv))
                {
                    return fv.Split('+')[0];
                }
            }
        }
        catch { /* fall through */ }
        return "unknown";
    }

    /// <summary>
    /// Counts PEM certificate headers line by line without parsing the certificates themselves. A
    /// missing file or a read error reports false.
    /// </summary>
    private static bool CaBundleComplete()
    {
        try
        {
            var path = PolicyPaths.MachineCaBundlePath;
            if (!File.Exists(path))
            {
                return false;
            }

            var certs = 0;
            foreach (var line in File.ReadLines(path))
            {
                if (line.Contains("BEGIN CERTIFICATE")) { certs++; }
            }

            // A bundle needs at least six certificates to count. Example: five BEGIN lines gives
            // false, six gives true.
            return certs > 5;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any status other than Running (stopped, paused, pending) gives false, as does a service that
    /// does not exist or cannot be queried, since the Status read then throws.
    /// </summary>
    private static bool ServiceRunning(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false;
        }
    }

    private static bool ProcessRunning(string name)
    {
        // Process names are matched without the ".exe" extension. Any match counts as running.
        try { return Process.GetProcessesByName(name).Length > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Browser presence inventory for the health beacon: browser family → last-seen value.
    /// Null when nothing was found.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? BuildBrowserExtensions()
    {
        var dict = BrowserFamily.LastSeenByFamily();
        // An empty result becomes null, so the payload carries an explicit null rather than an
        // empty object.
        return dict.Count > 0 ? dict : null;
    }

    /// <summary>
    /// Writable-surface state of the policy directory: lock state, whether the user
    /// directory is writable, which policy files carry user writes, and the capture-spool
    /// backlog.
    /// </summary>
    private static PolicyDirState BuildPolicyDir()
    {
        var layout = UserWritableLayout.Inspect();
        var audit = PolicyDirSecurity.AuditDirectory();
        // Backlog age = age of the oldest spool file.
        var spool = UserWritableLayout.CollectFiles("capture-spool", "*.json");
        int? backlogAge = null;
        if (spool.Length > 0)
        {
            // Starting the search at now means a file whose timestamp cannot be read adds nothing.
            // If every read fails, the backlog age comes out as 0 instead of null.
            var oldest = DateTime.UtcNow;
            foreach (var f in spool)
            {
                try
                {
                    var t = File.GetCreationTimeUtc(f);
                    if (t < oldest) { oldest = t; }
                }
                catch { }
            }

            // Example: with the oldest spool file created 300 s ago, spool_backlog_age_s is 300.
            // With no spool files it stays null.
            backlogAge = (int)Math.Max(0, (DateTime.UtcNow - oldest).TotalSeconds);
        }

        // using_fallback is true when any profile fallback directory holds capture data,
        // and null otherwise.
        bool usingFallback = false;
        try
        {
            // The scan stops at the first profile holding either directory. An enumeration error
            // leaves the flag false, which is reported as null.
            foreach (var profileDir in PolicyPaths.AllProfileFallbackDirs())
            {
                if (Directory.Exists(Path.Combine(profileDir, "capture-spool"))
                    || Directory.Exists(Path.Combine(profileDir, "extension-active")))
                {
                    usingFallback = true;
                    break;
                }
            }
        }
        catch
        {
        }

        // An empty list of user-writable files is sent as null. SpoolBacklog is the raw count of
        // spool files found.
        return new PolicyDirState(
            Locked: layout.Locked,
            UserDirWritable: layout.UserDirWritable,
            UsingFallback: usingFallback ? true : null,
            WritablePolicyFiles: audit.UserWritableFiles.Length > 0 ? audit.UserWritableFiles : null,
            SpoolBacklog: spool.Length,
            SpoolBacklogAgeS: backlogAge);
    }

    /// <summary>
    /// Managed Codex configuration state. Null when it cannot be read.
    /// </summary>
    private static CodexHooks? BuildCodexRegistration()
    {
        try
        {
            // When construction succeeds, Managed is always true. Any exception from the config
            // reads turns the whole block into null.
            return new CodexHooks(
                Enforcing: CodexManagedConfig.IsEnforcing(),
                Managed: true,
                Path: CodexManagedConfig.RequirementsPath);
        }
        catch
        {
            return null;
        }
    }

    private static ClaudeHooks? BuildHookRegistration()
    {
        try
        {
            var s = HookRegistration.Scan("claude-code");
            // Arguments are positional: s.Enforcing fills the "pretooluse" field and
            // s.PreToolUseMatcher fills "matcher". A null Sources becomes an empty array, so that
            // list is never null in the payload.
            return new ClaudeHooks(s.Events, s.Enforcing, s.PreToolUseMatcher, s.ProfilesTotal, s.ProfilesEnforcing, s.NotEnforcing, s.Text, s.Sources ?? Array.Empty<string>(), s.Managed);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Top-level request body: {"device": ..., "health": ...}.
    /// </summary>
    private sealed record Beacon(
        [property: JsonPropertyName("device")] Device Device,
        [property: JsonPropertyName("health")] HealthState Health);

    /// <summary>
    /// Identity half of the body, built by BuildDevice on every POST.
    /// </summary>
    private sealed record Device(
        [property: JsonPropertyName("hardware_uuid")] string HardwareUuid,
        [property: JsonPropertyName("hostname")] string Hostname,
        [property: JsonPropertyName("os")] string Os,
        [property: JsonPropertyName("os_version")] string OsVersion);

    /// <summary>
    /// The nullable members here are sent as explicit JSON nulls, because of JsonOpts, whenever
    /// their probe found nothing or failed.
    /// </summary>
    private sealed record HealthState(
        [property: JsonPropertyName("agent_version")] string AgentVersion,
        [property: JsonPropertyName("enrolled")] bool? Enrolled,
        [property: JsonPropertyName("capture_active")] bool CaptureActive,
        [property: JsonPropertyName("filter_running")] bool FilterRunning,
        [property: JsonPropertyName("filter_heartbeat_age_s")] int? FilterHeartbeatAgeS,
        [property: JsonPropertyName("creds_present")] bool CredsPresent,
        [property: JsonPropertyName("hvci_blocked")] bool HvciBlocked,
        [property: JsonPropertyName("ca_bundle_ok")] bool CaBundleOk,
        [property: JsonPropertyName("last_upload_status")] int? LastUploadStatus,
        [property: JsonPropertyName("last_upload_at")] string? LastUploadAt,
        [property: JsonPropertyName("services")] ServiceStates Services,
        [property: JsonPropertyName("quic_suppression")] QuicSuppression? QuicSuppression,
        [property: JsonPropertyName("local_inference")] LocalInference? LocalInference,
        [property: JsonPropertyName("doh")] Doh? Doh,
        [property: JsonPropertyName("claude_hooks")] ClaudeHooks? ClaudeHooks,
        [property: JsonPropertyName("codex_hooks")] CodexHooks? CodexHooks,
        [property: JsonPropertyName("browser_extensions")] IReadOnlyDictionary<string, string>? BrowserExtensions,
        [property: JsonPropertyName("browser_capture_upload_held")] bool? BrowserCaptureUploadHeld,
        [property: JsonPropertyName("policy_dir")] PolicyDirState? PolicyDir,
        [property: JsonPropertyName("api_url")] string? ApiUrl);

    /// <summary>
    /// Policy-directory block of the health payload.
    /// </summary>
    private sealed record PolicyDirState(
        [property: JsonPropertyName("locked")] bool Locked,
        [property: JsonPropertyName("user_dir_writable")] bool UserDirWritable,
        [property: JsonPropertyName("using_fallback")] bool? UsingFallback,
        [property: JsonPropertyName("writable_policy_files")] string[]? WritablePolicyFiles,
        [property: JsonPropertyName("spool_backlog")] int SpoolBacklog,
        [property: JsonPropertyName("spool_backlog_age_s")] int? SpoolBacklogAgeS);

    /// <summary>
    /// Fleet DoH-capture-degraded gauge. <c>at_risk</c> = the domains with a
    /// capture-degraded verdict.
    /// </summary>
    private sealed record Doh(
        [property: JsonPropertyName("capture_degraded")] bool CaptureDegraded,
        [property: JsonPropertyName("at_risk")] IReadOnlyList<string> AtRisk,
        [property: JsonPropertyName("summary")] string Summary);

    /// <summary>
    /// Parsed hook-registration state. Null when the settings cannot be read.
    /// </summary>
    private sealed record ClaudeHooks(
        [property: JsonPropertyName("events")] IReadOnlyList<string> Events,
        [property: JsonPropertyName("pretooluse")] bool PreToolUse,
        [property: JsonPropertyName("matcher")] string Matcher,
        [property: JsonPropertyName("profiles_total")] int ProfilesTotal,
        [property: JsonPropertyName("profiles_enforcing")] int ProfilesEnforcing,
        [property: JsonPropertyName("not_enforcing")] IReadOnlyList<string> NotEnforcing,
        [property: JsonPropertyName("summary")] string Summary,
        [property: JsonPropertyName("sources")] IReadOnlyList<string> Sources,
        [property: JsonPropertyName("managed")] bool Managed);

    /// <summary>
    /// Sent as null when either CodexManagedConfig member throws.
    /// </summary>
    private sealed record CodexHooks(
        [property: JsonPropertyName("enforcing")] bool Enforcing,
        [property: JsonPropertyName("managed")] bool Managed,
        [property: JsonPropertyName("path")] string Path);

    /// <summary>
    /// QUIC-suppression effectiveness gauge: UDP/443 sends attributed by the ETW provider.
    /// </summary>
    private sealed record QuicSuppression(
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("block_active")] bool BlockActive,
        [property: JsonPropertyName("udp443_sends")] long Udp443Sends,
        [property: JsonPropertyName("distinct_processes")] int DistinctProcesses,
        [property: JsonPropertyName("distinct_destinations")] int DistinctDestinations,
        [property: JsonPropertyName("by_process")] IReadOnlyDictionary<string, long> ByProcess);

    /// <summary>Local-inference servers found on the device.</summary>
    private sealed record LocalInference(
        [property: JsonPropertyName("servers")] IReadOnlyList<LocalInferenceServer> Servers);

    /// <summary>
    /// One entry per server returned by the scan, copied field for field.
    /// </summary>
    private sealed record LocalInferenceServer(
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("port")] int Port,
        [property: JsonPropertyName("model_count")] int ModelCount,
        [property: JsonPropertyName("models")] IReadOnlyList<string> Models,
        [property: JsonPropertyName("loaded")] IReadOnlyList<string> Loaded);

    /// <summary>
    /// Each flag comes from a separate probe (a constant, a process-name lookup and a Windows
    /// service status), so the three are not checked in the same way.
    /// </summary>
    private sealed record ServiceStates(
        [property: JsonPropertyName("network_monitor")] bool NetworkMonitor,
        [property: JsonPropertyName("cowork_watcher")] bool CoworkWatcher,
        [property: JsonPropertyName("policy_daemon")] bool PolicyDaemon);
}
