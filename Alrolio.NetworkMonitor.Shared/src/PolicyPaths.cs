namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Paths of the machine policy folder, %ProgramData%\Alrolio (/usr/share/Alrolio off Windows).
/// The services write the policy files here; users drop their requests and spools under
/// <see cref="UserWritableDir"/>, the one subtree that stays user-writable when the folder is locked.
/// </summary>
public static class PolicyPaths
{
    public static string MachinePolicyDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alrolio");

    public static string MachinePolicyPath => Path.Combine(MachinePolicyDir, "machine-policy.json");
    public static string MachinePolicyEtagPath => Path.Combine(MachinePolicyDir, "machine-policy.etag.json");
    public static string MachineEffectiveGuardPath => Path.Combine(MachinePolicyDir, "guard-effective.json");
    public static string MachineCatalogPath => Path.Combine(MachinePolicyDir, "catalog.json");
    public static string MachinePacPath => Path.Combine(MachinePolicyDir, "proxy.pac");
    public static string MachineCaBundlePath => Path.Combine(MachinePolicyDir, "ca-bundle.pem");
    public static string FileVerdictsDir => Path.Combine(MachinePolicyDir, "file-verdicts");

    public static string UserWritableDir => Path.Combine(MachinePolicyDir, "UserWritable");
    public static string CaptureSpoolDir => Path.Combine(UserWritableDir, "capture-spool");
    public static string LegacyCaptureSpoolDir => Path.Combine(MachinePolicyDir, "capture-spool");
    public static string FileScanSpoolDir => Path.Combine(UserWritableDir, "file-scan-spool");
    public static string LegacyFileScanSpoolDir => Path.Combine(MachinePolicyDir, "file-scan-spool");
    public static string PendingMachineConfigPath => Path.Combine(UserWritableDir, "pending-machine-config.json");
    public static string PendingCapturePath => Path.Combine(UserWritableDir, "pending-capture.json");

    /// <summary>The per-user fallback when the machine subtree can't be written: LocalApplicationData\Alrolio.</summary>
    public static string FallbackUserDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Alrolio");

    /// <summary>The fallback folder in every user profile on the device.</summary>
    public static IEnumerable<string> AllProfileFallbackDirs() =>
        UserProfiles.Enumerate().Select(home => OperatingSystem.IsWindows()
            ? Path.Combine(home, "AppData", "Local", "Alrolio")
            : Path.Combine(home, ".local", "share", "Alrolio"));
}
