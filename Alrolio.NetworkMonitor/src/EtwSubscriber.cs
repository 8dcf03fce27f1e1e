using System.Net;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alrolio.NetworkMonitor;

/// <summary>
/// The flow-signal source: a real-time ETW session on the DNS client provider, whose completed
/// queries become <see cref="FlowSignal"/>s (the name, the process that asked, one per address),
/// on Schannel, whose completed client handshakes give a TLS target name for the process, and on
/// kernel UDP sends, whose sends to port 443 feed <see cref="QuicSuppressionCounters"/>.
/// It owns the signal channel; <see cref="ExternalWriter"/> lets other sources (the QUIC sniffer)
/// add theirs, and the <see cref="FlowCorrelator"/> reads it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EtwSubscriber : BackgroundService
{
    private const string SessionName = "RalneLor-Flows";
    private const string DnsClientProvider = "Microsoft-Windows-DNS-Client";
    private const int DnsQueryCompleted = 3008;
    private static readonly Guid SchannelProvider = new("1f678132-5938-4686-9fdc-c8ff68f15c85");
    private const int HandshakeCompleted = 36880;

    private readonly ILogger<EtwSubscriber> _logger;
    private readonly Channel<FlowSignal> _signals =
        Channel.CreateBounded<FlowSignal>(new BoundedChannelOptions(10_000) { FullMode = BoundedChannelFullMode.DropOldest });

    public EtwSubscriber(ILogger<EtwSubscriber> logger) => _logger = logger;

    public ChannelWriter<FlowSignal> ExternalWriter => _signals.Writer;
    public ChannelReader<FlowSignal> Reader => _signals.Reader;

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Run(() =>
    {
        try
        {
            using var session = new TraceEventSession(SessionName) { StopOnDispose = true };
            using var stop = stoppingToken.Register(() => session.Dispose());
            // The kernel provider goes first on a session that combines both.
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
            session.EnableProvider(DnsClientProvider);
            session.EnableProvider(SchannelProvider);
            session.Source.Kernel.UdpIpSend += d => OnUdpSend(d.ProcessName, d.dport, d.daddr);
            session.Source.Kernel.UdpIpSendIPV6 += d => OnUdpSend(d.ProcessName, d.dport, d.daddr);
            session.Source.Dynamic.All += OnEvent;
            _logger.LogInformation("ETW session {Session} started (DNS client + Schannel + kernel UDP).", SessionName);
            session.Source.Process();
        }
        catch (Exception ex)
        {
            // The monitor goes on without flow signals; a stop ends the session quietly.
            if (!stoppingToken.IsCancellationRequested)
                _logger.LogError(ex, "ETW session failed — no DNS or TLS flow signals or UDP/443 counts this run.");
        }
    }, CancellationToken.None);

    private static void OnUdpSend(string process, int port, IPAddress destination)
    {
        if (port == 443) QuicSuppressionCounters.RecordSend(process, destination.ToString());
    }

    private void OnEvent(TraceEvent e)
    {
        if (e.ProviderGuid == SchannelProvider && (int)e.ID == HandshakeCompleted)
        {
            if (TlsSignal(e.TimeStamp.ToUniversalTime(), e.ProcessID,
                    e.PayloadByName("Type") as string, e.PayloadByName("TargetName") as string) is { } tls)
                _signals.Writer.TryWrite(tls);
            return;
        }
        if (e.ProviderName != DnsClientProvider || (int)e.ID != DnsQueryCompleted) return;
        foreach (var signal in DnsSignals(e.TimeStamp.ToUniversalTime(), e.ProcessID,
                     e.PayloadByName("QueryName") as string, e.PayloadByName("QueryResults") as string))
            _signals.Writer.TryWrite(signal);
    }

    /// <summary>One signal per address in a query's results ("::ffff:1.2.3.4;1.2.3.4;type: 5 name;").</summary>
    internal static IEnumerable<FlowSignal> DnsSignals(DateTime ts, int pid, string? name, string? results)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(results)) yield break;
        foreach (var part in results.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var text = part.StartsWith("::ffff:", StringComparison.OrdinalIgnoreCase) ? part[7..] : part;
            if (IPAddress.TryParse(text, out var ip))
                yield return new FlowSignal(ts, pid, FlowSignalKind.DnsResolved, name.TrimEnd('.'), ip.ToString(), null);
        }
    }

    /// <summary>The server a completed client handshake reached, by its target name; a server-side handshake gives none.</summary>
    internal static FlowSignal? TlsSignal(DateTime ts, int pid, string? type, string? targetName)
    {
        if (!string.Equals(type, "client", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(targetName)) return null;
        return new FlowSignal(ts, pid, FlowSignalKind.TlsSni, targetName.Trim().TrimEnd('.'), null, null);
    }
}
