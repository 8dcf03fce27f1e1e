using System.Text;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Codex's machine-scope managed hooks: the system requirements.toml (Codex has no per-user managed
/// path), registering <c>"&lt;exe&gt;" --app codex --profile codex</c> for every event Codex fires,
/// as inline <c>[[hooks.&lt;Event&gt;]]</c> / <c>[[hooks.&lt;Event&gt;.hooks]]</c> tables. Foreign
/// content is kept: our entries are found by the wax-hook marker in their command, and only they are
/// rewritten or stripped. The file is written only when its content changes.
/// </summary>
public static class CodexManagedConfig
{
    public const string Marker = "wax-hook";

    /// <summary>The hook events Codex fires (and the Codex adapter accepts).</summary>
    public static readonly string[] Events =
    [
        "SessionStart",
        "SessionEnd",
        "PreToolUse",
        "PostToolUse",
        "UserPromptSubmit",
        "Stop",
        "SubagentStart",
        "SubagentStop",
        "PreCompact",
        "PostCompact",
        "PermissionRequest",
        "Interrupt",
    ];

    /// <summary>/etc/codex/requirements.toml where Codex reads it off Windows; on Windows the code
    /// names no location, so ProgramData\OpenAI\Codex is chosen. ALROLIO_MANAGED_PREFIX re-roots it,
    /// as it re-roots every managed hook path.</summary>
    public static string RequirementsPath
    {
        get
        {
            var abs = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OpenAI", "Codex", "requirements.toml")
                : "/etc/codex/requirements.toml";
            var prefix = Environment.GetEnvironmentVariable("ALROLIO_MANAGED_PREFIX") ?? "";
            return prefix.Length == 0 ? abs : Path.Combine(prefix, abs[(Path.GetPathRoot(abs) ?? "").Length..].TrimStart('\\', '/'));
        }
    }

    public static bool Install(string hookExe, bool force = false, Action<string>? log = null)
    {
        var current = Read();
        var sb = new StringBuilder(StripOurs(current).TrimEnd());
        if (sb.Length > 0) sb.Append('\n');
        foreach (var ev in Events)
            sb.Append($"\n[[hooks.{ev}]]\n[[hooks.{ev}.hooks]]\ntype = \"command\"\ncommand = '\"{hookExe}\" --app codex --profile codex'\n");
        var wanted = sb.ToString();
        if (wanted == current && !force) return true;
        var ok = PolicyDirSecurity.WriteProtected(RequirementsPath, wanted, log);
        if (ok) log?.Invoke($"CodexManagedConfig: {hookExe} registered for {Events.Length} Codex hook events in {RequirementsPath}");
        return ok;
    }

    /// <summary>Strips our entries; a file left with nothing else is removed.</summary>
    public static bool Uninstall()
    {
        try
        {
            if (!File.Exists(RequirementsPath)) return true;
            var current = Read();
            var rest = StripOurs(current);
            if (rest.Trim().Length == 0)
            {
                File.Delete(RequirementsPath);
                return true;
            }
            return rest == current || PolicyDirSecurity.WriteProtected(RequirementsPath, rest.TrimEnd() + "\n", null);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when the requirements file holds our PreToolUse entry.</summary>
    public static bool IsEnforcing() =>
        Blocks(Read()).Any(b => b.Header == "[[hooks.PreToolUse.hooks]]" && IsOurs(b));

    private static string Read()
    {
        try { return File.Exists(RequirementsPath) ? File.ReadAllText(RequirementsPath) : ""; }
        catch { return ""; }
    }

    /// <summary>The file cut at each table header: (header, the header's lines with the body under it).</summary>
    private static List<(string Header, string Text)> Blocks(string toml)
    {
        var blocks = new List<(string Header, string Text)>();
        var header = "";
        var text = new StringBuilder();
        foreach (var line in toml.Split('\n'))
        {
            if (line.TrimStart().StartsWith('['))
            {
                blocks.Add((header, text.ToString()));
                header = line.Trim();
                text.Clear();
            }
            text.Append(line).Append('\n');
        }
        blocks.Add((header, text.ToString()));
        return blocks;
    }

    private static bool IsOurs((string Header, string Text) b) =>
        b.Header.StartsWith("[[hooks.", StringComparison.Ordinal) && b.Header.EndsWith(".hooks]]", StringComparison.Ordinal)
        && b.Text.Contains(Marker, StringComparison.OrdinalIgnoreCase);

    /// <summary>The file without our hook entries, and without a group header that held only ours.</summary>
    private static string StripOurs(string toml)
    {
        var blocks = Blocks(toml);
        var kept = new List<(string Header, string Text)>();
        for (var i = 0; i < blocks.Count; i++)
        {
            if (!IsOurs(blocks[i]))
            {
                kept.Add(blocks[i]);
                continue;
            }
            var group = blocks[i].Header[..^".hooks]]".Length] + "]]";
            var groupEnds = i + 1 >= blocks.Count || blocks[i + 1].Header != blocks[i].Header;
            if (groupEnds && kept.Count > 0 && kept[^1].Header == group) kept.RemoveAt(kept.Count - 1);
        }
        var result = string.Concat(kept.Select(b => b.Text));
        // The split added one newline after the last line.
        return result.EndsWith('\n') ? result[..^1] : result;
    }
}
