namespace Alrolio.NetworkMonitor;

/// <summary>
/// The "etw_udp443_sends" gauge: UDP sends to port 443 (QUIC) the kernel reports, per process and
/// destination, and whether the QUIC block is in force. While it is, sends that still appear mean
/// some client isn't falling back to TCP.
/// </summary>
public static class QuicSuppressionCounters
{
    public sealed record Snapshot(long Sends, bool BlockActive, int DistinctProcesses, int DistinctDestinations,
        IReadOnlyDictionary<string, long> ByProcess);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, long> ByProcess = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Destinations = new(StringComparer.Ordinal);
    private static long _sends;

    public static bool BlockActive { get; set; }

    public static void RecordSend(string process, string destination)
    {
        lock (Gate)
        {
            _sends++;
            ByProcess[process] = ByProcess.GetValueOrDefault(process) + 1;
            Destinations.Add(destination);
        }
    }

    public static Snapshot Read()
    {
        lock (Gate)
            return new Snapshot(_sends, BlockActive, ByProcess.Count, Destinations.Count, new Dictionary<string, long>(ByProcess));
    }
}
