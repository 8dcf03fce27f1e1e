using System.Text.Json;
using System.Text.RegularExpressions;
using Alrolio.NetworkMonitor.Capture;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.Hook;

/// <summary>A guard rule: a pattern matched against one tool's input (any tool when Tool is empty).</summary>
public sealed record GuardRule(string Name, string Tool, Regex Pattern, VerdictAction Action, string Message);

/// <summary>A path no tool may write to (or under) without this verdict.</summary>
public sealed record ProtectedPath(string Name, string Path, VerdictAction Action, string Message);

/// <summary>The effective guard config the hook enforces locally. 0 turns a file-count limit off.</summary>
public sealed class GuardConfig
{
    /// <summary>The secret types a prompt is checked for unless the config names its own: Dlp's
    /// built-in secret patterns, without its PII ones.</summary>
    public static readonly string[] DefaultSecretTypes =
    [
        "aws_key", "github_token", "slack_token", "google_api_key", "stripe_key", "alrolio_key",
        "private_key", "jwt", "connection_string", "api_key", "bearer", "labelled_secret",
    ];

    public bool DetectFileConflicts { get; init; } = true;
    public int MaxFileChanges { get; init; }
    public int WarnFileChanges { get; init; }
    public IReadOnlyList<GuardRule> Rules { get; init; } = [];
    public IReadOnlyList<ProtectedPath> ProtectedPaths { get; init; } = [];
    /// <summary>What an ask becomes where nobody will be asked.</summary>
    public VerdictAction AskFallback { get; init; } = VerdictAction.Deny;
    public VerdictAction SecretsAction { get; init; } = VerdictAction.Ask;
    public HashSet<string> SecretTypes { get; init; } = new(DefaultSecretTypes, StringComparer.Ordinal);
}

/// <summary>
/// Resolves the effective guard config from the guard policy the device already holds: the user's
/// ~/.alrolio/guard-effective.json, else the machine copy, under its <c>effective</c> object or at
/// the root. Keys: detect_file_conflicts, max_file_changes, warn_file_changes, rules
/// [{name, tool, pattern, action, message}], protected_paths [{name, path, action, message}],
/// ask_fallback, secrets_action, secret_types. No file gives the built-in defaults, with no rules.
/// </summary>
public sealed class HookHandler
{
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string[] Sources => [Path.Combine(Home, ".alrolio", "guard-effective.json"), PolicyPaths.MachineEffectiveGuardPath];

    public GuardConfig LoadEffectiveConfig(string cwd) => Load(cwd).Config;

    /// <summary>What --explain prints: the resolved values, the file they came from and the keys
    /// that file left to the defaults.</summary>
    public Dictionary<string, object?> ExplainEffectiveConfig(string cwd)
    {
        var (c, source, defaulted) = Load(cwd);
        return new Dictionary<string, object?>
        {
            ["cwd"] = cwd,
            ["searched"] = Sources,
            ["source"] = source ?? "built-in defaults",
            ["defaulted"] = defaulted,
            ["detect_file_conflicts"] = c.DetectFileConflicts,
            ["max_file_changes"] = c.MaxFileChanges,
            ["warn_file_changes"] = c.WarnFileChanges,
            ["ask_fallback"] = Name(c.AskFallback),
            ["secrets_action"] = Name(c.SecretsAction),
            ["secret_types"] = c.SecretTypes.Order(StringComparer.Ordinal).ToList(),
            ["custom_dlp_types"] = Dlp.CustomTypes.Order(StringComparer.Ordinal).ToList(),
            ["rules"] = c.Rules.Select(r => new Dictionary<string, object?>
            {
                ["name"] = r.Name, ["tool"] = r.Tool.Length == 0 ? "*" : r.Tool, ["pattern"] = r.Pattern.ToString(),
                ["action"] = Name(r.Action), ["message"] = r.Message,
            }).ToList(),
            ["protected_paths"] = c.ProtectedPaths.Select(p => new Dictionary<string, object?>
            {
                ["name"] = p.Name, ["path"] = p.Path, ["action"] = Name(p.Action), ["message"] = p.Message,
            }).ToList(),
        };
    }

