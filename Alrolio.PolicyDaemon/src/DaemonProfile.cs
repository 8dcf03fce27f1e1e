namespace Alrolio.PolicyDaemon;

/// <summary>The resolved backend profile: source name, api_url, api key and agent slug.</summary>
public sealed record DaemonProfile(string Name, string ApiUrl, string ApiKey, string AgentSlug)
{
    /// <summary>
    /// True only when both url and key are non-empty.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(ApiUrl) && !string.IsNullOrEmpty(ApiKey);
}
