using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor.Capture;

/// Periodically inventories locally-installed third-party AI apps and reports
/// them to the Alrolio dashboard.
///
/// Runs once shortly after startup and then every <see cref="ScanInterval"/>.
[SupportedOSPlatform("windows")]
public sealed class AppDiscoveryWorker : BackgroundService
{
    // Refresh cadence. Re-inventory happens this often.
    private static readonly TimeSpan ScanInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Delays the first scan after service start.
    /// </summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);

    // Second scan lands shortly after the first so `scanned_at` keeps changing.
    private static readonly TimeSpan SecondScanDelay = TimeSpan.FromMinutes(15);

    // A scan cycle that wedges inside a synchronous call stops the whole loop at the
    // cycle's first await while the service still logs "running".
    // If a cycle outlives the watchdog we abandon it (its task keeps draining on the
    // thread pool), log loudly, and schedule the next cycle — never a silent stall.
    private static readonly TimeSpan CycleWatchdog = TimeSpan.FromMinutes(10);

    private readonly ILogger<AppDiscoveryWorker> _logger;

    public AppDiscoveryWorker(ILogger<AppDiscoveryWorker> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(InitialDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var log = new LoggerAdapter(_logger);
        // Selects SecondScanDelay instead of ScanInterval for the wait after the first cycle only.
        var first = true;
        var cycle = 0;
        // At most ONE scan runs at a time. .NET async does not free a thread that is
        // wedged inside a synchronous native call, so a wedged cycle simply occupies
        // its single abandoned slot, and the next cycle is *skipped* while it runs —
        // pool damage stays constant instead of growing every cycle.
        Task? inFlight = null;

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                cycle++;
                // A task from an earlier cycle that is still running means the watchdog already
                // abandoned it; starting another would only add a second stuck thread.
                if (inFlight is { IsCompleted: false })
                {
                    // Previous cycle never finished inside prior watchdogs — it is
                    // wedged inside a synchronous native call. .NET async does NOT free
                    // a thread stuck in native code, so never stack a second scan onto
                    // the wedged one: skip until it unwedges.
                    _logger.LogError(
                        "app-discovery: cycle {Cycle} skipped — the previous cycle is still running "
                        + "after {Interval}; the scan is wedged inside a synchronous call. "
                        + "The device inventory is STALE until the service restarts.",
                        cycle, first ? SecondScanDelay : ScanInterval);
                }
                else
                {
                _logger.LogInformation("app-discovery: cycle {Cycle} starting", cycle);
                var started = DateTime.UtcNow;
                // Scan off the host's base execution context, on a thread-pool task
                // the watchdog below can abandon.
                inFlight = Task.Run(
                    () => ScanAndPost(log, stoppingToken), CancellationToken.None);
                // If stoppingToken fires, the delay completes as cancelled and wins, which falls
                // through to the stop check rather than throwing here.
                var winner = await Task.WhenAny(inFlight, Task.Delay(CycleWatchdog, stoppingToken));
                if (winner == inFlight)
                {
                    try
                    {
                        // The scan has already finished here; awaiting it only surfaces its
                        // exception or result.
                        await inFlight;
                        // Clearing inFlight lets the next cycle start; it is kept only when the
                        // watchdog abandons the scan.
                        inFlight = null;
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception e)
                    {
                        inFlight = null;
                        _logger.LogError(e, "app-discovery: cycle {Cycle} failed", cycle);
                    }
                }
                else if (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(
                        "app-discovery: cycle {Cycle} did not finish within {Watchdog} (started {Started:O}); "
                        + "abandoning it. The inventory is not updated this cycle.",
                        cycle, CycleWatchdog, started);
                }
                }

                try
                {
                    // Cancellation here is the normal shutdown path and returns without error
                    // logging.
                    await Task.Delay(first ? SecondScanDelay : ScanInterval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                first = false;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "app-discovery: loop exited unexpectedly after cycle {Cycle}; inventory will not refresh", cycle);
            // Rethrowing lets the host treat the background service as faulted instead of ending
            // silently.
            throw;
        }
        finally
        {
            // Reaching finally without a stop request means the loop ended on its own, which the
            // inventory schedule never expects.
            if (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError("app-discovery: loop ended without a stop request after cycle {Cycle}", cycle);
            }
        }
    }

    private static async Task ScanAndPost(LoggerAdapter log, CancellationToken ct)
    {
        // Missing credentials end the cycle before any network call, so an unconnected device
        // never contacts the dashboard.
        var (apiKey, apiUrl) = AlrolioConfig.ResolveConnectCredentials();
        if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(apiUrl))
        {
            // Standalone / not connected — nothing to report to.
            return;
        }

        // Governed-domain catalog first, so it is fresh by the time any tray
        // classifies this cycle's activity.
        await SyncDomainCatalog(apiUrl, apiKey, log, ct);

        var catalog = await AppScanner.FetchCatalogAsync(apiUrl, apiKey, log, ct);
        var apps = AppScanner.Scan(catalog, log);
        // An empty app list is not posted, so the dashboard keeps the last reported inventory.
        if (apps.Count > 0)
        {
            await AppScanner.PostAsync(apiUrl, apiKey, apps, log, ct);
        }

        // MCP server config scan. Ride-along on this cycle — no new
        // worker/interval; runs after the app scan, whether or not any apps were found.
        try
        {
            // Errors in the MCP scan are caught separately so they do not mark the whole cycle
            // failed after the app inventory already posted.
            var mcpServers = McpConfigScanner.Scan(log);
            await McpConfigScanner.PostAsync(apiUrl, apiKey, mcpServers, log, ct);
        }
        catch (Exception ex)
        {
            log.Notice($"mcp-scan: {ex.Message}");
        }
    }

