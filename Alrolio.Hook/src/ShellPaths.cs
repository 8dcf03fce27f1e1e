using System.Text;
using System.Text.RegularExpressions;

namespace Alrolio.Hook;

/// <summary>
/// Shell-level command parsing for the Bash hook.
///
/// A Bash/shell command can address any number of workspace files, so it can't
/// be treated as one file. The line is segmented on the shell's connector
/// operators, and each segment is classified by its command verb. The result
/// reports the file paths the command writes vs. only reads.
///
/// Output redirections (<c>&gt; file</c>, <c>&gt;&gt; file</c>, <c>2&gt; file</c>, …)
/// count as writes. For copy/move verbs (<c>cp</c>, <c>scp</c>, <c>mv</c>-style
/// item commands, …) the last operand is the destination and the rest are sources.
/// </summary>
public static class ShellPaths
{
    // ── Read-class heads: contents viewed, not modified.
    private static readonly HashSet<string> Readers = new(StringComparer.OrdinalIgnoreCase)
    {
        "cat", "less", "more", "head", "tail", "bat", "nl", "tac", "od", "xxd",
        "strings", "base64", "open", "view", "wc", "md5", "shasum", "sha256sum",
        "diff", "cmp", "file", "source", ".", "type", "gc", "get-content",
    };

    // ── Write-class heads: the operand path(s) are modified / deleted / created
    // in place.
    private static readonly HashSet<string> Writers = new(StringComparer.OrdinalIgnoreCase)
    {
        "rm", "unlink", "shred", "mv", "touch", "truncate", "tee", "install", "mkdir",
        "rmdir", "ln", "chmod", "chown", "chgrp", "del", "erase", "remove-item", "ri",
        "set-content", "sc", "out-file", "add-content", "ac", "new-item", "ni",
        "clear-content", "clc",
    };

