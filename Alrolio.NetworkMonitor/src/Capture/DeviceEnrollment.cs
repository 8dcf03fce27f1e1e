using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor.Capture;

// Device enrollment (the enroll-on-first-install path).
//
// The agent creates or loads a non-exportable ECDSA P-256 key in the CNG software key storage
// provider. It then builds a CSR whose CN is "Alrolio Device" and POSTs it to
// /api/alrolio/v1/endpoint/enroll/. On 200 it builds the mTLS client identity from the returned
// intermediate cert, attaching our private key to it with CopyWithPrivateKey. The X-Wax-Key rides
// the enroll POST only. When the response carries a device token and tenant slug, the device
// identity is written to disk.
//
// Key scope: machine scope is tried first. If creating the key there throws a
// CryptographicException (for example when the agent is not elevated), user scope is used instead,
// and the scope that was used is logged.
[SupportedOSPlatform("windows")]
public static class DeviceEnrollment
{
    public const string DeviceKeyName = "Alrolio.DeviceKey";
    public const string Subject = "CN=Alrolio Device";

    public sealed record Enrolled(ECDsa DeviceKey, X509Certificate2 Intermediate, X509Certificate2 Root, string DeviceId);

    public static async Task<Enrolled?> EnrollAsync(string apiUrl, string apiKey, ILog log, CancellationToken ct = default)
    {
        // Without both values there is nothing to send, so enrollment is skipped before any key is
        // created or loaded.
        if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(apiKey))
        {
            log.Notice("enroll: no api_url/api_key — skipping (self-signed CA fallback)");
            return null;
        }

        ECDsa? key = null;
        try
        {
            key = LoadOrCreateDeviceKey(log);
            var csrReq = new CertificateRequest(Subject, key, HashAlgorithmName.SHA256);
            var csrPem = csrReq.CreateSigningRequestPem();

            var body = new EnrollRequest(
                Device: new EnrollDevice(HardwareIdentity.ReadOrUnknown(), Environment.MachineName, "Windows", Environment.OSVersion.Version.ToString()),
                CsrPem: csrPem);

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var req = new HttpRequestMessage(HttpMethod.Post, apiUrl.TrimEnd('/') + "/api/alrolio/v1/endpoint/enroll/");
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // The customer key is attached to this request only; the returned client certificate
            // is what authenticates later traffic.
            req.Headers.Add("X-Wax-Key", apiKey);

            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                log.Error($"enroll POST failed: HTTP {(int)resp.StatusCode}");
                return null;
            }
            var payload = await resp.Content.ReadFromJsonAsync<EnrollResponse>(ct);
            // Both certificates are required; a response lacking either is treated as a failed
            // enrollment even after HTTP success.
            if (payload is null || string.IsNullOrEmpty(payload.IntermediatePem) || string.IsNullOrEmpty(payload.RootCertPem))
            {
                log.Error("enroll response missing intermediate_pem or root_cert_pem");
                return null;
            }

            // Both token and slug must be present; if either is missing the identity file is left
            // untouched and enrollment still proceeds.
            if (!string.IsNullOrEmpty(payload.DeviceToken) && !string.IsNullOrEmpty(payload.TenantSlug))
            {
                DeviceIdentity.Write(payload.DeviceToken!, payload.TenantSlug!, apiUrl);
                log.Notice("wrote device-identity.json");
            }

            var intermediate = X509Certificate2.CreateFromPem(payload.IntermediatePem.AsSpan());
            // Attach our device key to the public intermediate cert -> mTLS client identity.
            var intermediateWithKey = intermediate.CopyWithPrivateKey(key);
            var root = X509Certificate2.CreateFromPem(payload.RootCertPem.AsSpan());

