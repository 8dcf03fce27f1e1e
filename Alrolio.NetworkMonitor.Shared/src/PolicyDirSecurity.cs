using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Text;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Writes and audits the policy files in <see cref="PolicyPaths.MachinePolicyDir"/>. A write goes to
/// a temp sibling that is renamed over the target, so a reader never sees a torn file; on Windows the
/// file carries a protected DACL (SYSTEM and Administrators full control, Users read) so a standard
/// user can't rewrite the policy. Off Windows: the same atomic write, and an audit that finds nothing.
/// </summary>
public static class PolicyDirSecurity
{
    public sealed record Audit(string[] HardenedFiles, bool UsersCanWrite, string[] UserWritableFiles);

    /// <summary>The files the services write and read as policy; logs and user spools are not among them.</summary>
    private static string[] PolicyFiles() =>
    [
        PolicyPaths.MachinePolicyPath, PolicyPaths.MachinePolicyEtagPath, PolicyPaths.MachineEffectiveGuardPath,
        PolicyPaths.MachineCatalogPath, PolicyPaths.MachinePacPath, PolicyPaths.MachineCaBundlePath,
        AlrolioConfig.MachineConfigPath, DeviceIdentity.FilePath, QuarantineState.StatePath, BrowserHostGrant.GrantPath,
    ];

    public static bool WriteProtected(string path, string text, Action<string>? log) =>
        WriteProtected(path, new UTF8Encoding(false).GetBytes(text), log);

    public static bool WriteProtected(string path, byte[] data, Action<string>? log)
    {
        var tmp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(tmp, data);
            // The DACL is set on the temp file, so the target is never visible without it.
            if (OperatingSystem.IsWindows()) new FileInfo(tmp).SetAccessControl(ProtectedAcl());
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception e)
        {
            log?.Invoke($"PolicyDirSecurity: could not write {path} ({e.GetType().Name}: {e.Message})");
            try { File.Delete(tmp); } catch { }
            return false;
        }
    }

    /// <summary>Applies the protected DACL to every existing policy file, then audits.</summary>
    public static Audit HardenAndAudit(Action<string> log)
    {
        var hardened = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var f in PolicyFiles().Where(File.Exists))
            {
                try
                {
                    new FileInfo(f).SetAccessControl(ProtectedAcl());
                    hardened.Add(Path.GetFileName(f));
                }
                catch (Exception e)
                {
                    log($"PolicyDirSecurity: could not harden {f} ({e.GetType().Name}: {e.Message})");
                }
            }
        }
        var audit = AuditDirectory();
        if (audit.UserWritableFiles.Length > 0)
            log("PolicyDirSecurity: policy files users can still write: " + string.Join(", ", audit.UserWritableFiles));
        return audit with { HardenedFiles = hardened.ToArray() };
    }

    /// <summary>The same audit, changing nothing: can Users write the folder, and which policy files.</summary>
    public static Audit AuditDirectory()
    {
        if (!OperatingSystem.IsWindows()) return new Audit([], false, []);
        var dir = PolicyPaths.MachinePolicyDir;
        bool dirWritable;
        try { dirWritable = Directory.Exists(dir) && UserWritableLayout.UsersCanWriteDir(dir); }
        catch { dirWritable = false; }
        var writable = PolicyFiles().Where(f =>
        {
            try { return File.Exists(f) && UserWritableLayout.UsersCanWrite(new FileInfo(f).GetAccessControl()); }
            catch { return false; }
        }).Select(f => Path.GetFileName(f)).ToArray();
        return new Audit([], dirWritable, writable);
    }

    [SupportedOSPlatform("windows")]
    private static FileSecurity ProtectedAcl()
    {
        var sec = new FileSecurity();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        sec.AddAccessRule(new FileSystemAccessRule(UserWritableLayout.LocalSystem, FileSystemRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(UserWritableLayout.Admins, FileSystemRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(UserWritableLayout.Users, FileSystemRights.Read | FileSystemRights.Synchronize, AccessControlType.Allow));
        return sec;
    }
}
