using Microsoft.Win32;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor;

/// <summary>
/// Which catalog domains DNS-over-HTTPS can take out of flow capture: a browser or the OS that
/// resolves over DoH never reaches the DNS client ETW provider, so a flow to such a domain can't be
/// attributed — unless the capture proxy intercepts that host anyway.
/// </summary>
public static class DohPolicy
{
    public enum Verdict { Captured, CaptureDegraded }

    /// <summary>One row per domain; DoH is possible when any source's mode isn't "off".</summary>
    public static List<(string Domain, Verdict Verdict)> Rows(IReadOnlyDictionary<string, string> modes,
        IEnumerable<string> domains, IReadOnlyCollection<string> interceptHosts)
    {
        var dohPossible = modes.Values.Any(m => !m.Equals("off", StringComparison.OrdinalIgnoreCase));
        return domains.Order(StringComparer.Ordinal).Select(d =>
            (d, dohPossible && !interceptHosts.Any(h => h.Equals(d, StringComparison.OrdinalIgnoreCase))
                ? Verdict.CaptureDegraded : Verdict.Captured)).ToList();
    }

    public static string Describe(IReadOnlyCollection<(string Domain, Verdict Verdict)> rows)
    {
        var degraded = rows.Count(r => r.Verdict == Verdict.CaptureDegraded);
        return degraded == 0
            ? $"DoH degrades capture for none of {rows.Count} catalog domains"
            : $"DoH degrades capture for {degraded} of {rows.Count} catalog domains";
    }
}

/// <summary>Reads the device's DoH modes and evaluates them for the domain catalog.</summary>
public static class DohPolicyReader
{
    public static List<(string Domain, DohPolicy.Verdict Verdict)> Evaluate() =>
        DohPolicy.Rows(Modes(), DomainCatalog.Shared.AllDomains(), AlrolioConfig.ResolveCapturePolicy().InterceptHosts.ToList());

    /// <summary>Each DoH source and its mode: Chrome's and Edge's DnsOverHttpsMode policy ("automatic",
    /// their default, when unset), Firefox's DNSOverHTTPS policy and Windows' automatic DoH. Empty
    /// off Windows.</summary>
    internal static Dictionary<string, string> Modes()
    {
        var modes = new Dictionary<string, string>();
        if (!OperatingSystem.IsWindows()) return modes;
        string? Value(string key, string name)
        {
            try { using var k = Registry.LocalMachine.OpenSubKey(key); return k?.GetValue(name)?.ToString(); }
            catch { return null; }
        }
        modes["chrome"] = Value(@"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode") ?? "automatic";
        modes["edge"] = Value(@"SOFTWARE\Policies\Microsoft\Edge", "DnsOverHttpsMode") ?? "automatic";
        modes["firefox"] = Value(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled") == "0" ? "off" : "automatic";
        modes["windows"] = Value(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "EnableAutoDoh") == "2" ? "on" : "off";
        return modes;
    }
}