    // ── Copy/move heads: the <b>last</b> operand is the destination (written);
    // the rest are sources (read).
    private static readonly HashSet<string> Copiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "cp", "scp", "rsync", "copy", "copy-item", "xcopy", "robocopy",
        "move-item", "mi", "rename-item", "rni", "ren", "move",
    };

    // ── Prefixes stripped before the verb sees it. The word after them is the real head.
    private static readonly HashSet<string> Prefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "sudo", "env", "command", "nohup",
    };

    // Redirection operators (output = write).
    private static readonly string[] RedirectOps = { ">>", "1>>", "2>>", "&>>", "2>", "&>", "1>", ">|", ">" };

    // Heredoc opener on a shell-command line: `cat > FILE <<'EOF'` (or unquoted/<<-).
    // The body after it is literal text, not commands. It must not be
    // tokenized, or body words masquerade as paths. A here-string (<<<) and a
    // shift inside (( )) open no body.
    private static readonly Regex HeredocStart =
        new(@"(?<!\(\([^)]*)(?<!<)<<(?!<)-?\s*(['""]?)([A-Za-z_][A-Za-z0-9_]*)\1", RegexOptions.Compiled);

    /// <summary>Drop heredoc bodies, keeping the command-carrying lines
    /// (`cat > F <<EOF`, `EOF; next-cmd`). No opener → returned unchanged.</summary>
    public static string StripHeredocs(string command)
    {
        // Fast path: a command with no "<<" can't open a heredoc, so it skips the line split and
        // comes back as the same string.
        if (command.IndexOf("<<", StringComparison.Ordinal) < 0)
            return command;
        var lines = command.Split('\n');
        var kept = new List<string>();
        string? delim = null;
        bool strip = false;
        foreach (var raw in lines)
        {
            if (delim != null)           // inside a body
            {
                // With the "<<-" form the shell strips leading tabs before matching the
                // terminator, so an indented terminator still closes the body.
                var l = strip ? raw.TrimStart('\t') : raw;
                // A trailing '\r' is ignored so CRLF input still closes the body. Without a
                // terminator, every remaining line is dropped.
                if (l.TrimEnd('\r') == delim)
                    delim = null;        // terminator closes the op (content dropped)
                continue;
            }
            var m = HeredocStart.Match(raw);
            if (m.Success)
            {
                // Group 2 is the bare delimiter; group 1 only makes the closing quote match the
                // opening one, so 'EOF' and "EOF" both give EOF.
                delim = m.Groups[2].Value; // >1 same-line op keeps the first (rare)
                strip = raw.Contains("<<-", StringComparison.Ordinal);
            }
            // The opener line itself is kept because it carries the command and its redirection
            // (`cat > F <<EOF` still reports F as written).
            kept.Add(raw);
        }
        return string.Join("\n", kept);
    }

    /// <summary>Extract <c>(filePath, write)</c> pairs from a Bash command.</summary>
    public static List<(string path, bool write)> Extract(string command)
    {
        command = StripHeredocs(command);
        var outp = new List<(string, bool)>();
        // Keyed on (path, write), so one path can appear twice, once as a read and once as a
        // write, but never twice with the same flag.
        var seen = new HashSet<(string, bool)>();
        void Add(string raw, bool write)
        {
            // Trim whitespace and trailing ';'/'&' so "/a/b;" resolves.
            var path = raw.Trim().TrimEnd(';', '&');
            // Flags such as "-rf" and a bare "-" (stdin/stdout) are never paths.
            if (string.IsNullOrEmpty(path) || path == "-" || path.StartsWith('-')) return;
            // Reject anything that still isn't a plausible single path token: a
            // quoted arg containing whitespace, or anything over 512 chars.
            if (path.Any(char.IsWhiteSpace) || path.Length > 512) return;
            // A token that isn't path-like at all (no separator, no dot, no
            // leading '~') is not a path operand.
            if (!path.Contains('/') && !path.Contains('\\') && !path.Contains('.') && !path.StartsWith('~')) return;
            // Output keeps first-seen order; seen only filters out repeats.
            if (seen.Add((path, write))) outp.Add((path, write));
        }

        foreach (var raw in Segments(command))
        {
            var toks = Tokenize(raw);
            if (toks.Count == 0) continue;

            // Peel redirections off so `> /a/b` and `2>> /a/b`
            // count as writes regardless of which command they wrap.
            var args = new List<string>();
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                // A redirect glued to its path (">/log") is handled here. A bare operator falls
                // through to the next check, which takes the following token.
                var target = RedirectTarget(t);
                if (target != null) { Add(target, write: true); continue; }
                // A bare operator as the last token has no target, so it stays in args as an
                // ordinary word.
                if (Array.IndexOf(RedirectOps, t) >= 0 && i + 1 < toks.Count)
                { Add(toks[i + 1], write: true); i++; continue; }
                args.Add(t);
            }
            if (args.Count == 0) continue;

            // After a prefix, the first word that is neither a flag nor an
            // assignment becomes the head.
            string head = Path.GetFileName(args[0]);
            // Path.GetFileName lets "/usr/bin/rm" or "./cp" match the verb tables.
            var rest = args.Skip(1).ToList();
            if (Prefixes.Contains(head))
            {
                // Skips flags ("sudo -u x") and assignments ("env A=1"). A flag's value, such as
                // the "x" in "-u x", is not skipped, so it becomes the head.
                var next = rest.FirstOrDefault(a => !a.StartsWith('-') && !a.Contains('='));
                // A prefix with nothing after it is not a command, so the segment gives no paths.
                if (next == null) continue;
                head = Path.GetFileName(next);
                // IndexOf finds the first equal string, which is the same token FirstOrDefault
                // picked, so everything up to and including the real head is dropped.
                rest = rest.Skip(rest.IndexOf(next) + 1).ToList();
            }

            Classify(head, rest, Add);
        }
        return outp;
    }

    private static void Classify(string head, List<string> args, Action<string, bool> add)
    {
        // args here are post-redirect-strip, flag-ambiguous; we only need path-shaped operands.
        if (Copiers.Contains(head))
        {
            // Flags are dropped before the last-operand rule so "cp a b -v" still treats b as the
            // destination.
            var ops = args.Where(a => !a.StartsWith('-')).ToList();
            for (int k = 0; k < ops.Count; k++)
                add(ops[k], k == ops.Count - 1 && ops.Count > 1); // last = dest
            return;
        }
        if (head.Equals("sed", StringComparison.OrdinalIgnoreCase)
            || head.Equals("perl", StringComparison.OrdinalIgnoreCase))
        {
            // Covers "-i", forms with a suffix like "-i.bak" and -i after other flags, as in "-pi"
            // or "-Ei". Without it, sed/perl only read their file operands.
            bool inPlace = args.Any(a => Regex.IsMatch(a, "^-[nEpalrsuzw]*i"));
            // The script (first non-flag operand) is never a path.
            foreach (var raw in args.Where(a => !a.StartsWith('-')).Skip(1))
                add(raw, inPlace);
            // Return before the Writers/Readers checks so sed and perl are never treated as
            // unknown verbs.
            return;
        }
        if (Writers.Contains(head))
        {
            // Writer verbs mark every operand as written, including mv's source, since it is
            // removed from its old place.
            foreach (var raw in args)
                add(raw, true);
            return;
        }
        if (Readers.Contains(head))
        {
            foreach (var raw in args)
                add(raw, false);
            return;
        }
        // Unknown verb: still record operands that contain a path separator
        // ('/' or '\') as reads.
        foreach (var raw in args)
            if (raw.Contains('/') || raw.Contains('\\')) add(raw, false);
    }

    // ── internals ──

    /// <summary>The command segments (split on newlines and <c>; &amp;&amp; || | &amp;</c> outside quotes).</summary>
    public static List<string> CommandSegments(string command) => Segments(command);

    private static List<string> Segments(string command)
    {
        var outp = new List<string>();
        var cur = new StringBuilder();
        char quote = '\0';
        for (int i = 0; i < command.Length; i++)
        {
            char c = command[i];
            char n = i + 1 < command.Length ? command[i + 1] : '\0';
            // A separator inside quotes is part of the word, as in sed -i 's/a/b/;s/c/d/' f.
            if (quote != '\0') { if (c == quote) quote = '\0'; cur.Append(c); continue; }
            if (c is '"' or '\'') { quote = c; cur.Append(c); continue; }
            if (c == '\n' || c == ';')
            {
                outp.Add(cur.ToString()); cur.Clear();
                continue;
            }
            // Doubled "&&" and "||" split here.
            if ((c == '&' || c == '|') && n == c) // && or ||
            {
                outp.Add(cur.ToString()); cur.Clear();
                i++; // consume the second char
                continue;
            }
            // A pipe splits so each side is classified by its own verb (the '|' of ">|" is the
            // clobber redirect), as does a background '&' (not the one of 2>&1 or &>f).
            if ((c == '|' && (i == 0 || command[i - 1] != '>')) || (c == '&' && n != '>' && (i == 0 || command[i - 1] is not ('>' or '<'))))
            { outp.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(c);
        }
        outp.Add(cur.ToString());
        // Empty pieces from ";;" or a trailing ";" are dropped.
        return outp.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
    }

    /// <summary>Whitespace-split a segment, keeping quoted spans (incl. spaces) intact.</summary>
    private static List<string> Tokenize(string segment)
    {
        var outp = new List<string>();
        var cur = new StringBuilder();
        char quote = '\0';
        foreach (char c in segment)
        {
            if (quote != '\0')
            {
                // Quote characters are removed and there are no escapes: "a b" becomes one token a
                // b, which Add later rejects because it holds whitespace.
                if (c == quote) quote = '\0'; else cur.Append(c);
                continue;
            }
            if (c is '"' or '\'') { quote = c; continue; }
            if (c is '\t' or ' ')
            {
                if (cur.Length > 0) { outp.Add(cur.ToString()); cur.Clear(); }
                continue;
            }
            cur.Append(c);
        }
        if (cur.Length > 0) outp.Add(cur.ToString());
        return outp;
    }

    /// <summary>If <paramref name="t"/> is a path-carrying redirect
    /// (e.g. <c>&gt;/log</c>, <c>2&gt;&gt;out</c>), return the bare path; <c>null</c>
    /// otherwise. A bare operator token (`>`, `>>`, …) returns <c>null</c> so the
    /// caller can take the next token as the path.</summary>
    private static string? RedirectTarget(string t)
    {
        // Bare operators return null so Extract can take the next token as the target.
        if (Array.IndexOf(RedirectOps, t) >= 0) return null; // bare op
        // Path glued to the op: `>/log`, `2>>/x`, `&>out`.
        foreach (var op in new[] { "1>>", "2>>", "&>>", ">>", "2>", "&>", "1>", ">|", ">" })
        {
            // Longer operators are tried first, so "2>>x" gives "x" and not ">x". The length check
            // keeps a lone "2>" from becoming an empty path.
            if (t.StartsWith(op, StringComparison.Ordinal) && t.Length > op.Length)
                return t[op.Length..];
        }
        return null;
    }
}