    private static string Name(VerdictAction a) => a.ToString().ToLowerInvariant();

    private static (GuardConfig Config, string? Source, List<string> Defaulted) Load(string cwd)
    {
        foreach (var file in Sources)
        {
            if (!File.Exists(file)) continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllBytes(file));
                var root = doc.RootElement;
                var eff = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("effective", out var e)
                          && e.ValueKind == JsonValueKind.Object ? e : root;
                if (eff.ValueKind != JsonValueKind.Object) continue;
                var (config, defaulted) = FromJson(eff, cwd);
                return (config, file, defaulted);
            }
            catch
            {
                // An unreadable copy gives way to the next one.
            }
        }
        var none = FromJson(default, cwd);
        return (none.Config, null, none.Defaulted);
    }

    private static (GuardConfig Config, List<string> Defaulted) FromJson(JsonElement eff, string cwd)
    {
        var defaulted = new List<string>();
        JsonElement? Get(string key, JsonValueKind kind)
        {
            if (eff.ValueKind == JsonValueKind.Object && eff.TryGetProperty(key, out var v)
                && (v.ValueKind == kind || (kind == JsonValueKind.True && v.ValueKind == JsonValueKind.False)))
                return v;
            defaulted.Add(key);
            return null;
        }
        var d = new GuardConfig();
        var config = new GuardConfig
        {
            DetectFileConflicts = Get("detect_file_conflicts", JsonValueKind.True)?.GetBoolean() ?? d.DetectFileConflicts,
            MaxFileChanges = Get("max_file_changes", JsonValueKind.Number) is { } max && max.TryGetInt32(out var m) ? m : 0,
            WarnFileChanges = Get("warn_file_changes", JsonValueKind.Number) is { } warn && warn.TryGetInt32(out var w) ? w : 0,
            AskFallback = Get("ask_fallback", JsonValueKind.String) is { } af ? Action(af.GetString(), d.AskFallback) : d.AskFallback,
            SecretsAction = Get("secrets_action", JsonValueKind.String) is { } sa ? Action(sa.GetString(), d.SecretsAction) : d.SecretsAction,
            SecretTypes = Get("secret_types", JsonValueKind.Array) is { } st
                ? new HashSet<string>(st.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.String).Select(t => t.GetString()!), StringComparer.Ordinal)
                : d.SecretTypes,
            Rules = Entries(Get("rules", JsonValueKind.Array), e => new GuardRule(Str(e, "name"), Str(e, "tool") is "*" ? "" : Str(e, "tool"),
                new Regex(Str(e, "pattern"), RegexOptions.None, TimeSpan.FromMilliseconds(250)), Action(Str(e, "action"), VerdictAction.Ask), Str(e, "message"))),
            ProtectedPaths = Entries(Get("protected_paths", JsonValueKind.Array), e => new ProtectedPath(Str(e, "name"),
                RuleEvaluator.ResolvePath(Str(e, "path") is { Length: > 0 } p ? p : throw new FormatException("no path"), cwd),
                Action(Str(e, "action"), VerdictAction.Deny), Str(e, "message"))),
        };
        return (config, defaulted);
    }

    /// <summary>The entries that parse; a malformed entry (no path, a bad pattern) is skipped.</summary>
    private static List<T> Entries<T>(JsonElement? array, Func<JsonElement, T> parse)
    {
        var list = new List<T>();
        foreach (var e in array?.EnumerateArray() ?? default)
        {
            try { if (e.ValueKind == JsonValueKind.Object) list.Add(parse(e)); }
            catch { }
        }
        return list;
    }

    private static VerdictAction Action(string? s, VerdictAction fallback) => s?.ToLowerInvariant() switch
    {
        "deny" or "block" => VerdictAction.Deny,
        "ask" or "warn" => VerdictAction.Ask,
        "allow" => VerdictAction.Allow,
        _ => fallback,
    };

    private static string Str(JsonElement e, string key) => JsonHelpers.GetString(e, key);
}
