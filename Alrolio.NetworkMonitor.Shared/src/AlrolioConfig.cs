using Microsoft.Win32;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Precedence-resolved Alrolio connect credentials (ApiKey, ApiUrl):
///   1. HKLM registry key SOFTWARE\Alrolio (ApiKey / ApiUrl REG_SZ).
///   2. User file  %USERPROFILE%\.alrolio\config  [connect]. Fallback only.
///   3. Machine file C:\ProgramData\Alrolio\config  [connect]. Fallback only.
///   4. Empty.
/// On Linux/macOS only steps 2/3 apply.
/// </summary>
public static class AlrolioConfig
{
    public const string ConnectSection = "connect";

    public static (string ApiKey, string ApiUrl) ResolveConnectCredentials()
    {
        var (k, u) = ReadFromRegistry();
        // A registry ApiKey wins even when ApiUrl is empty, and it skips the enrollment gate that
        // the file credentials must pass.
        if (!string.IsNullOrEmpty(k)) return (k, u);

        // Read the enrolled identity once and apply the same eligibility gate
        // to both the user and the machine file credentials.
        var enrolled = DeviceIdentity.ReadEnrolled();
        var userKv = ReadIniSection(UserConfigPath, ConnectSection);
        var key = userKv.GetValueOrDefault("api_key", "");
        var url = userKv.GetValueOrDefault("api_url", "");
        // A user-file key that fails the gate does not end the search; the machine file is still
        // tried.
        if (!string.IsNullOrEmpty(key) && CredentialEligible(enrolled, url))
            return (key, url);

        var machineKv = ReadIniSection(MachineConfigPath, ConnectSection);
        var mkey = machineKv.GetValueOrDefault("api_key", "");
        var murl = machineKv.GetValueOrDefault("api_url", "");
        if (!string.IsNullOrEmpty(mkey) && CredentialEligible(enrolled, murl))
            return (mkey, murl);

        return ("", "");
    }

    /// <summary>
    /// Eligibility gate for the user/machine file credentials: when enrolled, allow iff
    /// credApiUrl is non-empty and SameControlplane(enrolled.ApiUrl, credApiUrl);
    /// when not enrolled, allow iff the device is not managed.
    /// </summary>
    private static bool CredentialEligible((string TenantSlug, string ApiUrl)? enrolled, string credApiUrl)
    {
        // Without an enrollment, file credentials are refused once the registry holds an ApiUrl,
        // even if it holds no ApiKey.
        if (enrolled == null) return !IsManagedDevice;
        if (string.IsNullOrEmpty(credApiUrl)) return false;
        return SameControlplane(enrolled.Value.ApiUrl, credApiUrl);
    }

    public static bool SameControlplane(string a, string b)
    {
        static string Host(string s)
            => Uri.TryCreate(s.Trim(), UriKind.Absolute, out var u) ? u.Host : s.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return string.Equals(Host(a), Host(b), StringComparison.OrdinalIgnoreCase);
    }

    // Persisted, non-secret global policy (see ResolveCapturePolicy).
    public sealed record CapturePolicy(bool Enabled,
        IReadOnlyList<string> InterceptHosts, IReadOnlyList<string> InterceptProcesses);

    /// <summary>True only when an ApiKey is present in the HKLM registry key.
    /// A file-only credential returns false.</summary>
    public static bool IsManagedCredential => !string.IsNullOrEmpty(ReadFromRegistry().ApiKey);

    /// <summary>True when an ApiUrl is present in the HKLM registry key.</summary>
    public static bool IsManagedDevice
    {
        get
        {
            var (_, registryApiUrl) = ReadFromRegistry();
            return !string.IsNullOrEmpty(registryApiUrl);
        }
    }

    /// <summary>Resolve the *managed* credential (ApiKey + ApiUrl) from the registry
    /// only, WITHOUT the file fallback that ResolveConnectCredentials uses.</summary>
    public static (string ApiKey, string ApiUrl) ReadManagedCredential() => ReadFromRegistry();

