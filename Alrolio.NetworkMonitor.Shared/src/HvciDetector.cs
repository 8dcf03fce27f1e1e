using System.Management;
using System.Runtime.Versioning;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Detects whether Windows Memory Integrity (HVCI — Virtualization Based Security +
/// Hypervisor-Enforced Code Integrity) is currently enabled.
///
/// HVCI is the security feature that forces every kernel driver to have an Authenticode
/// signature whose root chains to an Attestation-Signing CA (or an EWDK cross-signing CA
/// that Microsoft's CI explicitly allow-lists). WinDivert v2.2.2's signed .sys carries
/// a Driver Cross Signing root rather than an Attestation chain, so HVCI rejects it with
/// STATUS_INVALID_IMAGE_HASH.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HvciDetector
{
    private static readonly object _lock = new();
    private static State? _cached;

    /// <summary>
    /// Detect HVCI status. Cached for the process lifetime — the state is essentially
    /// stable for the lifetime of a boot (the only way to change it is to reboot the
    /// machine, and that doesn't change a running agent's view). If detection fails
    /// (e.g., CIM unavailable on the host), returns HvciEnabled = false with the
    /// failure in Reason — better to attempt L0 and let the driver-load attempt fail than
    /// to false-positive on HVCI and skip L0 unnecessarily.
    /// </summary>
    public static State Detect()
    {
        // Fast path with no lock. A State is immutable once assigned, so a reader that sees a
        // non-null reference gets a complete result.
        if (_cached is { } c) return c;
        lock (_lock)
        {
            // Checked again under the lock so that two threads racing past the fast path run the
            // WMI query only once. A failure result is also cached, so detection is never retried
            // in this process.
            if (_cached is { } c2) return c2;
            _cached = DetectUncached();
            return _cached;
        }
    }

    private static State DetectUncached()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\DeviceGuard",
                "SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard");

            // Only the first row is used, because the return sits inside the loop. If the query
            // yields zero rows, control falls through to the "no rows" result below.
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                int vbsStatus = ToInt(obj["VirtualizationBasedSecurityStatus"]);
                // The array can come back as ushort[] or as some other boxed array type. Elements
                // that ToInt can't read become -1 and are dropped, so they never look like a valid
                // service code.
                ushort[] running = obj["SecurityServicesRunning"] switch
                {
                    ushort[] u => u,
                    Array a => a.OfType<object>().Select(ToInt).Where(v => v >= 0).Select(v => (ushort)v).ToArray(),
                    _ => Array.Empty<ushort>(),
                };

                // SecurityServicesRunning contains service codes:
                //   1 = Credential Guard
                //   2 = HVCI
                // Hvci is the right gate for our purpose — it's the code-integrity policy
                // that gates signed-driver trust. Credential Guard is orthogonal.
                bool vbsRunning = vbsStatus == 2;  // 0=disabled, 1=enabled but not running, 2=running
                bool hvciInRunning = Array.IndexOf(running, (ushort)2) >= 0;
                // HVCI counts only when VBS is actually running (status 2) and code 2 appears in
                // the running list. Code 2 on its own with VBS stopped is treated as off.
                bool hvciActive = vbsRunning && hvciInRunning;

                string reason = hvciActive
                    ? "Memory Integrity (HVCI) is enabled — kernel driver loading is gated to attested signers; WinDivert v2.2.2's signed .sys is rejected."
                    : vbsRunning
                        ? "VBS is running but HVCI is not enabled — L0 should work."
                        : "VBS off — L0 should work.";

                return new State(HvciEnabled: hvciActive, VbsRunning: vbsRunning, Reason: reason);
            }
        }
        catch (Exception ex)
        {
            // Detection failed — assume HVCI off (don't false-positive on L0 skip; let
            // the driver-load attempt either succeed or fail with its own clear error).
            return new State(HvciEnabled: false, VbsRunning: false,
                Reason: $"DeviceGuard WMI unavailable ({ex.GetType().Name}); assuming HVCI off.");
        }

        // This is reached only when the query succeeds but returns nothing. It falls back to the
        // same "assume off" policy as the exception path.
        return new State(HvciEnabled: false, VbsRunning: false,
            Reason: "DeviceGuard returned no rows; assuming HVCI off.");
    }

    /// <summary>
    /// Returns -1 for null or unparseable values. With that value, vbsStatus is never 2 and the
    /// element is filtered out of the running list.
    /// </summary>
    private static int ToInt(object? v) => v switch
    {
        ushort u => u,
        uint u => (int)u,
        int i => i,
        _ => int.TryParse(v?.ToString(), out var i) ? i : -1,
    };

    /// <summary>Detection result. Stable for the process lifetime — see Detect.</summary>
    public sealed record State(bool HvciEnabled, bool VbsRunning, string Reason)
    {
        /// <summary>True when L0 is expected to be blocked on this host (HVCI on).</summary>
        public bool L0Blocked => HvciEnabled;
    }
}
