using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The device's enrollment, kept in device-identity.json in the machine policy folder: the device
/// token the control plane issued, the tenant it enrolled into and the api url it enrolled against.
/// A re-pointed origin (<see cref="DeviceOrigin"/>) is kept beside them and, while set, is the
/// api url in force.
/// </summary>
public static class DeviceIdentity
{
    internal static string FilePath => Path.Combine(PolicyPaths.MachinePolicyDir, "device-identity.json");

    /// <summary>The identity a client talks with: api url in force, upload key and agent slug.</summary>
    public sealed record Resolved(string ApiUrl, string UploadKey, string AgentSlug);

    internal sealed record Stored(
        [property: JsonPropertyName("device_token")] string? DeviceToken,
        [property: JsonPropertyName("tenant_slug")] string? TenantSlug,
        [property: JsonPropertyName("api_url")] string? ApiUrl,
        [property: JsonPropertyName("origin"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Origin = null);

    public static bool Write(string deviceToken, string tenantSlug, string apiUrl) =>
        Save(new Stored(deviceToken, tenantSlug, apiUrl));

    /// <summary>The enrolled tenant slug and api url; null when the device isn't enrolled.</summary>
    public static (string TenantSlug, string ApiUrl)? ReadEnrolled()
    {
        var s = Load();
        if (s is null || string.IsNullOrEmpty(s.TenantSlug) || string.IsNullOrEmpty(s.ApiUrl)) return null;
        return (s.TenantSlug, s.ApiUrl);
    }

    /// <summary>The enrolled identity for one process (agent slug "&lt;tenant&gt;-&lt;process&gt;"); null without an enrollment.</summary>
    public static Resolved? Resolve(string process)
    {
        var s = Load();
        if (s is null || string.IsNullOrEmpty(s.TenantSlug) || string.IsNullOrEmpty(s.ApiUrl)) return null;
        var apiUrl = string.IsNullOrEmpty(s.Origin) ? s.ApiUrl : s.Origin;
        return new Resolved(apiUrl, s.DeviceToken ?? "", (s.TenantSlug + "-" + process).ToLowerInvariant());
    }

    internal static Stored? Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(FilePath)) : null;
        }
        catch
        {
            return null;
        }
    }

    internal static bool Save(Stored s) =>
        PolicyDirSecurity.WriteProtected(FilePath, JsonSerializer.SerializeToUtf8Bytes(s), null);
}
