using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor;

/// <summary>
/// Drains the correlator's flows in batches (up to <see cref="MaxBatch"/>, or what came within
/// <see cref="BatchWindow"/> of the first) and POSTs each batch to the capture queue-drain path,
/// authenticated with X-Wax-Key; every upload is recorded in the flow-uploader activity log.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FlowEmitter : BackgroundService
{
    internal const string IngestPath = "/api/ingest/capture";
    private const int MaxBatch = 200;
    private static readonly TimeSpan BatchWindow = TimeSpan.FromSeconds(5);
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly FlowCorrelator _correlator;
    private readonly HttpClient _http;
    private readonly ILogger<FlowEmitter> _logger;

    public FlowEmitter(FlowCorrelator correlator, IHttpClientFactory httpFactory, ILogger<FlowEmitter> logger)
    {
        _correlator = correlator;
        _logger = logger;
        _http = httpFactory.CreateClient(nameof(FlowEmitter));
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var reader = _correlator.Reader;
        try
        {
            while (await reader.WaitToReadAsync(stoppingToken))
            {
                await Task.Delay(BatchWindow, stoppingToken);
                var batch = new List<FlowCorrelator.Flow>();
                while (batch.Count < MaxBatch && reader.TryRead(out var flow)) batch.Add(flow);
                await UploadAsync(batch, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>POSTs one batch; the HTTP status, or 0 when nothing could be sent.</summary>
    internal async Task<int> UploadAsync(IReadOnlyList<FlowCorrelator.Flow> batch, CancellationToken ct)
    {
        // Credentials as every connect-time path takes them.
        var (key, apiUrl) = AlrolioConfig.ResolveConnectCredentials();
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(apiUrl))
        {
            _logger.LogDebug("flows: {Count} dropped — no api_url/api_key yet", batch.Count);
            return 0;
        }
        var url = apiUrl.TrimEnd('/') + IngestPath;
        var body = new Dictionary<string, object?>
        {
            ["device"] = Capture.SpoolUploadWorker.Device(),
            ["flows"] = batch,
        };
        var sw = Stopwatch.StartNew();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json"),
            };
            req.Headers.Add("X-Wax-Key", key);
            using var resp = await _http.SendAsync(req, ct);
            FlowUploaderActivityLog.Record("POST", url, (int)resp.StatusCode, sw.ElapsedMilliseconds, batch.Count,
                resp.IsSuccessStatusCode ? null : "HTTP " + (int)resp.StatusCode);
            return (int)resp.StatusCode;
        }
        catch (Exception ex)
        {
            // Any failure to send drops the batch; the worker goes on with the next one.
            FlowUploaderActivityLog.Record("POST", url, 0, sw.ElapsedMilliseconds, batch.Count, ex.Message);
            _logger.LogWarning("flows: upload of {Count} failed: {Msg}", batch.Count, ex.Message);
            return 0;
        }
    }
}
