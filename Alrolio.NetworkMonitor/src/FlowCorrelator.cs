using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor;

/// <summary>
/// Turns flow signals into flows to catalogued AI services. A QUIC SNI signal is seen on the wire
/// with no process, so it takes the process from the DNS answer that gave out its address; a
/// signal whose name <see cref="DomainCatalog"/> doesn't know is dropped. The flows are handed on
/// to the <see cref="FlowEmitter"/> through <see cref="Reader"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FlowCorrelator : BackgroundService
{
    public sealed record Flow(DateTime Ts, int Pid, string Process, string Hostname, string Service,
        string? RemoteIp, int? RemotePort, string Kind);

    /// <summary>How long a DNS answer attributes its address to the process that asked.</summary>
    private static readonly TimeSpan AddressTtl = TimeSpan.FromMinutes(10);
    private const int MaxAddresses = 10_000;

    private readonly EtwSubscriber _etw;
    private readonly Dictionary<string, (int Pid, DateTime Seen)> _byAddress = new(StringComparer.Ordinal);
    private readonly Channel<Flow> _flows =
        Channel.CreateBounded<Flow>(new BoundedChannelOptions(10_000) { FullMode = BoundedChannelFullMode.DropOldest });

    public FlowCorrelator(EtwSubscriber etw) => _etw = etw;

    public ChannelReader<Flow> Reader => _flows.Reader;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var signal in _etw.Reader.ReadAllAsync(stoppingToken))
                if (Correlate(signal) is { } flow)
                    _flows.Writer.TryWrite(flow);
        }
        catch (OperationCanceledException) { }
    }

    internal Flow? Correlate(FlowSignal s)
    {
        var pid = s.ProcessId;
        if (s.RemoteIp != null)
        {
            if (s.Kind == FlowSignalKind.DnsResolved && pid != 0)
            {
                if (_byAddress.Count >= MaxAddresses) Prune(s.Timestamp);
                _byAddress[s.RemoteIp] = (pid, s.Timestamp);
            }
            else if (pid == 0 && _byAddress.TryGetValue(s.RemoteIp, out var seen) && s.Timestamp - seen.Seen < AddressTtl)
            {
                pid = seen.Pid;
            }
        }
        if (string.IsNullOrEmpty(s.Hostname) || DomainCatalog.Shared.Match(s.Hostname) is not { } match) return null;
        return new Flow(s.Timestamp, pid, ProcessName(pid), s.Hostname, match.Service, s.RemoteIp, s.RemotePort, s.Kind.ToString());
    }

    private void Prune(DateTime now)
    {
        foreach (var stale in _byAddress.Where(kv => now - kv.Value.Seen >= AddressTtl).Select(kv => kv.Key).ToList())
            _byAddress.Remove(stale);
        if (_byAddress.Count >= MaxAddresses) _byAddress.Clear();
    }

    private static string ProcessName(int pid)
    {
        if (pid == 0) return "";
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.ProcessName;
        }
        catch
        {
            return ""; // the process has gone
        }
    }
}