    /// <summary>
    /// Resolve the capture policy. On Windows the HKLM SOFTWARE\Alrolio values win
    /// outright when any of them is present; the config files are only the
    /// fallback when the registry has no value.
    /// </summary>
    public static CapturePolicy ResolveCapturePolicy()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Alrolio");
                if (k is not null)
                {
                    var enabledRaw = k.GetValue("CaptureEnabled");
                    // A DWORD is read as an int; a REG_SZ must parse as an integer, so "true" in
                    // the registry gives false.
                    bool enabled = enabledRaw is int i ? i != 0
                        : enabledRaw is string s && int.TryParse(s, out var n) && n != 0;
                    var hosts = ReadMultiSz(k, "InterceptHosts");
                    var procs = ReadMultiSz(k, "InterceptProcesses");
                    // A present policy (any value) wins outright.
                    if (enabledRaw is not null || hosts.Count > 0 || procs.Count > 0)
                        return new CapturePolicy(enabled, hosts, procs);
                }
            }
            catch
            {
                // fall through to the file
            }
        }

        // Fallback: the user file, then the machine file.
        foreach (var path in new[] { UserConfigPath, MachineConfigPath })
        {
            var kv = ReadIniSection(path, "capture");
            // The first file with any key in [capture] wins whole; a missing entry there is not
            // filled from the machine file.
            if (kv.Count == 0) continue;
            bool enabled = ParseBool(kv.GetValueOrDefault("enabled", ""));
            var hosts = SplitCsv(kv.GetValueOrDefault("intercept_hosts", ""));
            var procs = SplitCsv(kv.GetValueOrDefault("intercept_processes", ""));
            return new CapturePolicy(enabled, hosts, procs);
        }

        // With no registry or file policy, capture is off and both lists are empty.
        return new CapturePolicy(false, Array.Empty<string>(), Array.Empty<string>());
    }

    private static IReadOnlyList<string> ReadMultiSz(RegistryKey key, string name)
    {
        var v = key.GetValue(name);
        // REG_MULTI_SZ entries are kept as they are, apart from blank ones; a plain REG_SZ is
        // split on commas and semicolons.
        if (v is string[] sz) return sz.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        if (v is string one) return SplitCsv(one);
        return Array.Empty<string>();
    }

    private static IReadOnlyList<string> SplitCsv(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return Array.Empty<string>();
        // Both ',' and ';' separate entries; "a.com; b.com,,c" gives three trimmed entries.
        return s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "TRUE", "Yes" or "ON" give false.
    /// </summary>
    private static bool ParseBool(string s) =>
        s == "1" || s == "true" || s == "True" || s == "yes" || s == "on";

    public static string UserConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alrolio", "config");

    public static string MachineConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alrolio", "config");

    private static (string ApiKey, string ApiUrl) ReadFromRegistry()
    {
        if (!OperatingSystem.IsWindows()) return ("", "");
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Alrolio");
            if (key is null) return ("", "");
            var apiKey = key.GetValue("ApiKey") as string ?? "";
            var apiUrl = key.GetValue("ApiUrl") as string ?? "";
            return (apiKey, apiUrl);
        }
        catch
        {
            return ("", "");
        }
    }

    /// <summary>Parse the key/value pairs of one [section] of an INI-style config file.</summary>
    public static Dictionary<string, string> ReadIniSection(string path, string section)
    {
        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return kv;
        string current = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            // Only whole lines starting with '#' or ';' are comments; a trailing "; note" stays
            // part of the value.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Section names are trimmed and compared case-insensitively, so "[ Connect ]"
                // selects the connect section.
                current = line[1..^1].Trim();
                continue;
            }
            if (!string.Equals(current, section, StringComparison.OrdinalIgnoreCase)) continue;
            int eq = line.IndexOf('=');
            // A line with no '=' or with an empty key is ignored.
            if (eq <= 0) continue;
            // If a key repeats, or its section appears more than once, the last value wins.
            kv[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return kv;
    }
}
