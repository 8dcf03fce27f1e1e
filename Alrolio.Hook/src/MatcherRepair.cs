using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrolio.Hook;

/// <summary>
/// The hook's first PreToolUse position, healing the class of gap rather than this instance: the
/// matcher on the alrolio-marked PreToolUse group in the user's Claude Code settings must keep
/// covering HooksProfile.Required — it narrows the harness's handler fire for EVERY event including
/// the hook's own PostToolUse, so a user-edited group that drops WebFetch silently stops all tool
/// reporting.
///
/// Why per-event, not blanket: the SessionEnd broadcast is a harness hook that fires outside the
/// agent process — it carries no enforcement.PreToolUse, so the desktop app (which reseeds only
/// the managed snapshot) never touches the user file, and no later pilot trigger replays the need.
///
/// Like MarkReady, this must NEVER make the hook slower or riskier: every step wrapped, and Run()
/// returns null for anything unparseable, ours-absent, or already covering.
/// </summary>
internal static class MatcherRepair
{
    static string DefaultSettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");

    static string? StrOf(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <param name="settingsPath">defaults to ~/.claude/settings.json; tests inject</param>
    /// <returns>the new matcher (repairing the user's settings file), or null when nothing changed</returns>
    public static string? Run(string? settingsPath = null, string binaryHint = "wax-hook")
    {
        try
        {
            var path = settingsPath ?? DefaultSettingsPath;
            if (!File.Exists(path))
            {
                return null;
            }
            JsonObject? root;
            try
            {
                // The file is parsed strictly: comments or trailing commas make it unparseable and
                // nothing is repaired.
                root = JsonNode.Parse(File.ReadAllBytes(path)) as JsonObject;
            }
            catch
            {
                return null;
            }
            if (root?["hooks"] is not JsonObject hooks ||
                hooks["PreToolUse"] is not JsonArray groups)
            {
                return null;
            }

            var changed = false;
            string? newMatcher = null;
            foreach (var node in groups)
            {
                // Only groups whose inner command contains binaryHint are edited; the user's other
                // groups are left exactly as they were.
                if (node is not JsonObject group || !IsOurs(group, binaryHint))
                {
                    continue;
                }
                var current = StrOf(group["matcher"]) ?? "";
                var union = Union(current);
                if (union is null)
                {
                    continue; // already covering (or match-all)
                }
                group["matcher"] = union;
                newMatcher = union;
                changed = true;
            }
            if (!changed)
            {
                return null;
            }

            // The fixed temp name in the same directory lets File.Replace swap the file in place.
            var tmp = Path.Combine(Path.GetDirectoryName(path)!, ".settings.json.alrolio-tmp");
            try
            {
                File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                // File.Replace needs the destination to exist; it was checked above, and a failure
                // removes the temp and reports no change.
                File.Replace(tmp, path, null);
            }
            catch
            {
                try
                {
                    if (File.Exists(tmp))
                    {
                        File.Delete(tmp);
                    }
                }
                catch
                {
                }
                return null;
            }
            return newMatcher;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A hook group is the hook's own when one of its inner hooks' command names it.</summary>
    static bool IsOurs(JsonObject group, string binaryHint) =>
        group["hooks"] is JsonArray inner &&
        inner.Any(h => h is JsonObject o &&
                       (StrOf(o["command"])?.Contains(binaryHint, StringComparison.OrdinalIgnoreCase) ?? false));

    /// <summary>
    /// current ∪ Required in CURRENT order, Required names with no present spelling (any
    /// whitespace-trimmed case) appended — null when nothing is missing, or when the matcher is
    /// empty or match-all. Pipe alternation tolerates interior spaces, so " Bash | Edit ": the trim
    /// spells it Bash, and only the Required gaps are appended.
    /// </summary>
    public static string? Union(string matcher)
    {
        var trimmed = matcher.Trim();
        // Empty and match-all matchers already cover every tool, so nothing is appended.
        if (trimmed == ".*" || trimmed == "*" || trimmed.Length == 0)
        {
            return null;
        }
        // Parts are trimmed but compared case-sensitively, so "bash" does not cover "Bash".
        // Example: " Bash | Edit " becomes "Bash|Edit|Write|Read|Grep|WebFetch".
        var parts = trimmed.Split('|').Select(p => p.Trim()).ToList();
        var missing = HooksProfile.Required.Where(r => !parts.Contains(r)).ToList();
        if (missing.Count == 0)
        {
            return null;
        }
        parts.AddRange(missing);
        return string.Join("|", parts);
    }
}
