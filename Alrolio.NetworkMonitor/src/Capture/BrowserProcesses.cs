/*
 * Recognises browser processes by name: a trailing ".exe" is dropped, then the rest is matched
 * case-insensitively against a fixed set of names.
 */
namespace Alrolio.NetworkMonitor.Capture;

internal static class BrowserProcesses
{
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "brave", "opera",
        "opera_gx", "vivaldi", "chromium", "arc", "duckduckgo", "zen",
    };

    /// <summary>
    /// Cuts four characters only when the name ends in ".exe" in any case, so "Chrome.EXE" becomes
    /// "Chrome".
    /// </summary>
    public static string StripExe(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^4]
            : name;

    public static bool IsBrowser(string processName)
    {
        if (string.IsNullOrEmpty(processName)) return false;
        return Names.Contains(StripExe(processName));
    }
}
