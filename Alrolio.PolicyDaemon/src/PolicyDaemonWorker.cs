using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.PolicyDaemon;

[SupportedOSPlatform("windows")]
public sealed class PolicyDaemonWorker : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromSeconds(300);
    /// <summary>
    /// Per-request cap on the shared client; the effective fetch also applies its own 30 s token on
    /// top of this.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    private readonly ILogger<PolicyDaemonWorker> _logger;
    private readonly HttpClient _http;
    private readonly QuarantineExecutor _quarantine;

    private const int WaitSeconds = 0;           // 0 = poll immediately; the cadence comes from PollInterval
    private const double JitterFraction = 0.25; // ±25% jitter applied to interval

    public PolicyDaemonWorker(ILogger<PolicyDaemonWorker> logger)
    {
        _logger = logger;
        _http = new HttpClient { Timeout = RequestTimeout };
        _quarantine = new QuarantineExecutor(logger, _http);
    }

    /// <summary>
    /// Runs until the host stops; cancellation during any sleep exits the loop rather than
    /// throwing.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("GarmeDor starting (PID {Pid}). Writes to {Policy} + {Eff}", Environment.ProcessId, PolicyPaths.MachinePolicyPath, PolicyPaths.MachineEffectiveGuardPath);

        // Cached profile name so we don't spam "using profile X" every poll.
        string? lastProfileName = null;

        while (!stoppingToken.IsCancellationRequested)
        {
            // Re-resolved every pass so a sign-in or config edit takes effect without a service
            // restart.
            var profile = DaemonConfig.Resolve();
            if (profile is null || !profile.IsConfigured)
            {
                // Not yet signed in. Sleep 30s and re-check — config may have
                // been written by the Setup tab's Sign-in flow.
                if (lastProfileName != "<none>")
                {
                    _logger.LogInformation("No usable profile yet — sleeping 30s. Sign in via the Setup tab, or set [connect] api_url + api_key in {Path}.", AlrolioConfig.MachineConfigPath);
                    // Sentinel value so the "no profile" line is logged once per outage, and a
                    // later real profile name always differs from it.
                    lastProfileName = "<none>";
                }
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                }
                catch (OperationCanceledException) { break; }
                continue;
            }

            if (profile.Name != lastProfileName)
            {
                _logger.LogInformation("Using profile [{Name}] api={ApiUrl} slug={Slug}", profile.Name, profile.ApiUrl, profile.AgentSlug);
                lastProfileName = profile.Name;
            }

            // Null means the normal cadence; a value means an error backoff chosen by the poll.
            TimeSpan? backoff = await PollOnceAsync(profile, stoppingToken);

            var delay = NextDelay(backoff);
            try
            {
                await Task.Delay(delay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Jitter spreads fleet polls apart. Example: 60 s base gives 45 to 75 s, 300 s backoff gives
    /// 225 to 375 s; the floor of 1 s only matters for tiny bases.
    /// </summary>
    private static TimeSpan NextDelay(TimeSpan? backoff)
    {
        var baseSpan = backoff ?? PollInterval;
        var jitterRange = baseSpan.TotalSeconds * JitterFraction;
        var jitter = (Random.Shared.NextDouble() * 2 - 1) * jitterRange; // ±jitterRange
        return TimeSpan.FromSeconds(Math.Max(1, baseSpan.TotalSeconds + jitter));
    }

    private async Task<TimeSpan?> PollOnceAsync(DaemonProfile profile, CancellationToken ct)
    {
        // The stored etag is sent as If-None-Match so an unchanged policy comes back as 304 with
        // no body to rewrite.
        var etag = LoadEtag();
        var url = $"{profile.ApiUrl.TrimEnd('/')}/api/alrolio/v1/connect/guard-config/" +
                  $"?wait={WaitSeconds}";
        if (!string.IsNullOrEmpty(profile.AgentSlug))
            url += "&agent_slug=" + Uri.EscapeDataString(profile.AgentSlug);

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // SECURITY: X-Wax-Key — never Authorization: Bearer.
        req.Headers.Add("X-Wax-Key", profile.ApiKey);
        req.Headers.Accept.ParseAdd("application/json");
        if (!string.IsNullOrEmpty(etag))
            req.Headers.IfNoneMatch.ParseAdd("\"" + etag + "\"");

        // Wire trace — one Activity Log row per HTTP exchange, with no body bytes.
        var sw = Stopwatch.StartNew();
        // Stays 0 when the transport fails, which later routes to the default branch with backoff
        // but no "Unexpected HTTP" warning.
        int statusCode = 0;
        long bytes = 0;
        string? transportError = null;
        byte[]? body = null;
        try
        {
            using var resp = await _http.SendAsync(req, ct);
            statusCode = (int)resp.StatusCode;
            body = await resp.Content.ReadAsByteArrayAsync(ct);
            bytes = body.Length;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown returns before logging or health accounting, so a stop is never recorded as
            // a failed poll.
            return null;
        }
        catch (Exception ex)
        {
            transportError = ex.GetType().Name + ": " + ex.Message;
            _logger.LogWarning("Poll transport error: {Err}", transportError);
        }
        sw.Stop();
        // Recorded for every exchange, including transport failures with status 0; only sizes go
        // to the log, never body bytes.
        ActivityLog.Record("GET", url, statusCode, sw.ElapsedMilliseconds, (int)bytes,
            summary: null, error: transportError);

        // Re-point health accounting: a failed poll to a RE-POINTED origin
        // counts toward reverting to the enrolment origin; a success re-arms.
        if (transportError != null || statusCode >= 500)
        {
            if (DeviceOrigin.RecordFailure())
                _logger.LogWarning(
                    "re-pointed origin failed {N} times consecutively — reverting to the enrolment origin",
                    DeviceOrigin.MaxConsecutiveFailures);
        }
        else if (statusCode is >= 200 and < 400)
        {
            DeviceOrigin.RecordSuccess();
        }

        // Auth rejections and unexpected statuses back off to 300 s instead of repeating every 60
        // s.
        TimeSpan? backoff = null;
        switch (statusCode)
        {
            case 200:
                HandleUpdated(body!, profile);
                break;
            case 304:
                _logger.LogDebug("policy unchanged (etag={Etag})", etag ?? "-");
                break;
            case 401:
            case 403:
                _logger.LogWarning("Auth rejected: HTTP {Status}. Re-sign in via the Setup tab.", statusCode);
                backoff = ErrorBackoff;
                break;
            default:
                if (statusCode != 0)
                    _logger.LogWarning("Unexpected HTTP {Status}", statusCode);
                backoff = ErrorBackoff;
                break;
        }

        // ── /v1/guard/effective — bundle, separate endpoint, separate file ──
        var uuid = HardwareIdentity.TryRead();
        // Runs even when guard-config failed, so the effective bundle, hooks and quarantine still
        // reconcile on each pass.
        await FetchEffectiveAsync(profile, uuid, ct);

        // ── /machine/commands — fleet-quarantine release ────────────────────
        if (!string.IsNullOrEmpty(uuid))
            await _quarantine.PollCommandsAsync(profile.ApiUrl, profile.ApiKey, uuid, ct);

        return backoff;
    }

    /// <summary>
    /// Writes the policy only after the body parses as JSON, so a truncated or HTML response never
    /// replaces the last good file.
    /// </summary>
    private void HandleUpdated(byte[] data, DaemonProfile profile)
    {
        if (data == null || data.Length == 0)
        {
            _logger.LogWarning("200 with no body — skipping write");
            return;
        }
        // Validate is JSON; if it isn't, don't touch the file.
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(data);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Couldn't parse policy JSON: {Err} — skipping write", ex.Message);
            return;
        }

        // The policy file is written before the etag, so a failed etag save only costs one extra
        // full download later; a failed policy write keeps the old etag, so the next poll
        // downloads the policy again.
        using (doc)
        {
            // Atomic write to MachinePolicyPath.
            if (!AtomicWrite(PolicyPaths.MachinePolicyPath, data)) return;
            _logger.LogInformation("policy updated ({Bytes} bytes) → {Path}", data.Length, PolicyPaths.MachinePolicyPath);

            // Persist ETag if the body advertises one. /connect/guard-config/
            // returns the etag in the JSON body.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("etag", out var etagProp) &&
                etagProp.ValueKind == JsonValueKind.String)
            {
                // An empty etag is not saved, which keeps the previous one in place.
                var newEtag = etagProp.GetString() ?? "";
                if (!string.IsNullOrEmpty(newEtag))
                    SaveEtag(newEtag);
            }
        }
    }

    /// <summary>GET /v1/guard/effective and persist the merged bundle if it
    /// changed. Older controlplanes that don't have the endpoint return
    /// 404; we just skip quietly — the Activity Log carries the diagnostic.</summary>
    private async Task FetchEffectiveAsync(
        DaemonProfile profile, string hardwareUuid, CancellationToken ct)
    {
        var url = profile.ApiUrl.TrimEnd('/') + "/api/alrolio/v1/guard/effective/";
        var qs = new List<string>();
        if (!string.IsNullOrEmpty(profile.AgentSlug))
            qs.Add("agent_slug=" + Uri.EscapeDataString(profile.AgentSlug));
        if (!string.IsNullOrEmpty(hardwareUuid))
            qs.Add("hardware_uuid=" + Uri.EscapeDataString(hardwareUuid));
        if (qs.Count > 0) url += "?" + string.Join("&", qs);

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Add("X-Wax-Key", profile.ApiKey);
        req.Headers.Accept.ParseAdd("application/json");

        var sw = Stopwatch.StartNew();
        int statusCode = 0;
        long bytes = 0;
        string? transportError = null;
        byte[]? body = null;
        try
        {
            // Separate 30 s limit not tied to the stopping token, so shutdown waits for this call
            // to finish or time out.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var resp = await _http.SendAsync(req, cts.Token);
            statusCode = (int)resp.StatusCode;
            body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
            bytes = body.Length;
        }
        catch (Exception ex)
        {
            transportError = ex.GetType().Name + ": " + ex.Message;
        }
        sw.Stop();
        ActivityLog.Record("GET", url, statusCode, sw.ElapsedMilliseconds, (int)bytes,
            summary: null, error: transportError);

        // Any other status, an empty body or a transport error leaves every local file and setting
        // untouched.
        if (statusCode == 200 && body != null && body.Length > 0)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                // A non-object root is parsed but ignored: nothing is written and none of the
                // reconcile steps run.
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Write (and log) only when the content actually changed
                    // so the log stays readable.
                    if (ContentDiffers(PolicyPaths.MachineEffectiveGuardPath, body))
                    {
                        if (AtomicWrite(PolicyPaths.MachineEffectiveGuardPath, body))
                            _logger.LogInformation("effective config updated ({Bytes} bytes) → {Path}", body.Length, PolicyPaths.MachineEffectiveGuardPath);
                    }
                    // Managed browser grant, applied from the effective bundle.
                    try
                    {
                        // Each reconcile step has its own try so one failing step does not stop
                        // the steps after it.
                        BrowserHostGrant.ApplyFromEffective(
                            Encoding.UTF8.GetString(body),
                            m => _logger.LogInformation("{Message}", m));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "browser host grant failed — extra AI hosts stay ungoverned");
                    }
                    // Codex — reconcile the machine-scope managed config to the
                    // installed hook binary.
                    try
                    {
                        var hookExe = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                            "Alrolio", "Setup", "wax-hook.exe");
                        if (File.Exists(hookExe))
                            CodexManagedConfig.Install(hookExe, false,
                                m => _logger.LogInformation("{Message}", m));

                        // Every other host's managed hook file — reconciled to the
                        // SAME spawn binary so every host governs through one chain.
                        string[] allHosts = { "gemini", "opencode", "claude-code", "cursor", "windsurf", "copilot", "cowork" };
                        foreach (var h in allHosts)
                        {
                            // Spawning is skipped when the host's file already names this binary,
                            // so a steady state starts no process each poll.
                            if (ManagedHookCurrent(h, hookExe)) continue;
                            RunHook(hookExe, "--install-managed " + h);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "codex managed hook install failed — Codex stays ungoverned");
                    }
                    // Re-assert the policy files' ACLs and report any findings.
                    try
                    {
                        PolicyDirSecurity.HardenAndAudit(m => _logger.LogInformation("{Message}", m));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "policy-file hardening failed");
                    }
                    // Reconcile the policy-dir layout to the effective config's
                    // lockEnabled setting.
                    try
                    {
                        // Reads the file just written, or the previous one if the write failed;
                        // absent or unreadable means unlocked.
                        bool lockEnabled = false;
                        try
                        {
                            var ep = PolicyPaths.MachineEffectiveGuardPath;
                            if (File.Exists(ep))
                                lockEnabled = UserWritableLayout.LockEnabledFromEffective(File.ReadAllText(ep));
                        }
                        catch { /* fail-safe: absent/unreadable → unlocked (never risk managed lockdown) */ }
                        UserWritableLayout.Reconcile(m => _logger.LogInformation("{Message}", m), lockEnabled);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "policy-dir layout reconciliation failed");
                    }

                    // Machine config broker — apply the machine-wide config from
                    // the effective bundle.
                    try
                    {
                        MachineConfigBroker.Apply(m => _logger.LogInformation("{Message}", m));
                        MachineConfigBroker.ApplyCapture(m => _logger.LogInformation("{Message}", m));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "machine-config broker failed");
                    }

                    // Device quarantine latch. Guarded on hardwareUuid: the latch
                    // is PER-DEVICE, and absent a known identity we have nothing to
                    // scope it to. No identity → leave the latch untouched; the
                    // next poll retries once identity is readable.
                    if (!string.IsNullOrEmpty(hardwareUuid))
                        _quarantine.ApplyLatch(doc.RootElement);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Couldn't parse effective JSON: {Err}", ex.Message);
            }
            return;
        }

        // Quiet on 304 / transport error — the Activity Log carries the
        // diagnostic. A 404 gets a debug line only.
        if (statusCode == 404)
            _logger.LogDebug("/v1/guard/effective not present (older controlplane)");
    }

    /// <summary>
    /// True when the machine-level hook file for <paramref name="host"/> is
    /// already present and still references <paramref name="hookExe"/>, so
    /// the caller skips the <c>--install-managed</c> subprocess.
    /// Any exception (file missing, IO error, path resolution fail) →
    /// false so the caller runs the install.
    /// </summary>
    private static bool ManagedHookCurrent(string host, string hookExe)
    {
        try
        {
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string file = host switch
            {
                "gemini"       => Path.Combine(commonAppData, "gemini-cli", "settings.json"),
                "opencode"     => Path.Combine(commonAppData, "opencode", "alrolio.ts"),
                "claude-code"  => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                                          "ClaudeCode", "managed-settings.d", "50-alrolio-hooks.json"),
                "cursor"       => Path.Combine(commonAppData, "Cursor", "hooks.json"),
                "windsurf"     => Path.Combine(commonAppData, "Devin", "hooks.json"),
                "copilot"      => Path.Combine(commonAppData, "GitHub", "Copilot", "policy.d", "alrolio.json"),
                "cowork"       => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                                          "Claude", "org-plugins", "alrolio", "hooks", "hooks.json"),
                _              => "",
            };
            // Unknown host names map to an empty path and so always trigger an install attempt.
            if (file.Length == 0 || !File.Exists(file)) return false;
            var txt = File.ReadAllText(file);
            return txt.Contains(hookExe, StringComparison.OrdinalIgnoreCase)
                || txt.Contains(hookExe.Replace("\\", "\\\\"), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Spawn the machine hook exe with the given arguments, wait up to
    /// 30 s (killing the process tree on timeout), and log exit code +
    /// stdout. The policy daemon runs as LocalSystem, so no admin prompt
    /// pops on the endpoint from this loop.
    /// </summary>
    private void RunHook(string hookExe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(hookExe, args)
            {
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            };
            // Runs directly without a shell so arguments are not reinterpreted and no window
            // appears under the service account.
            using var p = Process.Start(psi);
            if (p == null) return;
            // Both pipes are drained while the hook runs, so a long output can't fill one and
            // stall it. On timeout the whole tree is killed and nothing is logged.
            var stdout = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(30_000)) { try { p.Kill(entireProcessTree: true); } catch { } return; }
            var txt = stdout.Result.Trim();
            _logger.LogInformation(
                "managed hook registration: {Args} -> exit {Code} {Out}",
                args, p.ExitCode, txt);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "managed hook registration {Args} failed: {Err}", args, ex.Message);
        }
    }

    /// <summary>True when the file at <paramref name="path"/> doesn't exist
    /// or its bytes differ from <paramref name="data"/>.</summary>
    private static bool ContentDiffers(string path, byte[] data)
    {
        try
        {
            if (!File.Exists(path)) return true;
            // An unreadable file counts as different so the write is attempted rather than
            // silently skipped.
            return !File.ReadAllBytes(path).AsSpan().SequenceEqual(data);
        }
        catch { return true; }
    }

    private bool AtomicWrite(string path, byte[] data)
    {
        // Protected write through PolicyDirSecurity; its messages are logged
        // as warnings.
        if (!PolicyDirSecurity.WriteProtected(path, data,
                m => _logger.LogWarning("{Msg}", m)))
        {
            _logger.LogWarning("atomic write to {Path} failed", path);
            return false;
        }
        return true;
    }

    private string? LoadEtag()
    {
        try
        {
            if (!File.Exists(PolicyPaths.MachinePolicyEtagPath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(PolicyPaths.MachinePolicyEtagPath));
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("etag", out var e) &&
                e.ValueKind == JsonValueKind.String)
            {
                return e.GetString();
            }
        }
        catch { /* corrupted etag → reissue without etag */ }
        return null;
    }

    private void SaveEtag(string etag)
    {
        try
        {
            // Stored as {"etag": ...} so LoadEtag reads back the same property.
            var json = JsonSerializer.SerializeToUtf8Bytes(new { etag });
            AtomicWrite(PolicyPaths.MachinePolicyEtagPath, json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("etag save failed: {Err}", ex.Message);
        }
    }

    public override void Dispose()
    {
        // The worker owns this client and the quarantine executor shares it, so it is disposed
        // here.
        _http.Dispose();
        base.Dispose();
    }
}
