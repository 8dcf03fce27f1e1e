using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The machine's hardware identity: the Windows MachineGuid. Error-free:
/// callers decide what a missing identity means.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HardwareIdentity
{
    /// <summary>MachineGuid from HKLM\SOFTWARE\Microsoft\Cryptography. Null if
    /// unreadable or empty.</summary>
    public static string? TryRead()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            // A non-string or empty value is treated the same as a missing key.
            return key?.GetValue("MachineGuid") as string is { Length: > 0 } g ? g : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The guid, or the "unknown" sentinel.</summary>
    public static string ReadOrUnknown() => TryRead() ?? "unknown";

    /// <summary>The machine's NetBIOS name.</summary>
    public static string Hostname => Environment.MachineName;

    /// <summary>The OS version, dotted.</summary>
    public static string OsVersion => Environment.OSVersion.Version.ToString();
}
