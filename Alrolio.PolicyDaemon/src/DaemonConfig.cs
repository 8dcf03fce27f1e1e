using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.PolicyDaemon;

/// <summary>
/// Resolves the backend profile (api_url / upload key) the policy daemon talks to.
/// </summary>
public static class DaemonConfig
{
    /// <summary>Backend api_url / upload key from device enrollment
    /// (<see cref="DeviceIdentity"/>), with the managed agent's LocalSystem config
    /// and the config files as fallbacks:
    ///  1. the device enroll — the "claude" client identity;
    ///  2. the agent's LocalSystem managed config;
    ///  3. machine config, then user config, **skipping** any entry whose
    ///     api_url belongs to a *different* control plane than the chosen enroll.
    /// </summary>
    public static DaemonProfile? Resolve()
    {
        // 1. Device enrollment (Windows only).
        if (OperatingSystem.IsWindows())
        {
            // Only a complete enrollment wins; one missing either the upload key or the api_url
            // falls through to the managed credential.
            var id = DeviceIdentity.Resolve("claude");
            if (id is not null && !string.IsNullOrEmpty(id.UploadKey)
                               && !string.IsNullOrEmpty(id.ApiUrl))
                return new DaemonProfile("device", id.ApiUrl, id.UploadKey, id.AgentSlug);
        }

        // 2. Managed agent config — LocalSystem credential store.
        if (OperatingSystem.IsWindows())
        {
            // Both key and url must be present. Agent slug is empty for this source because the
            // credential carries none.
            var (mKey, mUrl) = AlrolioConfig.ReadManagedCredential();
            if (!string.IsNullOrEmpty(mKey) && !string.IsNullOrEmpty(mUrl))
                return new DaemonProfile("managed", mUrl, mKey, "");
        }

        // 3. config files — filtered to the one CP the chosen enroll names, so a
        //    stale other-CP entry can't win the fallback either.
        var enrolled = DeviceIdentity.ReadEnrolled();
        // Machine config is read before user config, so a usable machine entry always beats any
        // user entry.
        string[] paths = { AlrolioConfig.MachineConfigPath, AlrolioConfig.UserConfigPath };
        foreach (var path in paths)
        {
            var sections = ReadIni(path);
            // Section order decides priority within a file. The first section with both api_url
            // and api_key that passes the control-plane filter is returned.
            foreach (var key in PreferredSections)
            {
                if (!sections.TryGetValue(key, out var profile)) continue;
                var apiUrl = profile.GetValueOrDefault("api_url", "");
                var apiKey = profile.GetValueOrDefault("api_key", "");
                if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(apiKey)) continue;
                // With no enrollment on record, the filter is off and any complete entry is
                // accepted.
                if (enrolled is not null
                    && !AlrolioConfig.SameControlplane(enrolled.Value.ApiUrl, apiUrl))
                    continue; // stale profile for a different control plane
                return new DaemonProfile(
                    key, apiUrl, apiKey, profile.GetValueOrDefault("agent_slug", ""));
            }
        }
        // Null means no source produced both a url and a key.
        return null;
    }

    private static readonly string[] PreferredSections =
        { "claude-code", "claude-cowork", "connect", "default" };

    private static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
    {
        // Section and key lookups ignore case, so "[Claude-Code]" matches "claude-code".
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return result;
        string? section = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            // Whole-line comments only. A '#' after a value stays part of the value.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                // A repeated section header replaces earlier keys of that section rather than
                // merging them.
                result[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            else if (section is not null)
            {
                var idx = line.IndexOf('=');
                // Lines with no '=' or with an empty key (idx 0) are ignored, as are keys before
                // the first section.
                if (idx > 0)
                {
                    var k = line[..idx].Trim();
                    var v = line[(idx + 1)..].Trim().Trim('"');
                    result[section][k] = v;
                }
            }
        }
        return result;
    }
}
