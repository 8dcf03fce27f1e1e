using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Alrolio.Hook;

/// <summary>
/// The Windows device's region as an ISO 3166-1 alpha-2 code, or "" if it
/// cannot be determined.
///
/// Precedence:
///   1. The user's Windows <b>region</b> via the Geographic-ID API.
///   2. The per-user International\Geo registry value.
///   3. .NET's current region.
///
/// If none is available it returns "" rather than guessing.
/// </summary>
public static class DeviceRegion
{
    /// <summary>
    /// This is resolved lazily, so a missing export surfaces as an exception at call time, which
    /// FromGeoName catches.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetUserDefaultGeoName(StringBuilder geoName, int geoNameCount);

    /// <summary>ISO 3166-1 alpha-2 (upper case), or "" when undetermined.</summary>
    public static string IsoCountry()
    {
        var fromGeo = FromGeoName();
        // Each source must give exactly two ASCII letters; numeric or longer geo names fall
        // through to the next source.
        if (IsTwoLetter(fromGeo)) return fromGeo.ToUpperInvariant();

        var fromReg = FromRegistry();
        if (IsTwoLetter(fromReg)) return fromReg.ToUpperInvariant();

        // .NET's current-region fallback — "" or "IV" (invariant) means unknown.
        try
        {
            var r = RegionInfo.CurrentRegion?.TwoLetterISORegionName ?? "";
            // The invariant culture reports "IV", which is not a country, so it is rejected.
            if (IsTwoLetter(r) && !r.Equals("IV", StringComparison.OrdinalIgnoreCase))
                return r.ToUpperInvariant();
        }
        catch { /* unavailable in this context */ }

        return "";
    }

    /// <summary>User's Windows region via the Geographic-ID API (fast, local).</summary>
    private static string FromGeoName()
    {
        try
        {
            var sb = new StringBuilder(16);
            // The API returns the character count including the terminator, so any positive result
            // means the buffer holds a name.
            var n = GetUserDefaultGeoName(sb, sb.Capacity);
            return n > 0 ? sb.ToString().Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>User's Windows region from the per-user International\Geo hive.</summary>
    private static string FromRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\Geo");
            var name = key?.GetValue("Name") as string;
            return (name ?? "").Trim();
        }
        catch { return ""; }
    }

    private static bool IsTwoLetter(string s) =>
        s.Length == 2 && char.IsAsciiLetter(s[0]) && char.IsAsciiLetter(s[1]);
}
