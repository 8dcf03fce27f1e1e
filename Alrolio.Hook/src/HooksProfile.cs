using System.Text.Json;

namespace Alrolio.Hook;

/// <summary>The enforcement resolved for this device (<c>~/.alrolio/guard-effective.json</c>).
/// The hook consults it to decide whether its harness is on, which hook events it owns and the
/// tool matchers — so turning the toggles off in Settings actually stands those layers down. The
/// switch sits at the HARNESS tier: each managed interceptor is its own tool (see the desktop
/// <c>snapshot.go</c> harnessMap), and the harness fires every hook the guard downloaded, so a
/// switched-off harness stands its whole group down (enabled=false, events all false). In profile
/// <c>managed-settings</c> (incl. <c>mcp</c>) this replaces the fixed per-harness default: the
/// desktop app compiles the switches into the managed settings, and the hook honours them at
/// runtime.</summary>
public sealed class HooksProfile
{
    /// <summary>tool names a managed surface must always carry, whatever the profile says — the
    /// same floor the desktop compiler enforces (snapshot.go mustHaveTools).</summary>
    public static readonly string[] Required = { "Bash", "Edit", "Write", "Read", "Grep", "WebFetch" };

    /// <summary>The harness on/off, ONE per interceptor. A switched-off harness is enabled=false and
    /// every one of its events false (the hook owns the whole group and fires it all at once);
    /// reaching the hook at all means its harness is on.</summary>
    public bool Enabled { get; init; }

    /// <summary>event name -> want; absent = use the profile default, so an older agent keeps today's posture.
    /// When adapting a hook the desktop app wants OFF, the hook does NOT register that event — the
    /// consequence being that its session-end report stops working too (no events = maybe nothing
    /// starts it)</summary>
    public Dictionary<string, bool>? Events { get; init; }

    /// <summary>Tool matchers the harness must surface, in enforcement.PreToolUse ORDER — the hook rewrites the toggled group's own <c>matcher</c> field to exactly this (a harness that knows the matcher only via each event's config, e.g. Amp's yaml <c>tools:</c> match lists, rewrites that list instead — spec in desktop snapshot.go matchersFor). Honoured only in managed-settings (the hook then OWNS the group and writes the settings file); guarantees the Required names; null/empty = use the fallback.</summary>
    public List<string>? Matchers { get; init; }

    /// <summary>Want a hook event, falling back for events the desktop app doesn't name.</summary>
    public bool Wants(string ev, bool def) =>
        Events is not null && Events.TryGetValue(ev, out var v) ? v : def;

    /// <summary>The PreToolUse matcher the harness must surface: the resolved list when the guard
    /// compiled one for this device, else <paramref name="fallback"/>; the Required names always ride along.</summary>
    public string Matcher(string fallback)
    {
        // An empty or absent resolved list falls back; the fallback is split on '|' with empty
        // segments dropped, so "Bash||Edit" yields two names.
        var parts = Matchers is { Count: > 0 }
            ? new List<string>(Matchers)
            : new List<string>(fallback.Split('|', StringSplitOptions.RemoveEmptyEntries));

        // Required names missing from the list are appended after it in Required order, so list
        // order is kept. Example: ["Task"] becomes "Task|Bash|Edit|Write|Read|Grep|WebFetch".
        foreach (var r in Required)
        {
            // Comparison is ordinal and case-sensitive here, so "bash" does not satisfy "Bash" and
            // both end up in the result.
            if (!parts.Contains(r))
            {
                parts.Add(r);
            }
        }
        return string.Join("|", parts);
    }

    /// <summary>Reads the app's harness profile; null = no guard config (no resolved state) / every harness is on.</summary>
    public static HooksProfile? Load(string tool)
    {
        try
        {
            var file = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".alrolio", "guard-effective.json");
            if (!File.Exists(file))
            {
                return null;
            }

            // Any read or parse failure lands in the catch below and yields null, the same answer
            // as a missing file.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(file));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // The per-harness block is looked up at root "hooks" first, then under
            // "effective.hooks"; a non-object at either place counts as absent.
            var hooksEl = root.TryGetProperty("hooks", out var h) && h.ValueKind == JsonValueKind.Object
                ? h
                : (root.TryGetProperty("effective", out var eff) && eff.ValueKind == JsonValueKind.Object &&
                   eff.TryGetProperty("hooks", out var eh) && eh.ValueKind == JsonValueKind.Object)
                    ? (JsonElement?)eh
                    : null;
            // A tool with no object entry returns null, which callers read as "harness on, use
            // defaults".
            if (hooksEl is not { } hooks || !hooks.TryGetProperty(tool, out var p) || p.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Enabled defaults to true; only a literal JSON false switches it off, so a string,
            // number or null value leaves the harness on.
            var enabled = true;
            if (p.TryGetProperty("enabled", out var en))
            {
                enabled = en.ValueKind != JsonValueKind.False;
            }

            // Events stays null when the key is missing or not an object, so Wants falls back to
            // its default for every event.
            Dictionary<string, bool>? events = null;
            if (p.TryGetProperty("events", out var ev) && ev.ValueKind == JsonValueKind.Object)
            {
                events = new Dictionary<string, bool>(StringComparer.Ordinal);
                foreach (var kv in ev.EnumerateObject())
                {
                    // Non-boolean event values are skipped, so those events also fall back to the
                    // default rather than reading as off.
                    if (kv.Value.ValueKind == JsonValueKind.True)
                    {
                        events[kv.Name] = true;
                    }
                    else if (kv.Value.ValueKind == JsonValueKind.False)
                    {
                        events[kv.Name] = false;
                    }
                }
            }

            List<string>? matchers = null;
            if (p.TryGetProperty("matchers", out var mt) && mt.ValueKind == JsonValueKind.Array)
            {
                // An array of only non-strings yields an empty list, which Matcher treats like no
                // list and falls back.
                matchers = new List<string>();
                foreach (var t in mt.EnumerateArray())
                {
                    if (t.ValueKind == JsonValueKind.String)
                    {
                        matchers.Add(t.GetString() ?? "");
                    }
                }
            }

            return new HooksProfile { Enabled = enabled, Events = events, Matchers = matchers };
        }
        catch
        {
            return null;
        }
    }
}
