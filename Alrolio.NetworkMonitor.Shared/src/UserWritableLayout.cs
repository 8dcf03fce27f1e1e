/*
 * Provisions and checks Windows ACLs for a machine policy directory tree, and picks where per-user
 * data is written and read. Reconcile creates a Users-writable subtree and grants it its own
 * protected ACL, re-grants the legacy paths, and then locks the policy root to read-only for Users
 * only when asked and when nothing failed. Unlock reverses only that root lock, and Inspect
 * reports the current state from ACLs alone. ResolveWritable picks a writable target by probing
 * with a real file write and caches the answer per relative path. AllSourceDirs and CollectFiles
 * gather the same relative path from every location where writers may have put it.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;

namespace Alrolio.NetworkMonitor.Shared;

[SupportedOSPlatform("windows")]
public static class UserWritableLayout
{
    /// <summary>
    /// The paths are wrapped in delegates so they are read from PolicyPaths at each use rather than
    /// once when the type loads.
    /// </summary>
    private static readonly Func<string>[] UserSubdirs = new Func<string>[]
    {
        () => PolicyPaths.CaptureSpoolDir,
        () => PolicyPaths.FileScanSpoolDir,
        () => BrowserFamily.MarkerDir,
    };

    private static readonly Func<string>[] LegacyPaths = new Func<string>[]
    {
        () => PolicyPaths.LegacyCaptureSpoolDir,
        () => PolicyPaths.LegacyFileScanSpoolDir,
        () => BrowserFamily.LegacyMarkerDir,
    };

    // Built on use, so the type still loads where Windows principals don't exist.
    internal static SecurityIdentifier Users => new(WellKnownSidType.BuiltinUsersSid, null);
    internal static SecurityIdentifier LocalSystem => new(WellKnownSidType.LocalSystemSid, null);
    internal static SecurityIdentifier Admins => new(WellKnownSidType.BuiltinAdministratorsSid, null);

    private const InheritanceFlags SubtreeInherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    /// <summary>
    /// Reads the lock switch from the policy JSON, looking under "effective" first and falling back
    /// to the root object. {"effective":{"windows_lock_policy_dir":true}} and
    /// {"windows_lock_policy_dir":true} both give true. Bad JSON, a missing key, a JSON null, or a
    /// non-boolean value such as "true" all end as false, either by the key check or by the catch.
    /// </summary>
    public static bool LockEnabledFromEffective(string json)
    {
        try
        {
            var root = JsonNode.Parse(json) as JsonObject;
            var effective = root?["effective"] as JsonObject ?? root;
            if (effective == null || !effective.ContainsKey("windows_lock_policy_dir")) return false;
            return effective["windows_lock_policy_dir"]!.GetValue<bool>();
        }
        catch { return false; }
    }

    /// <summary>
    /// Blocked holds readable reasons why the lock was not applied or not verified. LegacyPreserved
    /// holds the file names of legacy paths that still grant Users write access.
    /// </summary>
    public sealed record LayoutStatus(
        bool Locked,
        bool UserDirWritable,
        string[] Blocked,
        string[] LegacyPreserved);

    // Ensure ProgramData\Alrolio\UserWritable exists and is user-writable, and lock ProgramData\Alrolio only
    // when enableLock is true (the effective windows_lock_policy_dir guard).
    public static LayoutStatus Reconcile(Action<string>? log = null, bool enableLock = false)
    {
        // Every failure is collected here rather than thrown, and any entry at all stops the lock
        // later on.
        var blocked = new List<string>();
        var legacyPreserved = new List<string>();

        var userDir = PolicyPaths.UserWritableDir;
        // Provision the subtree independently of the lock.
        try
        {
            Directory.CreateDirectory(userDir);
            GrantUsersModify(userDir);
            // Each subdirectory gets its own protected ACL, so the read-only rules the lock makes
            // inheritable on the root never reach it.
            foreach (var sub in UserSubdirs)
            {
                var d = sub();
                Directory.CreateDirectory(d);
                GrantUsersModify(d);
            }
        }
        catch (Exception e)
        {
            blocked.Add($"could not prepare {userDir} ({e.GetType().Name}: {e.Message})");
        }

        // blocked can only hold the preparation error at this point, so a failed setup skips the
        // re-read and leaves userDirOk false.
        bool userDirOk = blocked.Count == 0 && UsersHaveModify(userDir)
                         && UserSubdirs.All(s => SafeUsersHaveModify(s()));
        if (blocked.Count == 0 && !userDirOk)
            blocked.Add(userDir + " does not declare Users:Modify after being set");

        // Legacy paths: re-assert Users:Modify where they exist. If one can't be re-asserted the lock
        // must not be applied, or writes to it silently break.
        foreach (var g in LegacyPaths)
        {
            var dir = g();
            try
            {
                // When locking, create the legacy dir so the first write still has a target.
                if (enableLock) Directory.CreateDirectory(dir);
                // Without the lock, legacy directories that do not exist are left alone. The
                // existence check also keeps the re-grant from throwing on a missing path.
                if (!Directory.Exists(dir))
                    continue;

                GrantUsersModify(dir);
                // The re-read confirms the grant took effect; only the name is kept, for the log
                // and the status.
                if (UsersHaveModify(dir)) legacyPreserved.Add(Path.GetFileName(dir));
                else blocked.Add("legacy " + Path.GetFileName(dir) + " lost Users:Modify");
            }
            catch (Exception e)
            {
                blocked.Add($"legacy {Path.GetFileName(dir)} ({e.GetType().Name})");
            }
        }

        // Legacy single-file log
        var legacyLog = Path.Combine(PolicyPaths.MachinePolicyDir, "cowork-watcher.log");
        try
        {
            // The empty file is created only when locking, because after the lock Users could no
            // longer create it in the root.
            if (enableLock && !File.Exists(legacyLog))
                using (File.Create(legacyLog)) { }
            if (File.Exists(legacyLog))
            {
                GrantUsersModifyFile(legacyLog);
                legacyPreserved.Add("cowork-watcher.log");
            }
        }
        catch (Exception e)
        {
            blocked.Add("legacy cowork-watcher.log (" + e.GetType().Name + ")");
        }

        bool locked = false;
        if (!enableLock)
        {
            // A disabled lock is also recorded in Blocked, so a Reconcile call with enableLock
            // false never returns an empty Blocked.
            blocked.Add("not enabled (guard windows_lock_policy_dir is off)");
            log?.Invoke("UserWritableLayout: per-user subtree ready at " + userDir + "; directory lock not enabled" +
                        (legacyPreserved.Count > 0 ? "; legacy paths served: " + string.Join(", ", legacyPreserved) : ""));
        }
        else if (blocked.Count == 0)
        {
            try
            {
                // This is reached only when enableLock is true and no provisioning or legacy step
                // reported a problem.
                LockPolicyDir();
                // A verified apply must prove that broad groups no longer hold write bits, not merely that the
                // desired ACL was written.
                locked = !UsersCanWriteDir(PolicyPaths.MachinePolicyDir);
                // The check reads back the effective ACL, including inherited entries, from the
                // directory itself.
                if (!locked) blocked.Add("the lock was applied but Users still hold write");
            }
            catch (Exception e)
            {
                blocked.Add($"lock failed ({e.GetType().Name}: {e.Message})");
            }
        }
        else
        {
            // A lock that was attempted but failed or did not verify is not logged here; it shows
            // up only in the returned Blocked and in Locked being false.
            log?.Invoke("UserWritableLayout: NOT locking ProgramData\\Alrolio -- " + string.Join("; ", blocked));
        }

        if (locked)
            log?.Invoke("UserWritableLayout: ProgramData\\Alrolio is locked; per-user writes go to " + userDir +
                        (legacyPreserved.Count > 0 ? "; legacy paths still served: " + string.Join(", ", legacyPreserved) : ""));

        return new LayoutStatus(locked, userDirOk, blocked.ToArray(), legacyPreserved.ToArray());
    }

    // The inverse of Reconcile's lock step: restore Users:Modify on ProgramData\Alrolio. The per-user subtree
    // and legacy paths keep their own grants and are untouched.
    public static bool Unlock(Action<string>? log = null)
    {
        try
        {
            var sec = new DirectorySecurity();
            // Unprotected, so the root again inherits from its parent; inherited entries already
            // present are kept.
            sec.SetAccessRuleProtection(false, true);
            sec.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, SubtreeInherit, PropagationFlags.None, AccessControlType.Allow));
            sec.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl, SubtreeInherit, PropagationFlags.None, AccessControlType.Allow));
            // The same Users rights that GrantUsersModify sets, so create, append and delete come
            // back but permission and owner changes do not.
            sec.AddAccessRule(new FileSystemAccessRule(Users,
                FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                SubtreeInherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(PolicyPaths.MachinePolicyDir).SetAccessControl(sec);
            log?.Invoke("UserWritableLayout: ProgramData\\Alrolio unlocked (Users:Modify restored)");
            return true;
        }
        catch (Exception e)
        {
            log?.Invoke($"UserWritableLayout: unlock failed ({e.GetType().Name}: {e.Message})");
            return false;
        }
    }

    /// <summary>
    /// Derives the status from ACLs only, without changing anything. Blocked is always empty here,
    /// and LegacyPreserved lists legacy directories that exist whether or not they still grant
    /// Users access. If the root's ACL cannot be read, SafeUsersCanWriteDir returns false, so
    /// Locked reports true.
    /// </summary>
    public static LayoutStatus Inspect()
    {
        var userDir = PolicyPaths.UserWritableDir;
        return new LayoutStatus(
            Locked: !SafeUsersCanWriteDir(PolicyPaths.MachinePolicyDir),
            UserDirWritable: SafeUsersHaveModify(userDir),
            Blocked: Array.Empty<string>(),
            LegacyPreserved: LegacyPaths.Select(g => g()).Where(d => { try { return Directory.Exists(d); } catch { return false; } })
                                        .Select(Path.GetFileName).ToArray()!);
    }

    // ----- reader fallback -----
    //
    // ResolveWritable() returns the per-user path if it can be written, otherwise the per-profile fallback;
    // the result is cached for ResolveTtl. Readers use AllSourceDirs()/CollectFiles, which consult the
    // per-user path, the legacy machine path and every known profile's fallback.
    private static readonly ConcurrentDictionary<string, (string Path, DateTime At)> _resolved = new();
    /// <summary>
    /// Example: a path resolved at 10:00 is reused until 10:05, and the first call after that
    /// probes the disk again.
    /// </summary>
    private static readonly TimeSpan ResolveTtl = TimeSpan.FromMinutes(5);

    public static string ResolveWritable(string relative, Action<string>? log = null)
    {
        // Entries are keyed by the relative path only. Two threads that miss at the same time both
        // probe, and the last write to the dictionary wins.
        if (_resolved.TryGetValue(relative, out var cached) && DateTime.UtcNow - cached.At < ResolveTtl)
            return cached.Path;
        var resolved = ResolveWritableUncached(relative, log);
        _resolved[relative] = (resolved, DateTime.UtcNow);
        return resolved;
    }

    /// <summary>
    /// Tries the per-user path, then the profile fallback. If neither passes the probe it still
    /// returns the per-user path, so callers always get a path and the later write is what fails.
    /// </summary>
    private static string ResolveWritableUncached(string relative, Action<string>? log)
    {
        var user = Path.Combine(PolicyPaths.UserWritableDir, relative);
        if (CanReallyWrite(user)) return user;
        var fallback = Path.Combine(PolicyPaths.FallbackUserDir, relative);
        log?.Invoke("UserWritableLayout: " + user + " is not writable; using " + fallback);
        if (CanReallyWrite(fallback)) return fallback;
        log?.Invoke($"UserWritableLayout: neither {user} nor {fallback} is writable");
        return user;
    }

    // Every existing source dir to read a publishable directory from: per-user, legacy machine, then every
    // known profile's fallback.
    public static IEnumerable<string> AllSourceDirs(string relative)
    {
        // The order is fixed: per-user, then legacy machine, then profile fallbacks. Only
        // directories that exist at enumeration time are yielded, and the sequence is lazy, so
        // checks happen as the caller iterates.
        var user = Path.Combine(PolicyPaths.UserWritableDir, relative);
        if (DirExists(user)) yield return user;
        var legacy = Path.Combine(PolicyPaths.MachinePolicyDir, relative);
        if (DirExists(legacy)) yield return legacy;
        foreach (var baseDir in PolicyPaths.AllProfileFallbackDirs())
        {
            var d = Path.Combine(baseDir, relative);
            if (DirExists(d)) yield return d;
        }
    }

    // Files across all source dirs (duplicates are not removed).
    public static string[] CollectFiles(string relative, string pattern)
    {
        var found = new List<string>();
        foreach (var d in AllSourceDirs(relative))
        {
            // A directory that cannot be listed, for example one removed since it was yielded, is
            // skipped silently rather than failing the whole collection.
            try { found.AddRange(Directory.GetFiles(d, pattern)); } catch { }
        }
        return found.ToArray();
    }

    /// <summary>
    /// Proves write access by creating a uniquely named file with CreateNew, which fails instead of
    /// overwriting if the name already exists. The using declaration closes the stream at the end
    /// of the try block, before finally deletes the probe. Any exception, including failing to
    /// create the directory, gives false.
    /// </summary>
    public static bool CanReallyWrite(string dir)
    {
        var probe = Path.Combine(dir, ".alrolio-write-probe-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Create a missing fallback itself — the AppData fallback tree is intentionally creatable; only an
            // existing-but-unwritable dir (or one we can't create) should fail the probe.
            Directory.CreateDirectory(dir);
            using var fs = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch { return false; }
        finally { try { if (File.Exists(probe)) File.Delete(probe); } catch { } }
        return true;
    }

    private static void GrantUsersModify(string dir)
    {
        // A link a user planted in its place would carry the grant to the link's target.
        if (new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException(dir + " is a reparse point");
        // The protected ACL with preserveInheritance false drops every inherited entry, so the
        // directory ends with exactly these three explicit rules, all inheritable to files and
        // subfolders.
        var sec = new DirectorySecurity();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        sec.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl,
            SubtreeInherit, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl,
            SubtreeInherit, PropagationFlags.None, AccessControlType.Allow));
        // Users get create, append, delete, attribute and extended-attribute writes, but not
        // ChangePermissions or TakeOwnership, so they cannot rewrite this ACL.
        sec.AddAccessRule(new FileSystemAccessRule(Users,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            SubtreeInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(dir).SetAccessControl(sec);
    }

    /// <summary>
    /// The file version of GrantUsersModify. The rules carry no inheritance flags, since a file has
    /// no children. On a file, the ListDirectory, CreateFiles and AppendData bits act as read,
    /// write and append data.
    /// </summary>
    private static void GrantUsersModifyFile(string path)
    {
        if (new FileInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException(path + " is a reparse point");
        var sec = new FileSecurity();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        sec.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Users,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(sec);
    }

    /// <summary>
    /// Replaces the root's DACL with a protected one, so nothing is inherited from ProgramData.
    /// Because its rules are inheritable, children that inherit also become read-only for Users;
    /// the subtree and legacy paths keep their own protected grants.
    /// </summary>
    private static void LockPolicyDir()
    {
        var sec = new DirectorySecurity();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        sec.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl,
            SubtreeInherit, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl,
            SubtreeInherit, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(Users,
            // Users keep read and traverse only on the root; no create, append or delete rights.
            FileSystemRights.ListDirectory | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            SubtreeInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(PolicyPaths.MachinePolicyDir).SetAccessControl(sec);
    }

    /// <summary>
    /// Counts as granted when any Allow rule for Users, explicit or inherited, includes
    /// CreateFiles; other bits and Deny rules are not examined. It throws if the ACL cannot be
    /// read, which the Safe wrapper turns into false.
    /// </summary>
    private static bool UsersHaveModify(string dir)
    {
        var rules = new DirectoryInfo(dir).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>();
        return rules.Any(r => r.AccessControlType == AccessControlType.Allow
                              && Equals(r.IdentityReference as SecurityIdentifier, Users)
                              && (r.FileSystemRights & FileSystemRights.CreateFiles) != 0);
    }

    private static bool SafeUsersHaveModify(string dir)
    {
        try { return UsersHaveModify(dir); } catch { return false; }
    }

    internal static bool UsersCanWriteDir(string dir) => UsersCanWrite(new DirectoryInfo(dir).GetAccessControl());

    /// <summary>
    /// True when any Allow rule for Users, Authenticated Users or Everyone carries a bit that
    /// allows creating, appending, deleting, or changing permissions or owner. Deny rules are not
    /// weighed, so a denied right still counts as writable here. Reconcile and Inspect both derive
    /// Locked as the negation of this.
    /// </summary>
    internal static bool UsersCanWrite(FileSystemSecurity security)
    {
        var rules = security
            .GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>();
        // Authenticated Users and Everyone are checked as well, since either group would also let
        // any user write the root.
        var broad = new[] { Users, new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), new SecurityIdentifier(WellKnownSidType.WorldSid, null) };
        return rules.Any(r => r.AccessControlType == AccessControlType.Allow
                              && broad.Contains(r.IdentityReference as SecurityIdentifier)
                              && (r.FileSystemRights & (FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                                  FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0);
    }

    private static bool SafeUsersCanWriteDir(string dir)
    {
        try { return UsersCanWriteDir(dir); } catch { return false; }
    }

    internal static bool DirExists(string d)
    {
        try { return Directory.Exists(d); } catch { return false; }
    }
}
