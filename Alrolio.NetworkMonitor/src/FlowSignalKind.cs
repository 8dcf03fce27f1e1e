namespace Alrolio.NetworkMonitor;

/// <summary>Where a <see cref="FlowSignal"/> came from.</summary>
public enum FlowSignalKind
{
    /// <summary>A name the DNS client resolved for a process, one signal per address.</summary>
    DnsResolved,
    /// <summary>The server name of a QUIC Initial, seen on the wire with no process.</summary>
    QuicSni,
    /// <summary>The target name of a TLS client handshake, as Schannel logs it for a process.</summary>
    TlsSni,
}
