namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The device's local user profiles, as <see cref="HookRegistration"/> reads them from the
/// ProfileList registry key. Off Windows the current user's home is the one profile.
/// </summary>
public static class UserProfiles
{
    /// <summary>Home folders of the device's user profiles.</summary>
    public static IReadOnlyList<string> Enumerate() => OperatingSystem.IsWindows()
        ? HookRegistration.EnumerateProfiles().Select(p => p.Home).ToList()
        : new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };

    /// <summary>That profile's roaming AppData.</summary>
    public static string AppData(string home) => OperatingSystem.IsWindows()
        ? Path.Combine(home, "AppData", "Roaming")
        : Path.Combine(home, ".config");
}