            log.Notice($"enrolled: device_id={payload.DeviceId} thumbprint={intermediateWithKey.Thumbprint}");
            // A missing device_id becomes an empty string rather than null; the enrollment still
            // counts as successful.
            return new Enrolled(key, intermediateWithKey, root, payload.DeviceId ?? "");
        }
        catch (Exception ex)
        {
            log.Error($"enroll failed: {ex.GetType().Name}: {ex.Message}");
            // On success the key is handed to the caller inside Enrolled, so it is disposed only
            // on failure paths that reach this catch.
            key?.Dispose();
            return null;
        }
    }

    // Create-or-load a non-exportable ECDSA P-256 key. Machine-scope first; fall back to user-scope
    // on CryptographicException so a non-elevated dev install can still enroll.
    public static ECDsa LoadOrCreateDeviceKey(ILog log)
    {
        // Check both scopes first. CngKey.Exists(name, provider, options) only matches the requested
        // options, so without these checks an existing MachineKey would be missed and an attempt to
        // recreate it would fail.
        if (CngKey.Exists(DeviceKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
        {
            // A key found in either scope is reused as is, so the device keeps the same public key
            // across enrollments; only a first run reaches the creation loop below.
            var machineKey = CngKey.Open(DeviceKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey);
            log.Notice($"device key: loaded existing {DeviceKeyName} (MachineKey)");
            return new ECDsaCng(machineKey);
        }
        if (CngKey.Exists(DeviceKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.None))
        {
            var userKey = CngKey.Open(DeviceKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.None);
            log.Notice($"device key: loaded existing {DeviceKeyName} (UserKey)");
            return new ECDsaCng(userKey);
        }

        // Try MachineKey creation first, fall back to UserKey when it is denied.
        foreach (var scope in new[] { CngKeyCreationOptions.MachineKey, CngKeyCreationOptions.None })
        {
            var creation = new CngKeyCreationParameters
            {
                Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                KeyCreationOptions = scope,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing,
            };
            // Key length is given in bits as a little-endian int; 256 matches the P-256 curve
            // requested by CngAlgorithm.ECDsaP256.
            creation.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(256), CngPropertyOptions.None));

            try
            {
                var newKey = CngKey.Create(CngAlgorithm.ECDsaP256, DeviceKeyName, creation);
                var scopeName = scope == CngKeyCreationOptions.MachineKey ? "MachineKey" : "UserKey";
                log.Notice($"device key: created new {DeviceKeyName} (non-exportable, {scopeName})");
                return new ECDsaCng(newKey);
            }
            catch (CryptographicException ex) when (scope == CngKeyCreationOptions.MachineKey)
            {
                log.Notice($"device key: MachineKey scope denied ({ex.Message}) — falling back to UserKey (dev harness)");
                continue;
            }
        }
        // Reached only if user-scope creation returns without a key and without throwing; every
        // other path either returns or rethrows.
        throw new InvalidOperationException("device key creation failed in all scopes");
    }

    public static void DeleteDeviceKey(ILog log)
    {
        foreach (var scope in new[] { CngKeyOpenOptions.MachineKey, CngKeyOpenOptions.None })
        {
            // Each scope is checked and deleted independently, so a key present in both scopes is
            // removed from both.
            if (!CngKey.Exists(DeviceKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, scope)) continue;
            try
            {
                using var key = CngKey.Open(DeviceKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, scope);
                key.Delete();
                log.Notice($"device key: deleted {DeviceKeyName} ({scope})");
            }
            catch (CryptographicException ex)
            {
                // Deletion failures are logged and skipped, so the loop still tries the remaining
                // scope.
                log.Notice($"device key: cannot delete {scope} ({ex.Message})");
            }
        }
    }

    private sealed record EnrollRequest(
        [property: JsonPropertyName("device")] EnrollDevice Device,
        [property: JsonPropertyName("csr_pem")] string CsrPem);

    private sealed record EnrollDevice(
        [property: JsonPropertyName("hardware_uuid")] string HardwareUuid,
        [property: JsonPropertyName("hostname")] string Hostname,
        [property: JsonPropertyName("os")] string Os,
        [property: JsonPropertyName("os_version")] string OsVersion);

    private sealed record EnrollResponse(
        [property: JsonPropertyName("intermediate_pem")] string? IntermediatePem,
        [property: JsonPropertyName("root_cert_pem")] string? RootCertPem,
        [property: JsonPropertyName("device_id")] string? DeviceId,
        [property: JsonPropertyName("device_token")] string? DeviceToken,
        [property: JsonPropertyName("tenant_slug")] string? TenantSlug);
}