    /// <summary>
    /// Syncs the Alrolio-hosted GOVERNED DOMAIN CATALOG to the machine policy dir
    /// (<c>catalog.json</c>) for the tray's domain + browser-extension enforcement.
    /// Platform-bundled shared data (not the merged per-org policy), so it rides this
    /// endpoint-key channel on its own the way the AppProfile catalog does.
    ///
    /// ROBUSTNESS: fetch + check the entry list is non-empty
    /// BEFORE overwriting so a bad fetch can't truncate the enforced list; only replace
    /// on a good fetch; keep the existing catalog on failure.
    /// </summary>
    private static async Task SyncDomainCatalog(string apiUrl, string apiKey, LoggerAdapter log, CancellationToken ct)
    {
        try
        {
            // A new client per call with a 30-second timeout bounds each fetch independently of
            // the cycle watchdog.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var req = new HttpRequestMessage(
                HttpMethod.Get,
                apiUrl.TrimEnd('/') + "/api/alrolio/v1/endpoint/catalog/");
            req.Headers.Add("X-Wax-Key", apiKey);

            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                log.Notice($"domain-catalog: fetch returned {(int)resp.StatusCode}");
                return;
            }

            // The raw bytes are both validated and written, so the file on disk is exactly the
            // response that passed the shape check.
            var json = await resp.Content.ReadAsByteArrayAsync(ct);
            using var doc = JsonDocument.Parse(json);
            // A root without an "entries" array, or with zero entries, counts as bad; invalid JSON
            // throws and lands in the catch, which also keeps the existing file.
            if (!doc.RootElement.TryGetProperty("entries", out var entries) ||
                entries.ValueKind != JsonValueKind.Array ||
                entries.GetArrayLength() == 0)
            {
                log.Notice("domain-catalog: bad/empty shape — keeping existing");
                return; // never replace with an empty/garbled catalog
            }

            // The policy directory may not exist yet on a fresh install, and CreateDirectory does
            // nothing when it does.
            Directory.CreateDirectory(PolicyPaths.MachinePolicyDir);
            PolicyDirSecurity.WriteProtected(
                PolicyPaths.MachineCatalogPath,
                json,
                m => log.Notice(m));
            log.Notice($"domain-catalog: wrote catalog.json ({json.Length}B)");
        }
        catch (Exception e)
        {
            log.Notice($"domain-catalog: {e.Message}");
        }
    }
}
