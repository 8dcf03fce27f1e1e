/*
 * Finds paths to the hook executable inside hook command text or a settings file, and decides
 * whether any of them still points at a usable binary. PathsIn scans with a quoted-path pattern,
 * then a bare drive-letter pattern, unescapes each hit and yields each distinct path once.
 * AnyLiveIn and AnyLiveInFile pass those paths to IsLive. IsLive treats non-rooted paths as live
 * and missing files as dead, and when a current executable is given it requires SamePath to match
 * it.
 */
using System.Text.RegularExpressions;

namespace Alrolio.NetworkMonitor.Shared;

// alrolio `init` rewrites Claude Code's hook command as
//   "C:\Users\<user>\AppData\...\dotnet-tool\<version>\tools\wax-hook.exe" <pillar> <event> [...]
// Every install drops the binary under a version-keyed directory, so each upgrade strands the
// hooks registered by the previous one — a *configured* hook whose executable no longer exists.
public static class HookCommand
{
    public const string Marker = "wax-hook";

    /// <summary>
    /// When the command starts with a quote, returns the quoted text, so `"C:\a b\x.exe" run` gives
    /// `C:\a b\x.exe`; otherwise returns everything before the first space. An unclosed or empty
    /// quote gives null.
    /// </summary>
    public static string? ExecutableOf(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var cmd = command.Trim();
        if (cmd[0] == '"')
        {
            var close = cmd.IndexOf('"', 1);
            return close > 1 ? cmd.Substring(1, close - 1) : null;
        }
        var space = cmd.IndexOf(' ');
        var head = space < 0 ? cmd : cmd.Substring(0, space);
        return head.Length > 0 ? head : null;
    }

    // Hook JSON and PowerShell strings both arrive with their backslashes still in doubled escaped form.
    private static string Unescape(string p) =>
        p.Replace("\\\\", "\\").Replace("\\/", "/").Trim().TrimEnd('\\', '/');

    /// <summary>
    /// Captures a quoted run that contains no quote or line break and ends in the marker, with
    /// optional .exe, right before the closing quote.
    /// </summary>
    private static readonly Regex Quoted = new(
        "\"(?<p>[^\"\\r\\n]*" + Marker + @"(?:\.exe)?)"""
        , RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Lazily matches from a drive letter and one or two backslashes or a slash up to the first
    /// marker, so unquoted paths containing spaces are still caught.
    /// </summary>
    private static readonly Regex Bare = new(
        @"(?<p>[A-Za-z]:(?:\\{1,2}|/)[^""'\r\n]*?" + Marker + @"(?:\.exe)?)"
        , RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static IEnumerable<string> PathsIn(string? text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        // Dedup happens after unescaping and ignores case, so a path found by both patterns, or
        // written twice, is yielded once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rx in new[] { Quoted, Bare })
            foreach (Match m in rx.Matches(text))
            {
                var p = Unescape(m.Groups["p"].Value);
                if (p.Length > 0 && seen.Add(p)) yield return p;
            }
    }

    public static IEnumerable<string> PathsInFile(string? file)
    {
        string text;
        try { if (!File.Exists(file)) return Array.Empty<string>(); text = File.ReadAllText(file!); }
        catch { return Array.Empty<string>(); }
        return PathsIn(text);
    }

    public static bool IsRooted(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) return false;
        // A drive letter and colon counts as rooted even on non-Windows hosts, where
        // Path.IsPathRooted would say no.
        if (p.Length > 2 && char.IsLetter(p[0]) && p[1] == ':') return true;
        try { return Path.IsPathRooted(p); } catch { return false; }
    }

    public static bool IsLive(string? exePath, string? currentExe)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return false;
        if (!IsRooted(exePath)) return true;                 // slash-style or relative → not ours to judge
        try { if (!File.Exists(exePath)) return false; }     // stranded by an upgrade
        catch { return false; }
        if (string.IsNullOrWhiteSpace(currentExe)) return true;
        return SamePath(exePath, currentExe);
    }

    public static bool AnyLiveIn(string? text, string? currentExe)
    {
        foreach (var p in PathsIn(text)) if (IsLive(p, currentExe)) return true;
        return false;
    }

    public static bool AnyLiveInFile(string? file, string? currentExe)
    {
        foreach (var p in PathsInFile(file)) if (IsLive(p, currentExe)) return true;
        return false;
    }

    public static bool SamePath(string a, string b)
    {
        static string Norm(string p)
        {
            // A path that cannot be resolved is compared as given.
            try { p = Path.GetFullPath(p); } catch { }
            return p.Replace('/', '\\').TrimEnd('\\');
        }
        return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
    }
}
