using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor.Capture;

/// <summary>
/// Gives the capture pipeline its CA: the identity a prior enrollment persisted, else a fresh
/// enrollment (persisted for the next start). Until one succeeds the CA is self-signed and not
/// enrolled, and enrollment is retried.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EnrollmentWorker : BackgroundService
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    private readonly CaptureState _state;
    private readonly ILogger<EnrollmentWorker> _logger;

    public EnrollmentWorker(CaptureState state, ILogger<EnrollmentWorker> logger)
    {
        _state = state;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var log = new LoggerAdapter(_logger);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (TrustStore.LoadPersistedWithKey(log) is { } persisted)
                {
                    _state.Ca = new AlrolioCA(persisted.intermediate, persisted.root, IsEnrolled: true);
                    return;
                }
                var (apiKey, apiUrl) = AlrolioConfig.ResolveConnectCredentials();
                if (await DeviceEnrollment.EnrollAsync(apiUrl, apiKey, log, stoppingToken) is { } enrolled)
                {
                    TrustStore.Persist(enrolled, importRootToDevTrust: false, log);
                    _state.Ca = new AlrolioCA(enrolled.Intermediate, enrolled.Root, IsEnrolled: true);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Logged and retried: the self-signed CA serves until an enrollment succeeds.
                log.Error($"enrollment: {ex.GetType().Name}: {ex.Message}");
            }
            if (_state.Ca is null)
            {
                _state.Ca = AlrolioCA.SelfSigned();
                log.Notice("capture CA: self-signed until the device enrolls");
            }
            try { await Task.Delay(RetryInterval, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }
}
