using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.Hook;

// Config read from (in priority order):
//   1. The sealed device identity (Windows, when ALROLIO_API_KEY is not set)
//   2. ALROLIO_API_URL / ALROLIO_API_KEY env vars
//   3. ~/.alrolio/config                       (INI, written by alrolio connect)
//
// ~/.alrolio/config format (INI):
//   [connect]
//   api_url  = ...
//   api_key  = ...
//   agent_slug = ...
//
// If present, these allow Claude Code and the hook CLI to run
// without any manually-configured environment variables.
public sealed class AlrolioHookConfig
{
    public string ApiUrl { get; init; } = "";
    public string ApiKey { get; init; } = "";
    /// <summary>
    /// Resolved agent slug: CLAUDE_CODE_AGENT_SLUG wins, then ALROLIO_AGENT_SLUG, then
    /// the profile's agent_slug. ALROLIO_PROJECT_KEY may add a "-proj-&lt;key&gt;" suffix.
    /// </summary>
    public string AgentSlug { get; init; } = "";

    /// <summary>
    /// What a pre-tool hook does when the policy service can't be reached at all.
    /// Taken from ALROLIO_POLICY_CHECK_FAIL_DEFAULT, then the profile's
    /// policy_check_fail_default; the default is allow.
    /// </summary>
    public string PolicyCheckFailDefault { get; init; } = "allow";

    /// <summary>
    /// A hook config is usable when we have both an API URL and a key.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(ApiUrl) && !string.IsNullOrEmpty(ApiKey);

    public static AlrolioHookConfig Load(string? requestedProfile = null)
        => Load(requestedProfile, "claude");

