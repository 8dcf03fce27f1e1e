namespace Alrolio.NetworkMonitor;

/// <summary>
/// One process-flow event.
/// </summary>
public sealed record FlowSignal(
    DateTime Timestamp,
    int ProcessId,
    FlowSignalKind Kind,
    string? Hostname,
    string? RemoteIp,
    int? RemotePort);
