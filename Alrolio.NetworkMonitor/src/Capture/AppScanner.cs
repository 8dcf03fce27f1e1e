/*
 * Inventories catalog-listed applications on a Windows device and reports them to a server.
 * FetchCatalogAsync downloads the catalog. Scan then gathers five evidence sets once: registry
 * uninstall entries, package families, running processes, command-line binaries found on disk, and
 * editor extension folders. It runs MatchOne against those snapshots for each catalog entry, and
 * PostAsync sends the matches along with device details. Collection helpers swallow or log
 * per-item failures, so one unreadable key, package, process or folder drops only that item. Local
 * user profiles read from the registry widen the registry, binary and extension searches beyond
 * the current user.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor.Capture;

/// <summary>
/// Endpoint app-install scanner: fetches the curated app catalog, matches it
/// against what is installed or running on this device, and posts the result.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AppScanner
{
    /// <summary>Fetch the curated catalog.</summary>
    public static async Task<IReadOnlyList<CatalogApp>> FetchCatalogAsync(
        string apiUrl, string apiKey, ILog log, CancellationToken ct = default)
    {
        // Each call builds and disposes its own client with a 20-second timeout, so no connection
        // state carries over between fetch and post.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // TrimEnd('/') keeps the joined URL free of a double slash when the configured base URL
        // ends with one.
        using var msg = new HttpRequestMessage(
            HttpMethod.Get, apiUrl.TrimEnd('/') + "/api/alrolio/v1/endpoint/app-catalog/");
        msg.Headers.Add("X-Wax-Key", apiKey);
        using var resp = await http.SendAsync(msg, ct);
        // A non-2xx status throws HttpRequestException, so callers get an exception rather than an
        // empty catalog on server errors.
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<CatalogResponse>(ct);
        log.Notice($"app-catalog: fetched {body?.Apps.Count ?? 0} entries");
        // A null deserialized body yields an empty list, which makes Scan match nothing instead of
        // failing.
        return body?.Apps ?? new List<CatalogApp>();
    }

    /// <summary>
    /// Scan the device for installed/running catalog apps: Uninstall-key
    /// registry union + MSIX package enumeration + one-shot running-process
    /// snapshot + CLI binary probe + editor extension folders.
    /// </summary>
    public static IReadOnlyList<DiscoveredApp> Scan(IReadOnlyList<CatalogApp> catalog, ILog log)
    {
        // Every source is collected once before the loop, so each catalog entry is matched against
        // the same snapshot rather than rereading the registry or process table per entry.
        var installs = ReadInstalledFromRegistry(log);
        var msix = ReadMsixPackages(log);
        var running = SnapshotRunningProcesses();
        // The binary probe is the only source that takes the catalog, because it searches only for
        // the names listed in detect_binaries.
        var cliHits = ProbeCliBinaries(catalog);
        var extensions = InstalledExtensions();

        var matches = new List<DiscoveredApp>();
        foreach (var app in catalog)
        {
            // MatchOne returns null when an entry has no evidence at all, so the result keeps
            // catalog order and contains only matched entries.
            var m = MatchOne(app, installs, msix, running, cliHits, extensions);
            if (m is not null) matches.Add(m);
        }
        log.Notice($"scan: matched {matches.Count}/{catalog.Count} catalog entries");
        return matches;
    }

    /// <summary>POST the discovered set as a single body.</summary>
    public static async Task PostAsync(
        string apiUrl, string apiKey, IReadOnlyList<DiscoveredApp> apps, ILog log,
        CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Anonymous-object property names are serialized exactly as written, so the device fields
        // go out in snake_case. The apps records are named by their JsonPropertyName attributes.
        var body = new
        {
            device = new
            {
                machine_guid = HardwareIdentity.ReadOrUnknown(),
                hostname = Environment.MachineName,
                os = "Windows",
                os_version = Environment.OSVersion.Version.ToString(),
            },
            apps,
        };
        using var msg = new HttpRequestMessage(
            HttpMethod.Post, apiUrl.TrimEnd('/') + "/api/alrolio/v1/endpoint/device-apps/")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        msg.Headers.Add("X-Wax-Key", apiKey);
        using var resp = await http.SendAsync(msg, ct);
        // The response body is read before the status check so that a failure exception carries
        // the server's text; on success the same text is logged.
        var respBody = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"device-apps POST failed: HTTP {(int)resp.StatusCode} body={respBody}");
        log.Notice($"device-apps: posted {apps.Count} entries → {respBody}");
    }

    // --- internals ---------------------------------------------------------

    /// <summary>
    /// Catalog entry (snake_case JSON). bundle_ids is not used for matching on Windows.
    /// </summary>
    public sealed record CatalogApp(
        [property: JsonPropertyName("app_name")] string AppName,
        [property: JsonPropertyName("vendor")] string Vendor,
        [property: JsonPropertyName("runtime")] string Runtime,
        [property: JsonPropertyName("bundle_ids")] List<string> BundleIds,
        [property: JsonPropertyName("process_names")] List<string> ProcessNames,
        [property: JsonPropertyName("detect_binaries")] List<string> DetectBinaries,
        [property: JsonPropertyName("exe_names")] List<string> ExeNames,
        [property: JsonPropertyName("appx_ids")] List<string> AppxIds,
        [property: JsonPropertyName("extension_ids")] List<string> ExtensionIds);

    /// <summary>
    /// Wrapper for the catalog response; only its "apps" array is read.
    /// </summary>
    public sealed record CatalogResponse(
        [property: JsonPropertyName("apps")] List<CatalogApp> Apps);

    /// <summary>Device-reported entry (snake_case JSON).</summary>
    public sealed record DiscoveredApp(
        [property: JsonPropertyName("app_name")] string AppName,
        [property: JsonPropertyName("vendor")] string? Vendor,
        [property: JsonPropertyName("runtime")] string? Runtime,
        [property: JsonPropertyName("detection")] string Detection,
        [property: JsonPropertyName("bundle_id")] string? BundleId,
        [property: JsonPropertyName("binary_path")] string BinaryPath,
        [property: JsonPropertyName("process_name")] string ProcessName,
        [property: JsonPropertyName("extension_id")] string ExtensionId,
        [property: JsonPropertyName("version")] string Version);

    /// <summary>
    /// A profile's SID, used to build HKEY_USERS paths, paired with its home folder, used for
    /// file-system probes.
    /// </summary>
    private sealed record UserProfile(string Sid, string Home);

    /// <summary>
    /// Local user profiles (SID + home directory) from ProfileList.
    /// Local-only (no AD/Entra/Graph).
    /// </summary>
    private static IReadOnlyList<UserProfile> EnumerateUserProfiles()
    {
        // Any failure opening ProfileList returns whatever was gathered so far, possibly an empty
        // list, so callers simply search fewer homes.
        var profiles = new List<UserProfile>();
        try
        {
            using var profileList = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (profileList is null) return profiles;
            foreach (var sid in profileList.GetSubKeyNames())
            {
                // Only SIDs with the S-1-5-21- prefix are kept. This skips the well-known
                // service-account profiles such as S-1-5-18.
                if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)) continue;
                try
                {
                    using var k = profileList.OpenSubKey(sid);
                    var home = k?.GetValue("ProfileImagePath") as string;
                    // Profiles whose home folder no longer exists are dropped, so later path
                    // probes never build on a stale directory.
                    if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                        profiles.Add(new UserProfile(sid, home));
                }
                catch { }
            }
        }
        catch { }
        return profiles;
    }

    private sealed record InstallEntry(string Name, string Path, string Version);

    /// <summary>
    /// Registry-rooted hive walk enumerating Uninstall subkeys for catalog
    /// DisplayName matching. HKLM, HKCU plus the HKEY_USERS hive of every
    /// local user profile, so per-user installs are matched too.
    /// </summary>
    private static IReadOnlyList<InstallEntry> ReadInstalledFromRegistry(ILog log)
    {
        // The native and WOW6432Node views are both read so that 32-bit and 64-bit installers are
        // covered. HKCU adds the current user's own installs.
        var roots = new List<(RegistryKey Hive, string Path)>
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };
        foreach (var p in EnumerateUserProfiles())
        {
            // An HKEY_USERS\<SID> subtree is present only while that user's hive is loaded.
            // Otherwise OpenSubKey returns null and the root is skipped. Overlap with HKCU only
            // creates duplicate entries, which MatchOne tolerates because it takes the first hit.
            roots.Add((Registry.Users, p.Sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
            roots.Add((Registry.Users, p.Sid + @"\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"));
        }

        var entries = new List<InstallEntry>();
        foreach (var (hive, rootPath) in roots)
        {
            try
            {
                using var root = hive.OpenSubKey(rootPath);
                if (root is null) continue;
                foreach (var subName in root.GetSubKeyNames())
                {
                    try
                    {
                        using var sub = root.OpenSubKey(subName);
                        if (sub is null) continue;
                        var name = sub.GetValue("DisplayName") as string;
                        // Entries without a DisplayName have nothing to name-match against and are
                        // dropped.
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        var version = sub.GetValue("DisplayVersion") as string ?? "";
                        // InstallLocation is preferred and DisplayIcon is the fallback. Either
                        // string can then satisfy the exe-name path check in MatchOne; when both
                        // are absent the path is "".
                        var loc = sub.GetValue("InstallLocation") as string
                                  ?? sub.GetValue("DisplayIcon") as string ?? "";
                        entries.Add(new InstallEntry(name, loc, version));
                    }
                    catch { /* per-subkey failure is non-fatal */ }
                }
            }
            catch (Exception ex)
            {
                // A whole root that throws is logged and skipped, and the remaining roots are
                // still read.
                log.Notice($"uninstall scan: skipped {hive.Name}\\{rootPath} ({ex.Message})");
            }
        }
        return entries;
    }

    private sealed record MsixPackage(string FamilyName, string Version);

    /// <summary>
    /// AppX enumeration via the WinRT PackageManager projection.
    /// </summary>
    private static IReadOnlyList<MsixPackage> ReadMsixPackages(ILog log)
    {
        var pkgs = new List<MsixPackage>();
        try
        {
            // If constructing or querying the package manager throws outside the inner try, the
            // scan logs it and returns an empty list, so package evidence is simply absent.
            var pm = new Windows.Management.Deployment.PackageManager();
            IEnumerable<Windows.ApplicationModel.Package> all;
            // If the machine-wide query throws, the per-user query is tried instead.
            try { all = pm.FindPackages(); } // machine-wide
            catch { all = pm.FindPackagesForUser(""); } // current user
            foreach (var p in all)
            {
                try
                {
                    var family = p.Id?.FamilyName ?? "";
                    var v = p.Id?.Version;
                    var ver = v is null ? "" : $"{v.Value.Major}.{v.Value.Minor}.{v.Value.Build}.{v.Value.Revision}";
                    pkgs.Add(new MsixPackage(family, ver));
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            log.Notice($"msix scan: PackageManager unavailable ({ex.Message}) — skipping");
        }
        return pkgs;
    }

    private static IReadOnlyList<string> SnapshotRunningProcesses()
    {
        try
        {
            // ".exe" is appended so running names share the form of catalog exe names. A process
            // that exits mid-enumeration makes ProcessName throw; it becomes "" and is filtered
            // out. Duplicates are collapsed case-insensitively.
            return Process.GetProcesses()
                .Select(p => { try { return p.ProcessName + ".exe"; } catch { return ""; } })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// CLI probe: catalog detect_binaries carry no path strings, so PATH and
    /// the usual per-user and machine tool directories are searched for each
    /// binary (case-insensitive path compare).
    /// </summary>
    private sealed record CliHit(string CatalogBinary, string ResolvedPath);

    private static IReadOnlyList<CliHit> ProbeCliBinaries(IReadOnlyList<CatalogApp> catalog)
    {
        // Search dirs: PATH + per-user tool locations.
        var dirs = new List<string>();
        // PATH entries are split on ';', with blank segments removed and surrounding whitespace
        // trimmed.
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        var userProfiles = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
        userProfiles.AddRange(EnumerateUserProfiles().Select(p => p.Home));
        // The current user's home usually also appears in ProfileList, so homes are de-duplicated
        // before their tool folders are added.
        foreach (var home in userProfiles.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var local = Path.Combine(home, "AppData", "Local");
            var roaming = Path.Combine(home, "AppData", "Roaming");
            dirs.AddRange(new[]
            {
                Path.Combine(roaming, "npm"),
                Path.Combine(local, "Programs"),
                Path.Combine(home, ".local", "bin"),
                Path.Combine(home, ".bun", "bin"),
                Path.Combine(home, "scoop", "shims"),
                Path.Combine(local, "scoop", "shims"),
                Path.Combine(local, "Volta", "bin"),
                Path.Combine(local, "pnpm"),
                Path.Combine(local, "Yarn", "bin"),
                Path.Combine(local, "Microsoft", "WinGet", "Links"),
                Path.Combine(local, "fnm_multishells"),
                Path.Combine(home, "go", "bin"),
                Path.Combine(home, ".cargo", "bin"),
                Path.Combine(home, ".deno", "bin"),
                Path.Combine(local, "agy", "bin"),
            });
            try
            {
                var nvmDir = Path.Combine(roaming, "nvm");
                // Each version folder matching "v*" under this folder is searched as well.
                if (Directory.Exists(nvmDir))
                    dirs.AddRange(Directory.EnumerateDirectories(nvmDir, "v*"));
            }
            catch { }
        }
        // Machine-wide folders are added after all per-user folders.
        dirs.Add(@"C:\ProgramData\chocolatey\bin");
        dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs"));
        dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Go", "bin"));
        // De-duplication keeps the first occurrence, so the search order remains PATH, then
        // per-user folders, then machine folders, and each folder is probed once.
        dirs = dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // PATHEXT-style suffixes; extensionless last.
        string[] exts = { ".exe", ".cmd", ".ps1", ".bat", "" };
        // Tracks resolved file paths case-insensitively so the same file is reported only once,
        // even when several catalog entries list the same binary name.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hits = new List<CliHit>();
        foreach (var app in catalog)
        {
            foreach (var bin in app.DetectBinaries ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(bin)) continue;
                foreach (var dir in dirs)
                {
                    if (string.IsNullOrEmpty(dir)) continue;
                    if (!Directory.Exists(dir)) continue;
                    foreach (var ext in exts)
                    {
                        // For bin "tool" in folder D, the candidates are D\tool.exe, D\tool.cmd,
                        // D\tool.ps1, D\tool.bat and finally D\tool. Every one that exists is
                        // recorded, not just the first.
                        var candidate = Path.Combine(dir, bin + ext);
                        // A second catalog entry sharing the binary name gets no new hit. It still
                        // matches because MatchOne looks hits up by CatalogBinary name, not by the
                        // entry that produced them.
                        if (File.Exists(candidate) && seen.Add(candidate))
                            hits.Add(new CliHit(bin, candidate));
                    }
                }
            }
        }
        return hits;
    }

    /// <summary>
    /// Installed extension folder names (lower-cased) from the extension store
    /// of every supported editor, for every local user profile.
    /// </summary>
    private static IReadOnlySet<string> InstalledExtensions()
    {
        // Homes include the current user plus every local profile, so extensions installed under
        // other accounts are counted too.
        var homes = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        homes.AddRange(EnumerateUserProfiles().Select(p => p.Home));

        var folders = homes.Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(home => new[]
            {
                Path.Combine(home, ".vscode", "extensions"),
                Path.Combine(home, ".vscode-insiders", "extensions"),
                Path.Combine(home, ".cursor", "extensions"),
                Path.Combine(home, ".windsurf", "extensions"),
                Path.Combine(home, ".codeium", "windsurf", "extensions"),
                Path.Combine(home, ".vscodium", "extensions"),
                Path.Combine(home, ".antigravity", "extensions"),
            })
            .ToArray();

        // Keys are lower-cased before insertion. Ordinal lookups against lower-cased catalog ids
        // in MatchOne are therefore effectively case-insensitive.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dir in folders)
        {
            if (!Directory.Exists(dir)) continue;
            try
            {
                foreach (var entry in Directory.EnumerateDirectories(dir))
                {
                    var name = Path.GetFileName(entry);
                    if (string.IsNullOrEmpty(name) || name.StartsWith(".")) continue; // .init-lock / .obsolete
                    set.Add(name.ToLowerInvariant()); // case-folded Ordinal key
                }
            }
            catch { }
        }
        return set;
    }

    private static DiscoveredApp? MatchOne(
        CatalogApp app,
        IReadOnlyList<InstallEntry> installs,
        IReadOnlyList<MsixPackage> msix,
        IReadOnlyList<string> running,
        IReadOnlyList<CliHit> cliHits,
        IReadOnlySet<string> extensions)
    {
        // An install entry matches if its DisplayName contains the catalog app name, or if any exe
        // name appears in its path. It also matches if the exe name without extension appears in
        // its DisplayName: exe "tool.exe" matches DisplayName "Tool Setup" through "tool". The
        // first matching entry wins.
        var uninstall = installs.FirstOrDefault(e =>
            e.Name.Contains(app.AppName, StringComparison.OrdinalIgnoreCase)
            || (app.ExeNames ?? new List<string>()).Any(en =>
                   !string.IsNullOrEmpty(en) && (
                       e.Path.Contains(en, StringComparison.OrdinalIgnoreCase)
                       || e.Name.Contains(Path.GetFileNameWithoutExtension(en), StringComparison.OrdinalIgnoreCase))));

        // Package family names are matched against the catalog's appx_ids.
        var msixHit = msix.FirstOrDefault(p =>
            CatalogMatch.AppxFamilyMatches(app.AppxIds, p.FamilyName));

        // Candidate names are the catalog process names followed by the exe names. Each running
        // name passed in already ends in ".exe", and the comparison itself is delegated to
        // CatalogMatch.ProcessMatches.
        var procHit = running.FirstOrDefault(proc =>
            CatalogMatch.ProcessMatches(
                (app.ProcessNames ?? new List<string>()).Concat(app.ExeNames ?? new List<string>()),
                proc));

        // CLI hits are matched by catalog binary name, case-insensitively; the first hit in probe
        // order supplies the path.
        var cliHit = cliHits.FirstOrDefault(h => (app.DetectBinaries ?? new List<string>()).Any(b =>
            !string.IsNullOrEmpty(b) && h.CatalogBinary.Equals(b, StringComparison.OrdinalIgnoreCase)));

        // First catalog extension_id with a folder named exactly extId, or
        // starting extId+"-" followed by a digit, wins; the version is the
        // segment after that dash.
        var extensionId = "";
        var extensionVersion = "";
        foreach (var raw in app.ExtensionIds ?? new List<string>())
        {
            if (string.IsNullOrEmpty(raw)) continue;
            var wanted = raw.ToLowerInvariant();
            // For wanted "pub.ext", the folder "pub.ext-1.2.3-win32-x64" matches. "pub.ext-beta"
            // does not, because the character after the dash is not a digit, and "pub.extra" does
            // not either.
            var folder = extensions.FirstOrDefault(name =>
                name.Equals(wanted, StringComparison.Ordinal) // extension-id-only folder
                || (name.StartsWith(wanted + "-", StringComparison.Ordinal)
                    && name.Length > wanted.Length + 1
                    && char.IsDigit(name[wanted.Length + 1])));
            if (folder is not null)
            {
                extensionId = raw;
                if (folder.Length > wanted.Length + 1)
                    extensionVersion = folder[(wanted.Length + 1)..].Split('-')[0];
                break;
            }
        }

        // Install evidence is any of the uninstall, package, CLI or extension hits. Running
        // evidence comes only from the process snapshot.
        var hasInstall = uninstall is not null || msixHit is not null
                         || cliHit is not null || extensionId.Length > 0;
        var hasRunning = procHit is not null;
        if (!hasInstall && !hasRunning) return null;

        // An uninstall hit plus a running process gives "both". A running process alone gives
        // "running", and any install evidence alone gives "installed".
        var detection = hasInstall && hasRunning ? "both"
                        : hasRunning ? "running" : "installed";

        // Evidence priority: resolved CLI binary > uninstall install location > none.
        var path = cliHit?.ResolvedPath ?? uninstall?.Path ?? "";
        // The reported process name prefers the catalog's first process name, then the observed
        // running name, then the catalog's first exe name.
        var process = app.ProcessNames?.FirstOrDefault() ?? procHit ?? app.ExeNames?.FirstOrDefault() ?? "";
        // The version is taken from the uninstall entry, then the package, then the extension
        // folder. An empty extension version is turned into null so the chain falls through to "".
        var version = uninstall?.Version ?? msixHit?.Version
                      ?? (string.IsNullOrEmpty(extensionVersion) ? null : extensionVersion)
                      ?? "";

        // BundleId carries the matched package family name, or "" when no package matched.
        return new DiscoveredApp(
            AppName: app.AppName,
            Vendor: app.Vendor,
            Runtime: app.Runtime,
            Detection: detection,
            BundleId: msixHit?.FamilyName ?? "",
            BinaryPath: path,
            ProcessName: process,
            ExtensionId: extensionId,
            Version: version);
    }
}
