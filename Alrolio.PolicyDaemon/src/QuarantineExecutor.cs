using System.Diagnostics;
using System.Net;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.PolicyDaemon;

/// <summary>
/// The AI-endpoint quarantine mechanism for the Windows Policy Daemon. The
/// state lives in Alrolio.NetworkMonitor.Shared.QuarantineState. The latch is
/// delivered by the daemon's /api/status-update-2/ poll, and remote commands
/// are pulled from the endpoint commands queue. Engage/Release log when they act.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class QuarantineExecutor
{
    // Default offender when the server's latch names no processes.
    private static readonly string[] DefaultProcesses = ["claude"];
    private const string CommandsPath = "/api/alrolio/v1/endpoint/commands/";

    private readonly ILogger _logger;
    private readonly HttpClient _http;

    public QuarantineExecutor(ILogger logger, HttpClient http)
    {
        _logger = logger;
        _http = http;
    }

    /// <summary>
    /// Apply the server's quarantine latch from the /api/status-update-2/
    /// response. Root may be the whole response (response.quarantine) or the
    /// inner envelope (response.effective.quarantine). A latch that is missing
    /// or not active releases; an active latch engages for its process_names,
    /// or for the default offender when none are named.
    /// </summary>
    public void ApplyLatch(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return;

        JsonElement q;
        var found = root.TryGetProperty("quarantine", out q);
        // The top-level "quarantine" wins; "effective.quarantine" is consulted only when the top
        // level has no such property at all.
        if (!found &&
            root.TryGetProperty("effective", out var effective) &&
            effective.ValueKind == JsonValueKind.Object)
        {
            found = effective.TryGetProperty("quarantine", out q);
        }
        // A missing latch, a non-object value, or "active" being anything but JSON true (including
        // false, null or the string "true") all count as release.
        if (!found || q.ValueKind != JsonValueKind.Object ||
            !q.TryGetProperty("active", out var active) ||
            active.ValueKind != JsonValueKind.True)
        {
            Release();
            return;
        }

        var processes = new List<string>();
        if (q.TryGetProperty("process_names", out var proc) &&
            proc.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in proc.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.String) continue;
                var n = p.GetString()?.Trim();
                if (!string.IsNullOrEmpty(n)) processes.Add(n);
            }
        }
        // Blank or non-string entries are dropped first, so an array of only blanks also falls
        // back to the default offender.
        if (processes.Count == 0) processes.AddRange(DefaultProcesses);

        var reason = q.TryGetProperty("reason", out var rs)
                     && rs.ValueKind == JsonValueKind.String
            ? rs.GetString() ?? ""
            : "";
        Engage(processes, reason);
    }

    /// <summary>
    /// Latch on: the quarantine state is written and the named offenders
    /// killed. Nothing is done when the same latch is already active.
    /// </summary>
    public bool Engage(IReadOnlyList<string> processes, string reason)
    {
        var (wasActive, wasProcesses) = QuarantineState.ReadUncached();
        // Comparison is ordinal and order-sensitive, so the same names in a different order count
        // as a new latch and are written and killed again. While the latch holds, repeated polls
        // skip both the write and the kills.
        if (wasActive && wasProcesses.SequenceEqual(processes))
            return true;

        // The state is written before any process is killed, so a failed write kills nothing and
        // returns false, which the command path acks as "failed".
        if (!QuarantineState.Write(true, processes, reason))
        {
            _logger.LogError(
                "quarantine ENGAGE FAILED (could not write {Path}) for {Procs}",
                QuarantineState.StatePath, string.Join(",", processes));
            return false;
        }

        _logger.LogWarning("quarantine ENGAGED for {Procs}: {Reason}",
            string.Join(",", processes), reason);

        // Kills run only after a successful write, and only on a change of latch; a relaunched
        // offender is not killed again until the latch changes.
        foreach (var name in processes)
            KillProcess(name);
        return true;
    }

    /// <summary>Latch off: clears the quarantine state if it was active.</summary>
    public void Release()
    {
        // Reads state uncached so that a release with nothing active writes nothing and logs
        // nothing.
        var (wasActive, _) = QuarantineState.ReadUncached();
        if (!wasActive) return;
        if (QuarantineState.Write(false, Array.Empty<string>(), ""))
            _logger.LogInformation("quarantine RELEASED");
        else
            _logger.LogError("quarantine release failed to write {Path}", QuarantineState.StatePath);
    }

    private void KillProcess(string name)
    {
        // Process.GetProcessesByName takes names without the extension, so "claude.exe" becomes
        // "claude". The match is case-insensitive.
        var id = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^4]
            : name;
        Process[] found;
        try
        {
            found = Process.GetProcessesByName(id);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("kill {Name}: {Err}", name, ex.Message);
            return;
        }
        foreach (var p in found)
        {
            // Killing the whole tree also ends child processes started by the offender. A process
            // that has already exited or is access-denied is logged at debug level and the loop
            // continues.
            try { p.Kill(entireProcessTree: true); }
            catch (Exception ex) { _logger.LogDebug("kill {Name}: {Err}", name, ex.Message); }
            finally { p.Dispose(); }
        }
    }

    /// <summary>
    /// Remote quarantine commands: each check-in pulls the queue at
    /// GET /api/alrolio/v1/endpoint/commands/ (?device={hardware_uuid},
    /// X-Wax-Key; returns {"commands":[...]}, each with id, command,
    /// args.process_name and reason) and acks each quarantine_device command
    /// with PATCH /api/alrolio/v1/endpoint/commands/ {"id","status":"done|failed"}
    /// — done only when the local latch landed, like the status-update-2 latch
    /// path. Failures are logged, never fatal.
    /// </summary>
    public async Task PollCommandsAsync(
        string apiUrl, string apiKey, string hardwareUuid, CancellationToken ct)
    {
        // Without a device id the queue cannot be addressed, so polling is skipped.
        if (string.IsNullOrEmpty(hardwareUuid)) return;
        var baseUrl = apiUrl.TrimEnd('/');
        var endpoint = baseUrl + CommandsPath + "?device=" + Uri.EscapeDataString(hardwareUuid);

        // GET pending commands.
        byte[] body;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, endpoint);
            req.Headers.Add("X-Wax-Key", apiKey);
            req.Headers.Accept.ParseAdd("application/json");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 20-second limit applies to the send and the body read together; the caller's
            // token can still cancel sooner.
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            using var resp = await _http.SendAsync(req, cts.Token);
            // Only 200 is accepted; any other status, including 204, ends the poll silently.
            if (resp.StatusCode != HttpStatusCode.OK) return;
            body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("command poll: {Err}", ex.Message);
            return;
        }
        // An empty body means nothing is queued and is not treated as a parse error.
        if (body.Length == 0) return;

        // (id, process_name, reason) for quarantine_device only; anything else
        // is ignored and not acknowledged.
        var cmds = new List<(string Id, string Process, string Reason)>();
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A malformed document drops the whole batch, so no command in it is engaged or acked.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            if (!doc.RootElement.TryGetProperty("commands", out var arr) ||
                arr.ValueKind != JsonValueKind.Array) return;
            foreach (var raw in arr.EnumerateArray())
            {
                if (raw.ValueKind != JsonValueKind.Object) continue;
                if (!raw.TryGetProperty("command", out var cmdEl) ||
                    cmdEl.ValueKind != JsonValueKind.String) continue;
                var cmd = cmdEl.GetString()!;
                // Other command types are not acked, so they stay queued on the server.
                if (cmd != "quarantine_device") continue;
                if (!raw.TryGetProperty("id", out var idEl) ||
                    idEl.ValueKind != JsonValueKind.String) continue;
                var id = idEl.GetString();
                if (string.IsNullOrEmpty(id)) continue;
                // When args.process_name is missing, non-string or blank, the command targets the
                // default offender.
                var process = DefaultProcesses[0];
                if (raw.TryGetProperty("args", out var args) &&
                    args.ValueKind == JsonValueKind.Object &&
                    args.TryGetProperty("process_name", out var pn) &&
                    pn.ValueKind == JsonValueKind.String)
                {
                    var p = pn.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(p)) process = p;
                }
                string reason;
                if (!raw.TryGetProperty("reason", out var reasonEl) ||
                    reasonEl.ValueKind != JsonValueKind.String)
                {
                    reason = "";
                }
                else
                {
                    reason = reasonEl.GetString() ?? "";
                }
                cmds.Add((id, process, reason));
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug("command parse: {Err}", ex.Message);
            return;
        }

        foreach (var (id, process, reason) in cmds)
        {
            // Ack "done" only when the latch actually landed locally — the
            // same bar as the status-update-2 quarantine path.
            var contained = Engage(new[] { process }, reason);
            // The caller's token is passed through, so cancelling during the loop can leave later
            // commands unacked.
            await AckAsync(id, baseUrl, apiKey, ct, contained);
        }
    }

    private async Task AckAsync(string commandId, string baseUrl, string apiKey,
                                CancellationToken ct, bool contained)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Patch, baseUrl + CommandsPath)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        id = commandId,
                        status = contained ? "done" : "failed",
                        endpoint = new
                        {
                            os = "Windows",
                            isolated = contained
                        },
                        error_msg = contained
                            ? ""
                            : "could not write the quarantine latch at "
                              + QuarantineState.StatePath
                    }),
                    Encoding.UTF8, "application/json")
            };
            req.Headers.Add("X-Wax-Key", apiKey);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            // A non-success ack is only logged as a warning and is not retried.
            using var resp = await _http.SendAsync(req, cts.Token);
            if (!resp.IsSuccessStatusCode)
                _logger.LogWarning("command ack {Id}: HTTP {Status}", commandId, (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("command ack {Id}: {Err}", commandId, ex.Message);
        }
    }
}
