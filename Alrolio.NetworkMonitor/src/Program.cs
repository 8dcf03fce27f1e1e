using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Alrolio.NetworkMonitor.Capture;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor;

public static class Program
{
    /// <summary>
    /// Also used as the service name, so the service and its Event Log source share one name.
    /// </summary>
    public const string EventLogSource = "RalneLor";
    public const string EventLogName   = "Application";

    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        // Windows service host. Hooks Microsoft.Extensions.Hosting to the Service
        // Control Manager so the same binary runs under services.msc and sc stop/start.
        // When not started as a service it runs as a normal console host.
        builder.Services.AddWindowsService(opts => opts.ServiceName = EventLogSource);

        // Console is always attached; Windows Event Log + rotating file only
        // register when running as a service.
        //
        // The file-log target gives a bounded on-device transcript under
        // %ProgramData%\Alrolio\service.log so an operator can read recent
        // service events locally.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        if (OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService())
        {
            builder.Logging.AddEventLog(new EventLogSettings
            {
                SourceName = EventLogSource,
                LogName    = EventLogName,
                // Information and above go to the Event Log; Debug output
                // lives only on the rotating file log.
                Filter     = (category, level) => level >= LogLevel.Information,
            });
            builder.Logging.AddProvider(new RotatingFileLoggerProvider(
                path: Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Alrolio", "service.log"),
                maxBytes: 8L * 1024L * 1024L,   // 8 MB current + 8 MB rotated.
                minimum: LogLevel.Debug));
        }
        // Debug is the global floor. The Event Log filter and the HTTP category filters narrow it
        // per target.
        builder.Logging.SetMinimumLevel(LogLevel.Debug);

        // HTTP client tracing is raised to Warning so the verbose
        // delegating-handler output stays out of the logs; real failures
        // still come through as errors.
        builder.Logging.AddFilter("Microsoft.Extensions.Http", LogLevel.Warning);
        builder.Logging.AddFilter("System.Net.Http",           LogLevel.Warning);

        // Core services (Windows-only for the capture pipeline; non-Windows
        // builds exist only so devs can type-check from a Mac).
        if (OperatingSystem.IsWindows())
        {
            // Shared IHttpClientFactory registration for HealthWorker and any
            // other queue-driving worker.
            builder.Services.AddHttpClient();
            builder.Services.AddSingleton<EtwSubscriber>();
            // This is a forwarding registration, so the hosted instance is the same singleton
            // other services receive. A plain AddHostedService<EtwSubscriber>() would create a
            // second instance.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<EtwSubscriber>());
            builder.Services.AddSingleton<FlowCorrelator>();
            // Same forwarding, for the same reason.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<FlowCorrelator>());
            builder.Services.AddHostedService<FlowEmitter>();
            builder.Services.AddHostedService<WfpBlocker>();

            // QUIC / HTTP-3 probe enforcement. Shared state object plus
            // background workers. See Alrolio.NetworkMonitor.Capture namespace.
            builder.Services.AddSingleton<CaptureState>();
            builder.Services.AddHostedService<EnrollmentWorker>();       // Path whitelist updater
            builder.Services.AddHostedService<AppDiscoveryWorker>();     // Discovers Named Pipe paths per enrolled app
            builder.Services.AddHostedService<CaptureWorker>();          // Named Pipe proxy
            builder.Services.AddHostedService<QuicSniffWorker>();        // QUIC SNI parse + quarantine trigger
            builder.Services.AddHostedService<HealthWorker>();           // Drains queue → /api/ingest/capture
            builder.Services.AddHostedService<SpoolUploadWorker>();      // Replays on-disk POST-failure spool
        }

        // Heartbeat worker logs liveness — useful for event-log forensics.
        builder.Services.AddHostedService<HeartbeatWorker>();

        var host = builder.Build();

