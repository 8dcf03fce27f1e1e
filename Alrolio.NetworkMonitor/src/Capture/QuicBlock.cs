using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Alrolio.NetworkMonitor.Capture;

/// <summary>
/// Windows-native QUIC suppression: a Windows Firewall outbound BLOCK of UDP/443 (netsh
/// advfirewall). Browsers fall back to TCP+TLS — which the channel captures via
/// Schannel/SNI.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class QuicBlock
{
    internal const string RuleName = "Alrolio Capture - Block QUIC (UDP 443)";

    public static void Enable(ILogger logger)
    {
        // Deleting first keeps Enable idempotent: repeated calls leave exactly one rule with this
        // name instead of stacking duplicates.
        Netsh($"advfirewall firewall delete rule name=\"{RuleName}\"", logger, ignoreFail: true);
        // BlockActive stays unchanged when the add fails, so a failed Enable never reports an
        // active block.
        if (Netsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=out action=block protocol=UDP remoteport=443", logger))
        {
            // Mark the block active only after the rule actually landed.
            QuicSuppressionCounters.BlockActive = true;
            logger.LogInformation("QuicBlock: UDP/443 blocked — QUIC clients fall back to TCP (capturable).");
        }
    }

    public static void Disable(ILogger logger)
    {
        // BlockActive is cleared even if delete fails, e.g. when no rule existed.
        Netsh($"advfirewall firewall delete rule name=\"{RuleName}\"", logger, ignoreFail: true);
        QuicSuppressionCounters.BlockActive = false;
        logger.LogInformation("QuicBlock: UDP/443 block removed.");
    }

    // Run netsh; returns whether it exited 0. Callers that depend on the rule
    // landing (Enable → BlockActive) check the result; cleanup passes ignoreFail.
    private static bool Netsh(string args, ILogger logger, bool ignoreFail = false)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true,
                                                            RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // A netsh that hangs past 8 s is killed and counted as failure so the caller never
            // blocks indefinitely.
            if (!p.WaitForExit(8000)) { try { p.Kill(); } catch { /* ignore */ } return false; }
            if (p.ExitCode != 0 && !ignoreFail)
                logger.LogWarning("QuicBlock: netsh {Args} exited {Code}", args, p.ExitCode);
            // ExitCode is read only after a confirmed exit; any exception returns false, logged
            // unless ignoreFail.
            return p.ExitCode == 0;
        }
        catch (Exception ex) { if (!ignoreFail) logger.LogWarning(ex, "QuicBlock: netsh failed"); return false; }
    }
}
