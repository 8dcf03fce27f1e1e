/*
 * Reports whether a coding-agent CLI will run the injected hook command by reading hook
 * registrations from each Windows user profile's settings file and from the machine-wide managed
 * settings files. Scan lists profiles from the registry, inspects each settings file through
 * InspectPath, merges the managed files through InspectManaged, and passes everything to
 * Summarize. Summarize folds the managed events into every profile and builds the device-level
 * Summary and its text. A source counts as enforcing only when an entry accepted by IsOurs is
 * registered under PreToolUse. AddMissing is the write side: it appends entries for missing events
 * to one user's settings file and replaces that file through a temporary copy.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Whether this machine's coding-agent CLIs will run the injected `wax-hook` command on each tool call.
/// It reads the hooks of every user profile's <c>.claude\settings.json</c> and of the machine's managed settings.
/// <c>Scan</c> collects the state of every profile; <c>Summarize</c> turns that into the device answer.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HookRegistration
{
    /// <summary>Text that marks a hook command as ours.</summary>
    private const string HookMarker = "wax-hook";

    /// <summary>The event that governs; a profile with it registered counts as enforcing.</summary>
    public const string EnforcingEvent = "PreToolUse";

    /// <summary>
    /// The managed tier's files: <c>managed-settings.json</c> first, then every <c>*.json</c> in the sibling
    /// <c>managed-settings.d</c> directory, sorted ordinally.
    /// </summary>
    public static IReadOnlyList<(string User, string Path)> ManagedSources()
    {
        // The main file is always listed first, even when it does not exist, in which case
        // InspectPath returns empty state for it. Drop-ins follow in ordinal order, and that order
        // decides which matcher InspectManaged keeps.
        var sources = new List<(string User, string Path)>();
        try
        {
            // Any exception from the folder lookup or the enumeration ends the list early, so the
            // result can be partial or empty.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ClaudeCode");
            sources.Add(("managed", Path.Combine(dir, "managed-settings.json")));
            var dropIns = Path.Combine(dir, "managed-settings.d");
            if (Directory.Exists(dropIns))
                foreach (var path in Directory.EnumerateFiles(dropIns, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                    sources.Add(("managed-dropin", path));
        }
        catch { }
        return sources;
    }

    /// <summary>
    /// The union of the events our hook is registered for across the managed sources, in merge order, plus the
    /// labels of the sources that contributed any.
    /// </summary>
    public static (ProfileState State, IReadOnlyList<string> Present) InspectManaged(string profile = "claude-code",
        IEnumerable<(string User, string Path)>? sources = null)
    {
        // Example: if the main file registers PreToolUse and one drop-in registers PreToolUse and
        // Stop, present ends as [PreToolUse, Stop] after the ordinal sort, and labels as [managed,
        // managed-dropin].
        var present = new List<string>();
        string matcher = "";
        var labels = new List<string>();
        foreach (var (user, path) in sources ?? ManagedSources())
        {
            // Sources with none of our events add no label, so SettingsPresent on the merged
            // result means at least one source registered the hook, not merely that a file exists.
            var state = InspectPath("machine", path, profile);
            if (state.Events.Count == 0) continue;
            if (!labels.Contains(user)) labels.Add(user);
            foreach (var ev in state.Events)
                if (!present.Contains(ev)) present.Add(ev);
            // A source without a PreToolUse matcher reports "", which leaves matcher empty, so a
            // later source in merge order can still supply one.
            if (matcher.Length == 0) matcher = state.PreToolUseMatcher;
        }
        present.Sort(StringComparer.Ordinal);
        return (new ProfileState(User: "machine", SettingsPresent: labels.Count > 0, Events: present,
            present.Contains(EnforcingEvent), matcher), labels);
    }

    /// <summary>The managed tier plus every user profile found on the machine.</summary>
    public static Summary Scan(string profile = "claude-code")
    {
        // ToList forces the lazy registry enumeration, so each settings file is read once before
        // summarizing.
        var perUser = EnumerateProfiles().Select(p => Inspect(p.User, p.Home, profile)).ToList();
        var (managed, labels) = InspectManaged(profile);
        return Summarize(perUser, managed, labels);
    }

    /// <summary>
    /// Collapse the per-profile scan into the device answer. Pure: the result depends only on its inputs.
    /// </summary>
    public static Summary Summarize(IReadOnlyList<ProfileState> perUser, ProfileState managed,
        IReadOnlyList<string> managedLabels)
    {
        // When the managed tier has events, each profile is widened: its events become the sorted
        // union with the managed ones, it enforces if either side has PreToolUse, its own matcher
        // wins over the managed one, and SettingsPresent is forced true. Example: profile [Stop]
        // with managed [PreToolUse] gives [PreToolUse, Stop], enforcing.
        var users = perUser.Select(s => managed.Events.Count == 0 ? s : s with
        {
            Events = s.Events.Union(managed.Events, StringComparer.Ordinal).OrderBy(e => e, StringComparer.Ordinal).ToList(),
            HasEnforcingEvent = s.Events.Contains(EnforcingEvent) || managed.Events.Contains(EnforcingEvent),
            PreToolUseMatcher = s.PreToolUseMatcher.Length > 0 ? s.PreToolUseMatcher : managed.PreToolUseMatcher,
            SettingsPresent = true,
        }).ToList();
        // The "user" label is decided from the raw perUser states, so events merged in from the
        // managed tier do not count as user registrations.
        var providers = new List<string>(managedLabels);
        if (perUser.Any(s => s.Events.Count > 0)) providers.Add("user");
        var enforcing = users.Where(s => s.Enforcing).ToList();
        var notEnforcing = users.Where(s => !s.Enforcing).Select(s => s.User)
            .OrderBy(u => u).ToList();
        // The anchor is the enforcing profile with the most events or, if none enforce, the
        // profile with the most events. The sort is stable, so ties go to the earlier profile. It
        // is null only when there are no profiles.
        var anchor = enforcing.OrderByDescending(s => s.Events.Count).FirstOrDefault()
                     ?? users.OrderByDescending(s => s.Events.Count).FirstOrDefault();

        string text;
        // Branches are tried in order. The managed wording is chosen whenever every merged profile
        // enforces and the managed tier enforces, even if some profiles also registered PreToolUse
        // themselves.
        if (users.Count == 0 && managed.Enforcing)
            text = $"Guard enforcing through the managed registration ({managed.Events.Count} events); "
                   + "no user profiles found to check.";
        else if (users.Count == 0)
            text = "No user profiles found to check.";
        else if (notEnforcing.Count == 0 && managed.Enforcing)
            text = $"Guard enforcing for all {users.Count} profile(s) through the managed registration "
                   + $"({anchor?.Events.Count ?? 0} events).";
        else if (notEnforcing.Count == 0)
            text = $"Guard enforcing for all {users.Count} profile(s) ({anchor?.Events.Count ?? 0} events).";
        else if (enforcing.Count == 0)
            text = $"Guard NOT enforcing for any of {users.Count} profile(s) - {EnforcingEvent} is not registered, "
                   + "so this device is enrolled but ungoverned.";
        else
            text = $"Guard enforcing for {enforcing.Count} of {users.Count} profile(s); not enforcing for: {string.Join(", ", notEnforcing)}.";

        // Counting managed.Enforcing makes a device with a managed PreToolUse registration but no
        // profiles still report enforcing.
        var enforcingAny = enforcing.Count > 0 || managed.Enforcing;
        // With no anchor, the managed events are reported. The matcher falls back to the managed
        // one when the anchor's is missing or empty.
        return new Summary(
            enforcingAny,
            users.Count,
            enforcing.Count,
            notEnforcing,
            anchor?.Events ?? managed.Events,
            anchor?.PreToolUseMatcher is { Length: > 0 } ? anchor.PreToolUseMatcher : managed.PreToolUseMatcher,
            text,
            managed.Enforcing,
            providers);
    }

    /// <summary>Inspects <c>.claude\settings.json</c> under the given home directory.</summary>
    public static ProfileState Inspect(string user, string home, string profile = "claude-code")
    {
        return InspectPath(user, Path.Combine(home, ".claude", "settings.json"), profile);
    }

    /// <summary>The events our hook is registered for in one settings file.</summary>
    public static ProfileState InspectPath(string user, string path, string profile = "claude-code")
    {
        // SettingsPresent false means the file is missing. Every later early return, including the
        // catch for unreadable files or invalid JSON, reports the file as present with no events.
        var empty = new ProfileState(user, false, Array.Empty<string>(), false, "");
        try
        {
            if (!File.Exists(path)) return empty;
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return empty with { SettingsPresent = true };
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("hooks", out var hooks) || hooks.ValueKind != JsonValueKind.Object)
                return empty with { SettingsPresent = true };

            var events = new List<string>();
            var matcher = "";
            // Expected shape: "hooks" maps event names to arrays of groups, and each group holds
            // its own "hooks" array of entries. Values of any other shape are skipped without
            // error.
            foreach (var ev in hooks.EnumerateObject())
            {
                if (ev.Value.ValueKind != JsonValueKind.Array) continue;
                foreach (var group in ev.Value.EnumerateArray())
                {
                    if (group.ValueKind != JsonValueKind.Object || !group.TryGetProperty("hooks", out var entries)
                        || entries.ValueKind != JsonValueKind.Array) continue;
                    // An event is recorded once any of its groups holds at least one of our
                    // entries. Further matching groups do not add it again.
                    if (!entries.EnumerateArray().Any(e => IsOurs(e, profile))) continue;
                    if (!events.Contains(ev.Name)) events.Add(ev.Name);
                    // Only the first matching PreToolUse group with a string matcher sets it. An
                    // absent or non-string matcher leaves it empty for a later group to fill.
                    if (ev.Name == EnforcingEvent && matcher.Length == 0 && group.TryGetProperty("matcher", out var m)
                        && m.ValueKind == JsonValueKind.String)
                        matcher = m.GetString() ?? "";
                }
            }
            events.Sort(StringComparer.Ordinal);
            return new ProfileState(user, true, events, events.Contains(EnforcingEvent), matcher);
        }
        catch
        {
            return empty with { SettingsPresent = true };
        }
    }

    /// <summary>
    /// Appends a hook entry for each missing event to the user's settings file, writing through a temporary file.
    /// Returns false when nothing was written.
    /// </summary>
    public static bool AddMissing(string home, string hookCommand, IEnumerable<string> missing, string preToolUseMatcher,
        int timeoutSeconds = 5)
    {
        // A null sequence yields null and returns false. Blank names are dropped and duplicates
        // removed with case-sensitive comparison.
        var events = missing?.Where(e => !string.IsNullOrWhiteSpace(e)).Distinct().ToList();
        if (events == null || events.Count == 0) return false;
        var path = Path.Combine(home, ".claude", "settings.json");
        // The temporary file sits beside the target, so the final move stays within the same
        // directory.
        var temp = path + ".waxtmp";
        try
        {
            JsonObject root;
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path);
                // An empty file is treated as an empty object. A valid non-object root such as an
                // array returns false without writing, and unparsable text throws into the catch,
                // also returning false.
                if (string.IsNullOrWhiteSpace(text)) root = new JsonObject();
                else if (JsonNode.Parse(text) is JsonObject parsed) root = parsed;
                else return false;
            }
            else
            {
                root = new JsonObject();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            }

            // A "hooks" value that is absent or not an object is replaced by a new empty object.
            // At 204, a non-array value under an event is overwritten the same way.
            if (root["hooks"] is not JsonObject hooks)
            {
                hooks = new JsonObject();
                root["hooks"] = hooks;
            }
            foreach (var ev in events)
            {
                if (hooks[ev] is not JsonArray groups)
                {
                    groups = new JsonArray();
                    hooks[ev] = groups;
                }
                // Each event gets a new group appended after any existing groups. Nothing here
                // checks whether an equivalent entry is already present, so the caller must pass
                // only events that are actually missing.
                var entry = new JsonObject { ["type"] = "command", ["command"] = hookCommand, ["timeout"] = timeoutSeconds };
                var group = new JsonObject();
                // The matcher key is written only on the PreToolUse group and is omitted when
                // blank.
                if (ev == EnforcingEvent && !string.IsNullOrWhiteSpace(preToolUseMatcher))
                    group["matcher"] = preToolUseMatcher;
                group["hooks"] = new JsonArray { entry };
                groups.Add(group);
            }

            var output = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            // Re-parsing the serialized text before anything touches disk means a failure here
            // leaves the original file unchanged.
            using (JsonDocument.Parse(output)) { }
            File.WriteAllText(temp, output);
            // The overwrite replaces the settings file in one step. If the write or the move
            // throws, the catch removes the leftover temporary file.
            File.Move(temp, path, true);
            return true;
        }
        catch
        {
            try
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch { }
            return false;
        }
    }

    private static bool IsOurs(JsonElement entry, string profile)
    {
        if (entry.ValueKind != JsonValueKind.Object) return false;
        if (!entry.TryGetProperty("command", out var command) || command.ValueKind != JsonValueKind.String) return false;
        var text = command.GetString() ?? "";
        // The marker match is a case-insensitive substring test. The executable extracted by
        // HookCommand.ExecutableOf must then pass HookCommand.IsLive.
        if (!text.Contains(HookMarker, StringComparison.OrdinalIgnoreCase)) return false;
        if (!HookCommand.IsLive(HookCommand.ExecutableOf(text), null)) return false;

        // With no --profile flag the entry counts as claude-code. Example: "wax-hook.exe --profile
        // 'team'" yields team after quote trimming, compared case-insensitively. A trailing
        // --profile with no value is ignored because the loop stops one token early.
        var wired = "claude-code";
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (parts[i].Equals("--profile", StringComparison.OrdinalIgnoreCase))
            {
                wired = parts[i + 1].Trim('"', '\'');
                break;
            }
        }
        return wired.Equals(profile, StringComparison.OrdinalIgnoreCase);
    }

    internal static IEnumerable<(string User, string Home)> EnumerateProfiles()
    {
        // Homes are de-duplicated case-insensitively, so two SIDs pointing at one folder yield one
        // profile.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        RegistryKey? list = null;
        try
        {
            // If the ProfileList key cannot be opened, no profiles are yielded at all.
            list = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
        }
        catch { }
        if (list == null) yield break;

        using (list)
        {
            foreach (var sid in SafeSubKeyNames(list))
            {
                // Only S-1-5-21 SIDs, the local and domain user accounts, are kept. Well-known
                // system and service SIDs such as S-1-5-18 are skipped.
                if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)) continue;
                string? home = null;
                try
                {
                    using var key = list.OpenSubKey(sid);
                    home = key?.GetValue("ProfileImagePath") as string;
                }
                catch { }
                // The user name is the last path segment after trimming a trailing backslash, so
                // C:\Users\sam\ gives sam. The home folder must exist on disk.
                if (!string.IsNullOrWhiteSpace(home) && Directory.Exists(home) && seen.Add(home))
                    yield return (Path.GetFileName(home.TrimEnd('\\')), home);
            }
        }
    }

    /// <summary>
    /// Returning an empty array on failure makes the enumeration yield nothing instead of throwing.
    /// </summary>
    private static string[] SafeSubKeyNames(RegistryKey key)
    {
        try
        {
            return key.GetSubKeyNames();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>The hook state of one settings source.</summary>
    public sealed record ProfileState(
        string User,
        bool SettingsPresent,
        IReadOnlyList<string> Events,
        bool HasEnforcingEvent,
        string PreToolUseMatcher)
    {
        /// <summary>
        /// Enforcing is an alias for HasEnforcingEvent.
        /// </summary>
        public bool Enforcing => HasEnforcingEvent;
    }

    /// <param name="Enforcing">True when any profile, or the managed tier, has the <see cref="EnforcingEvent"/>.</param>
    /// <param name="ProfilesTotal">User profiles checked.</param>
    /// <param name="ProfilesEnforcing">User profiles that have the <see cref="EnforcingEvent"/>.</param>
    /// <param name="NotEnforcing">Users whose profile lacks the <see cref="EnforcingEvent"/>.</param>
    /// <param name="Events">The events of the profile with the most registered events, or the managed tier's.</param>
    /// <param name="Managed">True when the managed tier has the <see cref="EnforcingEvent"/>.</param>
    public sealed record Summary(
        bool Enforcing,
        int ProfilesTotal,
        int ProfilesEnforcing,
        IReadOnlyList<string> NotEnforcing,
        IReadOnlyList<string> Events,
        string PreToolUseMatcher,
        string Text,
        bool Managed = false,
        IReadOnlyList<string>? Sources = null);
}