        // Directory ACL hardening. Run BEFORE the host begins serving any
        // traffic so a service crash inside the first seconds of life doesn't
        // skip the lockdown. Idempotent: subsequent boots see the
        // already-locked DACL, find no drift, and no-op.
        //
        // If hardening fails we log and keep going — better to run
        // sub-optimally than refuse to start.
        if (OperatingSystem.IsWindows())
        {
            // GetService can return null, so every use of this logger is null-conditional.
            var startupLog = host.Services
                .GetService<ILoggerFactory>()
                ?.CreateLogger("PolicyDirSecurity");
            try
            {
                // Warnings raised during hardening are routed through this callback into the same
                // logger.
                var audit = PolicyDirSecurity.HardenAndAudit(msg => startupLog?.LogWarning("{Message}", msg));
                startupLog?.LogInformation(
                    "Policy files hardened: {Hardened}. Users can still write the directory: {DirWritable}. Still-writable policy files: {Writable}",
                    audit.HardenedFiles.Length,
                    audit.UsersCanWrite,
                    audit.UserWritableFiles.Length == 0 ? "none" : string.Join(", ", audit.UserWritableFiles));
            }
            catch (Exception ex)
            {
                startupLog?.LogError(ex, "Policy-file hardening failed; continuing.");
            }
        }

        // Hosted services, including WfpBlocker, start only here, after the hardening step has
        // finished or failed.
        await host.RunAsync();
    }
}

/// <summary>
/// Logs start, the initial rule counts, a debug line every minute, and stop. These give a liveness
/// trail in the logs.
/// </summary>
internal sealed class HeartbeatWorker : BackgroundService
{
    private readonly ILogger<HeartbeatWorker> _logger;
    public HeartbeatWorker(ILogger<HeartbeatWorker> logger) => _logger = logger;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("RalneLor started (PID {Pid}).", Environment.ProcessId);

        // Loud on first tick if policy is empty — most common misconfigure on enroll.
        var (dom0, proc0) = PolicyStore.Shared.RuleCounts;
        _logger.LogInformation("Initial policy: {Domains} blocked domains, {Procs} blocked processes.", dom0, proc0);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Cancellation during the wait ends the loop at once instead of waiting for the next
            // check.
            try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
            catch (TaskCanceledException) { break; }
            _logger.LogDebug("heartbeat");
        }

        _logger.LogInformation("RalneLor stopping.");
    }
}

