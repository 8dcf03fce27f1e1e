using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Channels;

namespace Alrolio.NetworkMonitor.Capture;

/// <summary>
/// Background worker that opens a second WinDivert HANDLE in sniff / receive-only mode
/// with an outbound UDP/443 filter, extracts TLS SNI from QUIC Initial packets, and emits
/// a FlowSignal. Skipped when HVCI is enabled.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class QuicSniffWorker : BackgroundService
{
    private const string Filter = "outbound and udp and udp.DstPort == 443";
    private const int BufLen = 65536;

    private readonly ILogger<QuicSniffWorker> _logger;
    private readonly ChannelWriter<FlowSignal> _emit;
    private IntPtr _handle = WinDivertNative.INVALID_HANDLE;

    public QuicSniffWorker(ILogger<QuicSniffWorker> logger, EtwSubscriber etw)
    {
        _logger = logger;
        _emit = etw.ExternalWriter;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var loggerAdapter = new LoggerAdapter(_logger);

        // Pre-flight: HVCI check. Skip if HVCI is on.
        var hvci = Shared.HvciDetector.Detect();
        // Returns before loading WinDivert, so no driver handle is opened on HVCI hosts; flow
        // capture then relies on ETW only.
        if (hvci.L0Blocked)
        {
            _logger.LogInformation(
                "QuicSniffWorker: HVCI is enabled — QUIC SNI extraction unavailable on this host. " +
                "ETW DNS + Schannel still provide TLS SNI for TCP flows. Reason: {Reason}",
                hvci.Reason);
            return;
        }

        try
        {
            WinDivertNative.EnsureLoaded(loggerAdapter);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "WinDivert binaries not available — QUIC SNI extraction disabled. "
                + "Service still ships flow metadata via ETW.");
            return;
        }

        // Sniff and receive-only flags mean packets are copied, not diverted: traffic still flows
        // whether or not this loop keeps up.
        _handle = WinDivertNative.WinDivertOpen(Filter, 0 /* NETWORK */, 512, 5 /* SNIFF | RECV_ONLY */);
        if (_handle == WinDivertNative.INVALID_HANDLE)
        {
            var err = Marshal.GetLastWin32Error();
            _logger.LogWarning(
                "WinDivertOpen (sniff udp:443) failed: Win32 {Err}. Service needs to run elevated "
                + "for QUIC SNI extraction; metadata-only ETW path still works.", err);
            return;
        }

        _logger.LogInformation("QuicSniffWorker: open, filter='{Filter}'", Filter);
        IntPtr buf = Marshal.AllocHGlobal(BufLen);
        try
        {
            // Stopping shuts the handle down, so a Recv waiting while no packet arrives returns.
            using (stoppingToken.Register(() => WinDivertNative.WinDivertShutdown(_handle, 3 /* BOTH */)))
                await RunRecvLoop(buf, stoppingToken);
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
            // Shutdown before close so a Recv still pending on the handle completes with an error
            // and the loop exits.
            if (_handle != WinDivertNative.INVALID_HANDLE)
            {
                WinDivertNative.WinDivertShutdown(_handle, 3 /* BOTH */);
                WinDivertNative.WinDivertClose(_handle);
                _handle = WinDivertNative.INVALID_HANDLE;
            }
            _logger.LogInformation("QuicSniffWorker: closed");
        }
    }

    private async Task RunRecvLoop(IntPtr buf, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            WinDivertNative.Address addr = default;
            uint recvLen = 0;
            bool ok;
            try
            {
                ok = WinDivertNative.WinDivertRecv(_handle, buf, BufLen, out recvLen, ref addr);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "QuicSniffWorker recv threw");
                break;
            }
            // 232 and 995 are the errors seen once the handle is shut down or the wait aborted, so
            // they end the loop; other errors retry after 50 ms.
            if (!ok) { int err = Marshal.GetLastWin32Error(); if (err == 232 || err == 995) break;
                _logger.LogWarning("WinDivertRecv (quic sniff) Win32 {Err}", err);
                await Task.Delay(50, ct).ConfigureAwait(false);
                continue; }

            ProcessPacket(buf, (int)recvLen, addr);

            if (ct.IsCancellationRequested) break;
        }
    }

    private unsafe void ProcessPacket(IntPtr buf, int len, WinDivertNative.Address addr)
    {
        // 28 bytes is the smallest IPv4 header (20) plus a UDP header (8).
        if (len < 28) return;

        byte* b = (byte*)buf;
        int ipVer = (b[0] >> 4) & 0xF;
        // Only IPv4 is parsed; IPv6 QUIC Initials are ignored.
        if (ipVer != 4) return;
        int ipHdrLen = (b[0] & 0xF) * 4;
        // IHL counts 32-bit words, e.g. 0x45 gives 5 × 4 = 20 bytes.
        if (ipHdrLen < 20 || ipHdrLen > len) return;

        // Only accept UDP.
        byte proto = b[9];
        if (proto != 17) return; // not UDP

        uint dstIp = (uint)((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | (b[19]));

        int udpOffset = ipHdrLen;
        if (len - udpOffset < 8) return;
        byte* u = b + udpOffset;
        int udpLen = (u[4] << 8) | u[5];
        // The UDP length field, not the captured length, bounds the payload; a field that overruns
        // the buffer drops the packet.
        if (udpLen < 8 || udpOffset + udpLen > len) return;
        ushort dstPort = (ushort)((u[2] << 8) | u[3]);

        int payloadLen = udpLen - 8;
        // Payloads under 32 bytes are dropped before parsing as too short for a QUIC long header.
        if (payloadLen < 32) return;

        var span = new ReadOnlySpan<byte>(u + 8, payloadLen);
        string? sni = Shared.QuicExtractor.ServerName(span);
        if (string.IsNullOrEmpty(sni)) return;

        // Format dst IP as dotted quad (high byte first).
        string dstIpStr = $"{(byte)(dstIp >> 24)}.{(byte)(dstIp >> 16)}.{(byte)(dstIp >> 8)}.{(byte)dstIp}";

        _logger.LogDebug("QUIC SNI {Sni} → {Ip}:{Port}", sni, dstIpStr, dstPort);

        // Use UtcNow for the wire-facing timestamp; WinDivertAddress timestamp is QPC-relative.
        _emit.TryWrite(new FlowSignal(
            DateTime.UtcNow,
            0,
            FlowSignalKind.QuicSni,
            sni,
            dstIpStr,
            (int)dstPort));
    }
}
