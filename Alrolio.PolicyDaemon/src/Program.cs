/*
 * Builds a generic host that runs PolicyDaemonWorker as a hosted service under the Windows service
 * name, then blocks until the host stops. Default log providers are replaced by console, plus
 * Event Log and a rotating file only when running as a service.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.PolicyDaemon;

public static class Program
{
    /// <summary>
    /// Used both as the service name and as the Event Log source.
    /// </summary>
    public const string ServiceName = "GarmeDor";

    public static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(opts =>
        {
            opts.ServiceName = ServiceName;
        });

        builder.Services.AddHostedService<PolicyDaemonWorker>();

        // Logging: Console + Event Log (when running as a Windows service)
        // for centralised diagnosis.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        // Launched from a console, the daemon logs to the console only.
        if (OperatingSystem.IsWindows() &&
            WindowsServiceHelpers.IsWindowsService())
        {
            builder.Logging.AddEventLog(settings =>
            {
                settings.SourceName = ServiceName;
                settings.LogName    = "Application";
                // Keeps Debug lines out of the Event Log even though the global minimum is Debug.
                settings.Filter     = (_, lvl) => lvl >= LogLevel.Information;
            });
            // Rotating file log for the Setup tab's Logs section. The
            // SYSTEM-account daemon's stdout/stderr are otherwise lost.
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Alrolio");
            Directory.CreateDirectory(logDir);
            builder.Logging.AddProvider(new RotatingFileLoggerProvider(
                Path.Combine(logDir, "policy-daemon.log"),
                maxBytes: 8L * 1024L * 1024L,
                minimum: LogLevel.Debug));
        }
        // Debug-level diagnostics so `[connect] api_url` misconfig shows.
        builder.Logging.SetMinimumLevel(LogLevel.Debug);
        // Without these filters, the Debug minimum would let HTTP client internals flood every
        // provider.
        builder.Logging.AddFilter("Microsoft.Extensions.Http", LogLevel.Warning);
        builder.Logging.AddFilter("System.Net.Http", LogLevel.Warning);

        var host = builder.Build();
        // Blocks until shutdown, which cancels the worker's stopping token.
        host.Run();
    }
}
