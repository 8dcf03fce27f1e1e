namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The neutral origin allowlist — the set of control-plane suffixes the agent
/// will accept a credential for AT A POINT THAT WRITES MACHINE STATE.
///
/// This is defence in depth over the file-ACL trust boundary, not a
/// replacement for it: a request that passes this check against a non-writable
/// folder is still refused by the ACL.
/// </summary>
public static class OriginAllowlist
{
    /// <summary>The acceptable domain suffixes (production and staging alike).</summary>
    public static readonly string[] AllowedSuffixes = ["alrolio.dev", "alrolio.ai"];

    /// <summary>
    /// A deliberately strict origin guard: an absolute <b>https://</b> URL, on
    /// the default (or explicit 443) port, with <b>no user-info</b>,
    /// whose host is exactly an allowlisted suffix OR a dot-subdomain of one.
    /// A lookalike (<c>evil-alrolio.dev</c>), a foreign host, a port of the
    /// host (<c>alrolio.dev:8443</c>), and a userinfo trick
    /// (<c>https://alrolio.dev@evil.com</c>) are all refused.
    ///
    /// Host case is normalised (hosts are case-insensitive) and validated via
    /// <see cref="Uri"/>, never by string-position guesses.
    /// </summary>
    public static bool IsAcceptable(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        // Trimming first means a URL with surrounding spaces is judged by its real host.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return false;
        if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        // Default port only (443, or none given): a custom port could otherwise
        // front an attacker-controlled listener on an allowlisted host.
        if (!u.IsDefaultPort && u.Port != 443) return false;
        // Refuse embedded user-info outright: `https://alrolio.dev@evil.com`
        // authenticates to evil.com while tricking a naive host check.
        if (!string.IsNullOrEmpty(u.UserInfo)) return false;

        // Lowercased and the trailing root dot dropped, so "ALROLIO.dev." matches "alrolio.dev".
        var host = u.Host.ToLowerInvariant().TrimEnd('.');
        foreach (var suffix in AllowedSuffixes)
        {
            if (host == suffix) return true;
            // Requiring the leading dot makes "api.alrolio.dev" match while "evil-alrolio.dev"
            // does not.
            if (host.EndsWith("." + suffix, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
