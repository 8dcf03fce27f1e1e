using Microsoft.Extensions.Logging;

namespace Alrolio.NetworkMonitor.Capture;

/// <summary>
/// Bridges Microsoft.Extensions.Logging to the ILog interface consumed by
/// Capture classes. Avoids giving Capture a direct dependency on a specific
/// logging framework.
/// </summary>
public sealed class LoggerAdapter : ILog
{
    private readonly ILogger _logger;
    public LoggerAdapter(ILogger logger) { _logger = logger; }

    /// <summary>
    /// Message passes as a template argument, so braces in capture text are not parsed as
    /// placeholders.
    /// </summary>
    public void Notice(string m) => _logger.LogInformation("{Message}", m);
    /// <summary>
    /// Capture errors are logged as warnings, not errors.
    /// </summary>
    public void Error(string m)  => _logger.LogWarning("{Message}", m);
}
