using Microsoft.Win32;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The device's local user profiles, from the ProfileList registry key (local only, no AD/Entra).
/// Off Windows the current user's home is the one profile.
/// </summary>
public static class UserProfiles
{
    /// <summary>Home folders of the device's user profiles.</summary>
    public static IReadOnlyList<string> Enumerate() => OperatingSystem.IsWindows()
        ? EnumerateWithSids().Select(p => p.Home).ToList()
        : new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };

    /// <summary>That profile's roaming AppData.</summary>
    public static string AppData(string home) => OperatingSystem.IsWindows()
        ? Path.Combine(home, "AppData", "Roaming")
        : Path.Combine(home, ".config");

    /// <summary>SID and home folder of each profile whose home exists. Empty off Windows.</summary>
    public static IReadOnlyList<(string Sid, string Home)> EnumerateWithSids()
    {
        var profiles = new List<(string Sid, string Home)>();
        if (!OperatingSystem.IsWindows()) return profiles;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var list = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (list is null) return profiles;
            foreach (var sid in list.GetSubKeyNames())
            {
                // Only SIDs with this prefix are kept, which excludes the built-in system and
                // service profiles.
                if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)) continue;
                try
                {
                    using var key = list.OpenSubKey(sid);
                    var home = key?.GetValue("ProfileImagePath") as string;
                    // The same home listed under two SIDs is kept once; a home that no longer
                    // exists is dropped.
                    if (!string.IsNullOrWhiteSpace(home) && Directory.Exists(home) && seen.Add(home))
                        profiles.Add((sid, home));
                }
                catch { }
            }
        }
        catch { }
        return profiles;
    }
}