    public static AlrolioHookConfig Load(string? requestedProfile, string process)
    {
        // The org's sealed device identity wins outright when no explicit api_key
        // is set in the environment.
        if (OperatingSystem.IsWindows() && string.IsNullOrEmpty(Env("ALROLIO_API_KEY")))
        {
            var identity = DeviceIdentity.Resolve(process);
            if (identity is { UploadKey: { Length: > 0 }, AgentSlug: { Length: > 0 } })
                return new AlrolioHookConfig { ApiUrl = identity.ApiUrl, ApiKey = identity.UploadKey, AgentSlug = identity.AgentSlug, PolicyCheckFailDefault = "allow" };
        }

        // Only reached when the device identity did not settle the config: on non-Windows, with
        // ALROLIO_API_KEY set, or when the identity lacks an upload key or agent slug.
        var all = ParseConfigFile();

        // An explicit profile is the only section consulted; otherwise sections are tried in this
        // order, so "claude-code" values shadow "connect" or "default" ones.
        var profiles = !string.IsNullOrEmpty(requestedProfile)
            ? new[] { requestedProfile! }
            : new[] { "claude-code", "claude-cowork", "connect", "default" };

        string apiUrl = "", apiKey = "", agentSlug = "", failDefault = "";
        foreach (var p in profiles)
        {
            if (!all.TryGetValue(p, out var sec)) continue;
            if (string.IsNullOrEmpty(apiUrl) && sec.TryGetValue("api_url", out var u) && !string.IsNullOrEmpty(u)) apiUrl = u;
            if (string.IsNullOrEmpty(apiKey) && sec.TryGetValue("api_key", out var k) && !string.IsNullOrEmpty(k)) apiKey = k;
            if (string.IsNullOrEmpty(agentSlug) && sec.TryGetValue("agent_slug", out var slugValue) && !string.IsNullOrEmpty(slugValue)) agentSlug = slugValue;
            if (string.IsNullOrEmpty(failDefault) && sec.TryGetValue("policy_check_fail_default", out var fdv) && !string.IsNullOrEmpty(fdv)) failDefault = fdv;
            // Stops once both URL and key are found, so agent_slug and policy_check_fail_default
            // from later sections are not picked up after that point.
            if (!string.IsNullOrEmpty(apiUrl) && !string.IsNullOrEmpty(apiKey)) break;
        }

        // Env vars always take final priority
        var envUrl = Env("ALROLIO_API_URL");
        var envKey = Env("ALROLIO_API_KEY");
        // The sealed enrollment is only consulted when the environment gives no key; a config URL
        // for another controlplane is then dropped along with its key, leaving the config
        // unconfigured unless ALROLIO_API_URL fills the URL.
        if (string.IsNullOrEmpty(envKey) && OperatingSystem.IsWindows() && !string.IsNullOrEmpty(apiUrl)
            && DeviceIdentity.ReadEnrolled() is { } sealedOrg
            && !AlrolioConfig.SameControlplane(sealedOrg.ApiUrl, apiUrl))
        {
            // A config file pointing at a different controlplane must not shadow the sealed org.
            apiUrl = "";
            apiKey = "";
        }
        var url = string.IsNullOrEmpty(envUrl) ? apiUrl : envUrl;
        var key = string.IsNullOrEmpty(envKey) ? apiKey : envKey;
        var envSlug = Env("CLAUDE_CODE_AGENT_SLUG");
        if (string.IsNullOrEmpty(envSlug)) envSlug = Env("ALROLIO_AGENT_SLUG");
        // The env slug is trimmed but the profile slug is kept as parsed, which was already
        // trimmed by ParseConfigFile.
        var slug = string.IsNullOrEmpty(envSlug) ? agentSlug : envSlug.Trim();

        // Project overlay: ALROLIO_PROJECT_KEY suffixes "-proj-<key>" onto the
        // resolved slug. Only suffixed when not already present, so it is idempotent.
        var projKey = Env("ALROLIO_PROJECT_KEY").Trim();
        // An empty slug gets no suffix, so a project key alone never produces "-proj-<key>".
        // Example: slug "dev" with key "abc" becomes "dev-proj-abc"; loading again leaves it
        // unchanged.
        if (!string.IsNullOrEmpty(projKey) && !string.IsNullOrEmpty(slug)
            && !slug.Contains("proj-" + projKey, StringComparison.Ordinal))
        {
            slug = slug + "-proj-" + projKey;
        }

        // policy_check_fail_default: ALROLIO_POLICY_CHECK_FAIL_DEFAULT > the
        // ~/.alrolio/config profile's policy_check_fail_default > "allow". Anything
        // outside {"allow","ask","deny"} is ignored.
        var allowed = new HashSet<string> { "allow", "ask", "deny" };
        // Values are lower-cased before the check, so "DENY" is accepted as "deny"; an
        // unrecognised env value falls back to the profile value instead of to "allow".
        var envFail = Env("ALROLIO_POLICY_CHECK_FAIL_DEFAULT").Trim().ToLowerInvariant();
        var failDefaultResolved = "allow";
        if (allowed.Contains(envFail)) failDefaultResolved = envFail;
        else if (allowed.Contains(failDefault.ToLowerInvariant())) failDefaultResolved = failDefault.ToLowerInvariant();

        // The early return for a device identity skips the slug project overlay and the
        // fail-default lookup.
        return new AlrolioHookConfig { ApiUrl = url.Trim(), ApiKey = key.Trim(), AgentSlug = slug, PolicyCheckFailDefault = failDefaultResolved };
    }

    /// <summary>
    /// Section and key names match case-insensitively. A repeated section header starts that
    /// section afresh and drops its earlier keys; a repeated key keeps the last value.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> ParseConfigFile()
    {
        var path = Env("ALROLIO_CONFIG_PATH");
        // ALROLIO_CONFIG_PATH replaces the default ~/.alrolio/config path; a missing file yields
        // an empty map, not an error.
        if (string.IsNullOrEmpty(path))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alrolio", "config");

        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return result;

        string? current = null;
        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1].Trim();
                result[current] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            else if (current is not null)
            {
                var eqIdx = line.IndexOf('=');
                if (eqIdx < 0) continue;
                var k = line[..eqIdx].Trim();
                // Only the first '=' splits, so values may contain '='; surrounding double quotes
                // are stripped after trimming.
                var v = line[(eqIdx + 1)..].Trim().Trim('"');

                result[current][k] = v;

            }
        }

        return result;
    }

    private static string Env(string key) => Environment.GetEnvironmentVariable(key) ?? "";
}
