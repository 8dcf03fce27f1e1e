using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor.Capture;

/// <summary>
/// The named-pipe proxy between user-side clients and the service. A client writes one JSON line per
/// request and reads one line back:
///   {"type":"capture","capture":{...}} — forwarded to the captures intake; one that can't be sent,
///     or a browser capture while those are held, goes to the capture spool instead;
///   {"type":"scan","path":"...","types":[...]} — the Files-tab scan: FileScan's verdict for the
///     file, cached by its SHA-256 in the file-verdict registry.
/// Each tick it also applies the capture policy: QUIC blocked and the capture heartbeat beating
/// while capture is enabled, neither while it isn't.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CaptureWorker : BackgroundService
{
    public const string PipeName = "alrolio-capture";
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly ILogger<CaptureWorker> _logger;
    private bool? _captureEnabled;

    public CaptureWorker(IHttpClientFactory httpFactory, ILogger<CaptureWorker> logger)
    {
        _logger = logger;
        _http = httpFactory.CreateClient(nameof(CaptureWorker));
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(ServeAsync(stoppingToken), TickAsync(stoppingToken));

    private async Task TickAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var enabled = AlrolioConfig.ResolveCapturePolicy().Enabled;
            // The firewall rule changes only when the policy does; the heartbeat follows every tick.
            if (enabled != _captureEnabled)
            {
                if (enabled) QuicBlock.Enable(_logger);
                else QuicBlock.Disable(_logger);
                _captureEnabled = enabled;
            }
            if (enabled) CaptureHeartbeat.Beat();
            else CaptureHeartbeat.Clear();
            try { await Task.Delay(Tick, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task ServeAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var server = CreatePipe();
            try
            {
                await server.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                await server.DisposeAsync();
                return;
            }
            _ = Task.Run(() => ConverseAsync(server, ct), CancellationToken.None);
        }
    }

    /// <summary>The service runs as SYSTEM; signed-in users must be able to write requests to it.</summary>
    private static NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task ConverseAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe);
                await using var writer = new StreamWriter(pipe) { AutoFlush = true };
                while (await reader.ReadLineAsync(ct) is { } line)
                    await writer.WriteLineAsync((await AnswerAsync(line, ct)).ToJsonString());
            }
            catch
            {
                // The client went away, or the service is stopping.
            }
        }
    }

    internal async Task<JsonObject> AnswerAsync(string line, CancellationToken ct)
    {
        JsonObject? req;
        try { req = JsonNode.Parse(line) as JsonObject; }
        catch (JsonException) { req = null; }
        var type = req?["type"] is JsonValue t && t.TryGetValue<string>(out var s) ? s : "";
        return type switch
        {
            "capture" when req!["capture"] is JsonObject capture => await ForwardAsync(capture, ct),
            "scan" when req!["path"] is JsonValue p && p.TryGetValue<string>(out var path) => Scan(path, req["types"] as JsonArray),
            _ => new JsonObject { ["ok"] = false, ["error"] = "expected a capture or a scan request" },
        };
    }

    private async Task<JsonObject> ForwardAsync(JsonObject capture, CancellationToken ct)
    {
        string status;
        if (SpoolUploadWorker.IsBrowserCapture(capture) && !SpoolUploadWorker.BrowserCaptureUploadAllowed())
        {
            status = "held";
        }
        else
        {
            var (key, apiUrl) = AlrolioConfig.ResolveConnectCredentials();
            var code = string.IsNullOrEmpty(key) || string.IsNullOrEmpty(apiUrl)
                ? 0 : await SpoolUploadWorker.PostCaptureAsync(_http, key, apiUrl, capture, ct);
            status = code is >= 200 and < 300 ? "sent" : "spooled";
        }
        if (status != "sent")
        {
            var dir = UserWritableLayout.ResolveWritable("capture-spool", m => _logger.LogWarning("{Message}", m));
            Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}.json"), capture.ToJsonString(), ct);
        }
        return new JsonObject { ["ok"] = true, ["status"] = status };
    }

    private static JsonObject Scan(string path, JsonArray? types)
    {
        string hash;
        try
        {
            using var f = File.OpenRead(path);
            hash = Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            // The file can't be read: the client gets the reason.
            return new JsonObject { ["ok"] = false, ["error"] = ex.Message };
        }
        var cached = FileVerdictRegistry.Get(hash);
        var entry = cached;
        if (entry is null)
        {
            var selected = new HashSet<string>(types?.Select(t => t?.ToString() ?? "") ?? [], StringComparer.Ordinal);
            var r = FileScan.Scan(path, selected);
            entry = new FileVerdictRegistry.Entry(hash, r.Verdict.ToString().ToLowerInvariant(), r.Types, r.Reason,
                Path.GetFileName(path), r.BytesScanned, r.Extractor, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            FileVerdictRegistry.Put(entry);
        }
        return new JsonObject
        {
            ["ok"] = true,
            ["verdict"] = entry.Verdict,
            ["types"] = new JsonArray(entry.Types.Select(t => (JsonNode)t).ToArray()),
            ["reason"] = entry.Reason,
            ["sha256"] = hash,
            ["cached"] = cached is not null,
        };
    }
}