/// <summary>
/// Holds WFP filters for every process pattern in machine-policy.json plus
/// the quarantined process names. The engine is opened once at startup; the
/// policy is checked every 5 s and the filter set is rebuilt when the rule
/// counts change or every 30 s so newly-launched processes get covered.
///
/// Filter scheme:
///   - Provider "RalneLor", removed again when the engine closes.
///   - SubLayer of weight 0x100, child of the provider.
///   - Per matched process: 2 block filters at
///     FWPM_LAYER_ALE_AUTH_CONNECT_V4 and _V6, conditioned on
///     ALE_APP_ID == the process's app-id blob.
///   - On rebuild: we delete every Alrolio filter and add them again from
///     scratch. Simpler than diffing.
///
/// Process matching: the pattern is a case-insensitive substring match
/// against the process image path of every running process; each matched
/// path is converted to an AppID blob via FwpmGetAppIdFromFileName0.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WfpBlocker : BackgroundService
{
    /// <summary>
    /// Both keys are fixed so that every service start addresses the same provider and sublayer.
    /// </summary>
    private static readonly Guid ProviderKey = new("8c0f8a6f-1c1c-4f1f-9f2f-2a4f8b9c0d1a");
    private static readonly Guid SubLayerKey = new("8c0f8a70-1c1c-4f1f-9f2f-2a4f8b9c0d1a");
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ProcessRescanInterval = TimeSpan.FromSeconds(30);

    private readonly ILogger<WfpBlocker> _logger;

    private IntPtr _engine = IntPtr.Zero;
    /// <summary>
    /// Holds only the filter ids added by this instance. Clearing deletes exactly these ids, so
    /// filters from other providers are never touched.
    /// </summary>
    private readonly List<ulong> _activeFilterIds = new();
    /// <summary>
    /// MinValue makes the first rescan due immediately.
    /// </summary>
    private DateTime _lastProcessRescan = DateTime.MinValue;
    /// <summary>
    /// Starting at (-1, -1) makes the first tick always count as a policy change, even when the
    /// policy is empty (0, 0).
    /// </summary>
    private (int domains, int procs) _lastRuleCounts = (-1, -1);

    public WfpBlocker(ILogger<WfpBlocker> logger) => _logger = logger;

    /// <summary>
    /// If the engine cannot be opened, the worker waits for cancellation and never installs
    /// filters. Cancelling the delay throws, which the host treats as a normal stop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OpenEngine())
        {
            // Can't install filters; release a half-opened engine and idle until cancellation.
            CloseEngine();
            await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
            return;
        }

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    SyncFiltersToPolicy();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "WFP filter sync threw — leaving previous filters in place.");
                }

                // Cancelling during the wait ends the worker through the finally block below.
                try { await Task.Delay(PollInterval, stoppingToken); }
                catch (TaskCanceledException) { return; }
            }
        }
        finally
        {
            // Runs on cancellation and on any escape from the loop, so the provider and sublayer
            // are removed whenever the loop exits.
            CloseEngine();
        }
    }

    // ---------------- WFP lifecycle ----------------

    private bool OpenEngine()
    {
        var rc = WfpInterop.FwpmEngineOpen0(null, WfpInterop.RPC_C_AUTHN_WINNT, IntPtr.Zero, IntPtr.Zero, out _engine);
        if (rc != WfpInterop.ERROR_SUCCESS)
        {
            _logger.LogError("FwpmEngineOpen0 failed with Win32 code {Rc}. WFP blocking disabled — observation will continue but no filters will be installed.", rc);
            return false;
        }

        // Best-effort cleanup in case a previous service instance died without
        // closing the engine (orphaned sublayer would block ours from being
        // re-added with the same key).
        TryDeleteOrphans();

        var provider = new WfpInterop.FWPM_PROVIDER0
        {
            providerKey = ProviderKey,
            displayData = new WfpInterop.FWPM_DISPLAY_DATA0 { name = "RalneLor", description = "Outbound AI-service traffic governance." },
            flags = 0,
        };
        rc = WfpInterop.FwpmProviderAdd0(_engine, ref provider, IntPtr.Zero);
        // FWP_E_ALREADY_EXISTS (0x80320009) is fine — we may have re-attached after a restart.
        const uint ERROR_FWP_ALREADY_EXISTS = 0x80320009u;
        if (rc != WfpInterop.ERROR_SUCCESS && rc != ERROR_FWP_ALREADY_EXISTS)
        {
            _logger.LogError("FwpmProviderAdd0 failed: {Rc}", rc);
            return false;
        }

        // The native GUID copy only needs to live until FwpmSubLayerAdd0 returns. It is freed on
        // both the success and failure paths.
        var providerKeyPtr = AllocGuid(ProviderKey);
        try
        {
            var subLayer = new WfpInterop.FWPM_SUBLAYER0
            {
                subLayerKey = SubLayerKey,
                displayData = new WfpInterop.FWPM_DISPLAY_DATA0 { name = "Alrolio Sub-Layer", description = "Holds per-process block filters managed by the Alrolio service." },
                flags = 0,
                providerKey = providerKeyPtr,
                weight = 0x100,
            };
            rc = WfpInterop.FwpmSubLayerAdd0(_engine, ref subLayer, IntPtr.Zero);
            if (rc != WfpInterop.ERROR_SUCCESS && rc != ERROR_FWP_ALREADY_EXISTS)
            {
                _logger.LogError("FwpmSubLayerAdd0 failed: {Rc}", rc);
                return false;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(providerKeyPtr);
        }

        _logger.LogInformation("WFP engine open — provider + sublayer registered.");
        return true;
    }

    private void TryDeleteOrphans()
    {
        var sub = SubLayerKey;
        var prov = ProviderKey;
        // The sublayer is deleted before the provider because the sublayer names the provider as
        // its parent.
        WfpInterop.FwpmSubLayerDeleteByKey0(_engine, ref sub);
        WfpInterop.FwpmProviderDeleteByKey0(_engine, ref prov);
    }

    private void CloseEngine()
    {
        if (_engine == IntPtr.Zero) return;

        // Remove our filters first so the engine close doesn't skip any we
        // didn't get a chance to delete due to an earlier exception.
        try { ClearAllFilters(); } catch { /* best effort shutdown */ }

        try
        {
            var sub = SubLayerKey;
            var prov = ProviderKey;
            WfpInterop.FwpmSubLayerDeleteByKey0(_engine, ref sub);
            WfpInterop.FwpmProviderDeleteByKey0(_engine, ref prov);
        }
        catch { /* best effort shutdown */ }

        // The engine handle is closed last and zeroed, so a second CloseEngine call returns early.
        WfpInterop.FwpmEngineClose0(_engine);
        _engine = IntPtr.Zero;
        _logger.LogInformation("WFP engine closed and Alrolio filters removed.");
    }

    private void ClearAllFilters()
    {
        foreach (var id in _activeFilterIds.ToArray())
        {
            WfpInterop.FwpmFilterDeleteById0(_engine, id);
        }
        _activeFilterIds.Clear();
    }

    // ---------------- Sync loop ----------------

    /// <summary>
    /// Reload policy if needed; if the policy differs from the last synced
    /// state, rebuild filter set from scratch. Also periodically rescans
    /// running processes so newly-launched matching binaries get covered.
    /// </summary>
    private void SyncFiltersToPolicy()
    {
        PolicyStore.Shared.ReloadIfChanged();
        var counts = PolicyStore.Shared.RuleCounts;

        var now = DateTime.UtcNow;
        // Policy change is detected only through the two rule counts. An edit that swaps one
        // process pattern for another keeps the counts equal, so it is picked up at the next 30 s
        // rescan rather than the next 5 s poll.
        var policyChanged = counts.domains != _lastRuleCounts.domains || counts.procs != _lastRuleCounts.procs;
        var processRescanDue = now - _lastProcessRescan >= ProcessRescanInterval;

        if (!policyChanged && !processRescanDue) return;   // nothing to do this tick.

        var patterns = GetBlockedProcessPatterns();
        // With no patterns, nothing is resolved. Existing filters are dropped, and the state is
        // still recorded so the next tick does not repeat this work.
        if (patterns.Count == 0)
        {
            // No blocks to apply; if previous state had filters, drop them.
            if (_activeFilterIds.Count > 0)
            {
                var removed = _activeFilterIds.Count;
                ClearAllFilters();
                _logger.LogInformation("Policy cleared all block_processes — removed {N} active filters.", removed);
            }
            _lastRuleCounts = counts;
            _lastProcessRescan = now;
            return;
        }

        var pathsToBlock = ResolvePatternsToPaths(patterns);

        // Always rebuild on policy change or rescan so we cleanly converge
        // with the target state.
        ClearAllFilters();

        foreach (var path in pathsToBlock)
        {
            // Each path gets separate v4 and v6 filters, and either can fail on its own. For
            // example, 3 matched paths normally give 6 ids, or 5 if one add fails.
            if (TryAddBlockFilter(path, ipv6: false, out var id4)) _activeFilterIds.Add(id4);
            if (TryAddBlockFilter(path, ipv6: true, out var id6)) _activeFilterIds.Add(id6);
        }

        _logger.LogInformation(
            "WFP filters synced: {Patterns} patterns matched {Paths} processes — {Filters} filters active (v4+v6).",
            patterns.Count, pathsToBlock.Count, _activeFilterIds.Count);
        _lastRuleCounts = counts;
        _lastProcessRescan = now;
    }

    internal static List<string> GetBlockedProcessPatterns()
    {
        var path = PolicyPaths.MachinePolicyPath;
        if (!File.Exists(path)) return Union(new List<string>());
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            if (!doc.RootElement.TryGetProperty("block_processes", out var arr) ||
                arr.ValueKind != JsonValueKind.Array)
                return Union(new List<string>());
            var list = new List<string>(arr.GetArrayLength());
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var s = item.GetString();
                    // Entries are trimmed, and blank or non-string items are dropped.
                    if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim());
                }
            }
            // Quarantine names are merged even when the file is missing, has no usable array or
            // fails to parse (catch below). This keeps quarantined processes blocked through a
            // broken policy file.
            return Union(list);
        }
        catch { return Union(new List<string>()); }
    }

    /// <summary>
    /// Add the in-memory quarantine map's process names to the policy
    /// patterns so both feeds end up in the same kernel filter set.
    /// </summary>
    private static List<string> Union(List<string> fromPolicy)
    {
        var quarantine = QuarantineState.ProcessNames();
        // When nothing is quarantined, the caller's list instance is returned unchanged. Otherwise
        // it is appended to in place.
        if (quarantine.Count == 0) return fromPolicy;
        // Quarantine names already present in the policy, in any letter case, are not added twice.
        var seen = new HashSet<string>(fromPolicy, StringComparer.OrdinalIgnoreCase);
        foreach (var p in quarantine)
            if (!string.IsNullOrWhiteSpace(p) && seen.Add(p)) fromPolicy.Add(p);
        return fromPolicy;
    }

    /// <summary>
    /// Substring-match each running process image path against the patterns.
    /// Returns full image paths whose names contain at least one pattern.
    /// </summary>
    private List<string> ResolvePatternsToPaths(List<string> patterns)
    {
        // Paths are deduplicated ignoring case, so ten running instances of the same executable
        // produce one path and one v4/v6 pair.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Matching is a plain substring test on lowercased text, so a short pattern matches every
        // image path that contains it anywhere, including in a directory name.
        var lowered = patterns.Select(p => p.ToLowerInvariant()).ToArray();

        foreach (var proc in Process.GetProcesses())
        {
            string? image;
            // MainModule throws for protected or inaccessible processes. Those are skipped, so
            // they never receive a filter even when their name matches.
            try { image = proc.MainModule?.FileName; }
            catch { image = null; }      // System / inaccessible processes throw.
            finally { proc.Dispose(); }

            if (string.IsNullOrEmpty(image)) continue;
            var lowerImage = image.ToLowerInvariant();
            if (lowered.Any(p => lowerImage.Contains(p)))
                result.Add(image);
        }
        return result.ToList();
    }

    private bool TryAddBlockFilter(string imagePath, bool ipv6, out ulong filterId)
    {
        filterId = 0;

        // Convert the path to a WFP AppID blob.
        var rc = WfpInterop.FwpmGetAppIdFromFileName0(imagePath, out var blobPtr);
        if (rc != WfpInterop.ERROR_SUCCESS || blobPtr == IntPtr.Zero)
        {
            _logger.LogWarning("FwpmGetAppIdFromFileName0({Path}) failed: {Rc}", imagePath, rc);
            return false;
        }

        try
        {
            var conditionValue = new WfpInterop.FWP_VALUE0
            {
                type = WfpInterop.FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE,
                byteBlob = blobPtr,
            };
            var condition = new WfpInterop.FWPM_FILTER_CONDITION0
            {
                fieldKey = WfpInterop.FWPM_CONDITION_ALE_APP_ID,
                matchType = WfpInterop.FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
                conditionValue = conditionValue,
            };

            // The condition is marshalled into unmanaged memory because FWPM_FILTER0 refers to it
            // by pointer. It is freed only after FwpmFilterAdd0 returns.
            var condBufPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WfpInterop.FWPM_FILTER_CONDITION0>());
            try
            {
                Marshal.StructureToPtr(condition, condBufPtr, false);
                var providerPtr = AllocGuid(ProviderKey);
                try
                {
                    var filter = new WfpInterop.FWPM_FILTER0
                    {
                        filterKey = Guid.NewGuid(),
                        displayData = new WfpInterop.FWPM_DISPLAY_DATA0
                        {
                            name = $"Alrolio block: {Path.GetFileName(imagePath)} ({(ipv6 ? "v6" : "v4")})",
                            description = "Blocks outbound connects from " + imagePath,
                        },
                        flags = 0,
                        providerKey = providerPtr,
                        layerKey = ipv6 ? WfpInterop.FWPM_LAYER_ALE_AUTH_CONNECT_V6 : WfpInterop.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                        subLayerKey = SubLayerKey,
                        weight = new WfpInterop.FWP_VALUE0 { type = WfpInterop.FWP_DATA_TYPE.FWP_EMPTY },
                        numFilterConditions = 1,
                        filterCondition = condBufPtr,
                        action = new WfpInterop.FWPM_ACTION0
                        {
                            type = WfpInterop.FWP_ACTION_BLOCK,
                            filterType = Guid.Empty,
                        },
                    };

                    rc = WfpInterop.FwpmFilterAdd0(_engine, ref filter, IntPtr.Zero, out var id);
                    if (rc != WfpInterop.ERROR_SUCCESS)
                    {
                        _logger.LogWarning("FwpmFilterAdd0({Path}, {Layer}) failed: {Rc}", imagePath, ipv6 ? "v6" : "v4", rc);
                        return false;
                    }
                    filterId = id;
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(providerPtr);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(condBufPtr);
            }
        }
        finally
        {
            // The AppID blob comes from WFP, so it is released with FwpmFreeMemory0 on every exit,
            // including a failed filter add.
            WfpInterop.FwpmFreeMemory0(ref blobPtr);
        }
    }

    private static IntPtr AllocGuid(Guid g)
    {
        // 16 bytes is the size of a GUID. ToByteArray produces the layout the native GUID struct
        // expects.
        var ptr = Marshal.AllocHGlobal(16);
        Marshal.Copy(g.ToByteArray(), 0, ptr, 16);
        return ptr;
    }
}
