namespace Alrolio.NetworkMonitor.Shared;

/// <summary>How a catalog app's identifiers match what a device has installed or running.</summary>
public static class CatalogMatch
{
    /// <summary>An MSIX family name ("Publisher.App_hash") matches a catalog id that is the whole
    /// family name or its package name before the publisher hash. Case is ignored.</summary>
    public static bool AppxFamilyMatches(List<string>? ids, string family)
    {
        if (ids is null || string.IsNullOrEmpty(family)) return false;
        var name = family.Split('_')[0];
        return ids.Any(id => !string.IsNullOrWhiteSpace(id)
            && (id.Equals(family, StringComparison.OrdinalIgnoreCase) || id.Equals(name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>A running executable ("claude.exe") matches a catalog process or exe name with or
    /// without its ".exe". Case is ignored.</summary>
    public static bool ProcessMatches(IEnumerable<string> names, string exe)
    {
        if (string.IsNullOrEmpty(exe)) return false;
        var bare = Bare(exe);
        return names.Any(n => !string.IsNullOrWhiteSpace(n) && Bare(n).Equals(bare, StringComparison.OrdinalIgnoreCase));
    }

    private static string Bare(string name)
    {
        var n = name.Trim();
        return n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n;
    }
}
