using System.Runtime.Versioning;
using System.Text.Json;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// The elevated agent's side of the GUI→broker handoff: applies a setup
/// change to the machine config the agent reads at startup — wiring a tool's
/// API URL (and its slug) the way `alrolio connect` does, or toggling capture.
/// The GUI client runs as the user and cannot write the machine config, so
/// it drops a request file. The agent validates that request and re-writes
/// the machine config through the protected writer, so the file stays
/// agent/admin-owned.
/// </summary>
/// <remarks>
/// The service reads the origin out of the request and validates it against
/// <see cref="OriginAllowlist"/>. On a managed or enrolled device it also
/// refuses a change that points at a different control plane.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class MachineConfigBroker
{
    /// <summary>
    /// Fields are nullable because they come from a user-written JSON file; Apply rejects a blank
    /// Tool or ApiUrl, while ApiKey and AgentSlug pass through to IniMerge.MergeTool as they are.
    /// </summary>
    public sealed record Request(string? Tool, string? ApiKey, string? ApiUrl, string? AgentSlug, string? RequestedBy);

    /// <summary>
    /// Null Hosts or Processes is merged as an empty string, and Enabled is written as "1" or "0".
    /// </summary>
    public sealed record CaptureRequest(bool Enabled, string? Hosts, string? Processes, string? RequestedBy);

    /// <summary>
    /// Reason is a short fixed token such as "applied", "incomplete" or "cross-controlplane".
    /// </summary>
    public sealed record Result(bool Applied, string Reason);

    /// <summary>Client side: drops a tool-wiring request for the agent.</summary>
    public static bool Submit(Request req)
    {
        // Any failure to create the folder or write the file is reported as false instead of
        // thrown, so the GUI can tell the user the request was not queued.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PolicyPaths.PendingMachineConfigPath)!);
            // A later request overwrites an earlier one still pending, so only the latest
            // tool-wiring request is applied.
            File.WriteAllText(PolicyPaths.PendingMachineConfigPath, JsonSerializer.Serialize(req));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Client side: drops a capture-toggle request for the agent.</summary>
    public static bool SubmitCapture(CaptureRequest req)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PolicyPaths.PendingCapturePath)!);
            File.WriteAllText(PolicyPaths.PendingCapturePath, JsonSerializer.Serialize(req));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Agent side: applies a pending capture-toggle request, if any.</summary>
    public static Result ApplyCapture(Action<string>? log = null)
    {
        var requestPath = PolicyPaths.PendingCapturePath;
        try
        {
            // A failing existence check is treated like no request, so a poll never throws.
            if (!File.Exists(requestPath)) return new Result(false, "no request");
        }
        catch
        {
            return new Result(false, "no request");
        }

        CaptureRequest? req;
        try
        {
            req = JsonSerializer.Deserialize<CaptureRequest>(File.ReadAllText(requestPath));
        }
        catch (Exception e)
        {
            log?.Invoke("MachineConfigBroker: unreadable capture request (" + e.GetType().Name + "); discarding");
            // A malformed request is deleted so it is not retried on every poll.
            Discard(requestPath);
            return new Result(false, "unreadable");
        }

        // The literal JSON "null" deserializes without error to a null record.
        if (req is null)
        {
            Discard(requestPath);
            return new Result(false, "incomplete");
        }

        try
        {
            var configPath = AlrolioConfig.MachineConfigPath;
            var existing = File.Exists(configPath) ? File.ReadAllText(configPath) : "";
            var merged = IniMerge.MergeCapture(existing, req.Enabled ? "1" : "0", req.Hosts ?? "", req.Processes ?? "");
            if (!PolicyDirSecurity.WriteProtected(configPath, merged, log))
            {
                // The request file is kept on a failed write so the next call retries it.
                return new Result(false, "write failed");
            }
            Discard(requestPath);
            log?.Invoke($"MachineConfigBroker: applied a capture-toggle change (enabled={req.Enabled})");
            return new Result(true, "applied");
        }
        catch (Exception e)
        {
            log?.Invoke($"MachineConfigBroker: capture apply failed ({e.GetType().Name}: {e.Message})");
            return new Result(false, "apply failed");
        }
    }

    /// <summary>Agent side: applies a pending tool-wiring request, if any.</summary>
    public static Result Apply(Action<string>? log = null)
    {
        var requestPath = PolicyPaths.PendingMachineConfigPath;
        try
        {
            if (!File.Exists(requestPath)) return new Result(false, "no request");
        }
        catch
        {
            return new Result(false, "no request");
        }

        Request? req;
        try
        {
            req = JsonSerializer.Deserialize<Request>(File.ReadAllText(requestPath));
        }
        catch (Exception e)
        {
            log?.Invoke("MachineConfigBroker: unreadable request (" + e.GetType().Name + "); discarding");
            Discard(requestPath);
            return new Result(false, "unreadable");
        }

        // Checked before the origin test, since the allowlist and merge both need a non-blank
        // ApiUrl and Tool.
        if (req is null || string.IsNullOrWhiteSpace(req.Tool) || string.IsNullOrWhiteSpace(req.ApiUrl))
        {
            log?.Invoke("MachineConfigBroker: incomplete request; discarding");
            Discard(requestPath);
            return new Result(false, "incomplete");
        }

        if (!OriginAllowlist.IsAcceptable(req.ApiUrl))
        {
            log?.Invoke("MachineConfigBroker: refusing a request for an unacceptable origin; discarding");
            Discard(requestPath);
            return new Result(false, "origin not acceptable");
        }

        // A managed or enrolled device stays bound to its control plane.
        try
        {
            // When the credential is managed, the bound URL comes from the resolved credentials;
            // otherwise it comes from the enrolled identity, if there is one.
            var enrolled = DeviceIdentity.ReadEnrolled();
            var boundUrl = AlrolioConfig.IsManagedCredential
                ? AlrolioConfig.ResolveConnectCredentials().ApiUrl
                : enrolled.HasValue ? enrolled.Value.ApiUrl : null;
            if (AlrolioConfig.IsManagedCredential || enrolled.HasValue)
            {
                // An empty bound URL does not block the change, even on a managed or enrolled
                // device.
                if (!string.IsNullOrEmpty(boundUrl) && !AlrolioConfig.SameControlplane(boundUrl, req.ApiUrl))
                {
                    log?.Invoke("MachineConfigBroker: refusing a cross-controlplane change on a managed/enrolled device; discarding");
                    Discard(requestPath);
                    return new Result(false, "cross-controlplane");
                }
            }
        }
        catch (Exception e)
        {
            // The request is kept rather than discarded, because the binding may become readable
            // on a later poll.
            log?.Invoke("MachineConfigBroker: cannot verify device binding (" + e.GetType().Name + "); leaving the request");
            return new Result(false, "binding unknown");
        }

        try
        {
            var configPath = AlrolioConfig.MachineConfigPath;
            // A missing machine config is merged as empty text, so the first request creates it.
            var existing = File.Exists(configPath) ? File.ReadAllText(configPath) : "";
            var merged = IniMerge.MergeTool(existing, req.Tool, req.ApiKey, req.ApiUrl, req.AgentSlug);
            if (!PolicyDirSecurity.WriteProtected(configPath, merged, log))
            {
                return new Result(false, "write failed");
            }
            // Deleted only after the protected write succeeds, so a crash in between leaves the
            // request to be applied again.
            Discard(requestPath);
            log?.Invoke($"MachineConfigBroker: applied a machine-config change for tool={req.Tool} origin={req.ApiUrl}");
            return new Result(true, "applied");
        }
        catch (Exception e)
        {
            log?.Invoke($"MachineConfigBroker: apply failed ({e.GetType().Name}: {e.Message})");
            return new Result(false, "apply failed");
        }
    }

    /// <summary>
    /// Failures are swallowed; a request left behind is picked up again on the next call.
    /// </summary>
    private static void Discard(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }
}
