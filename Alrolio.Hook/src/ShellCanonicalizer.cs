using System.Text;
using System.Text.RegularExpressions;

namespace Alrolio.Hook;

/// <summary>
/// Bounded shell canonical-form generator for guard.evaluate() inputs.
/// Deterministic and in-process; never shells out. Adversarial decode
/// chains (base64, rot13, a substitution whose OUTPUT becomes code) are
/// explicitly out of scope.
/// </summary>
public static class ShellCanonicalizer
{
    private const int MaxForms = 32;
    /// <summary>
    /// Depth 0 is the top command. Payloads and substitution bodies at depth 3 yield no forms.
    /// </summary>
    private const int MaxDepth = 3; // bounds eval / bash -c / $(...) recursion

    private static readonly HashSet<string> WrapperHeads = new()
    {
        "sudo",
        "doas",
        "command",
        "builtin",
        "exec",
        "nohup",
        "time",
        "caffeinate",
    };

    private static readonly HashSet<string> ShellHeads = new()
    {
        "bash",
        "sh",
        "zsh",
        "dash",
        "ksh",
    };

    /// <summary>
    /// The value group accepts any characters, including empty, so "X=" records X as "".
    /// </summary>
    private static readonly Regex AssignRe = new(@"^([A-Za-z_][A-Za-z0-9_]*)=([\s\S]*)$", RegexOptions.Compiled);

    /// <summary>
    /// Matches $NAME and ${NAME}. The braces are optional independently, so "${X" also matches.
    /// </summary>
    private static readonly Regex VarRe = new(@"\$\{?([A-Za-z_][A-Za-z0-9_]*)\}?", RegexOptions.Compiled);

    /// <summary>
    /// Captures only the word after &lt;&lt;, &lt;&lt;- or a quoted form. The body then runs until
    /// a line whose trimmed text equals that word. A here-string (&lt;&lt;&lt;) and a shift inside
    /// (( )) open no body.
    /// </summary>
    private static readonly Regex HeredocIntroRe = new(@"(?<!\(\([^)]*)(?<!<)<<(?!<)-?\s*['""]?(\w+)['""]?", RegexOptions.Compiled);

    /// <summary>
    /// Needs two or more letters, so "-r" is left alone and "-rf" splits to "-r -f".
    /// </summary>
    private static readonly Regex CombinedShortFlagRe = new(@"^-[a-zA-Z]{2,}$", RegexOptions.Compiled);

    private static readonly Dictionary<string, string> LongFlagAliases = new()
    {
        ["--recursive"] = "-r",
        ["--force"] = "-f",
    };

    /// <summary>Shell-tool form set for one Bash command. Deduped, order-stable,
    /// truncated.</summary>
    public static List<string> CanonicalForms(string command)
        => Forms(command, 0, new Dictionary<string, string>());

    private static List<string> Forms(string command, int depth, Dictionary<string, string> env)
    {
        // The recursion cutoff returns empty rather than the raw text, so deeply nested payloads
        // add nothing.
        if (depth >= MaxDepth)
            return new List<string>();
        var forms = new List<string>();
        // "$(...)" is a command too — surface its unwrapped body as its own form
        // BEFORE stripping substitutions out of the line. Heredoc bodies are
        // data, so drop them first.
        var (stripped, subBodies) = ExtractSubstitutions(StripHeredocBodies(command));
        foreach (var segment in Segments(stripped))
        {
            if (forms.Count >= MaxForms)
                break;
            // Quotes are already removed here, so later steps see bare words.
            var tokens = TokenizeWithEscapes(segment).ToList();
            if (tokens.Count == 0)
                continue;
            var payloads = new List<string>();
            // The first unwrap records assignments such as "X=rm X=$X" before ResolveVars. The
            // second pass strips wrappers that only appear after substitution.
            tokens = UnwrapCommandTokens(tokens, env, payloads);
            tokens = ResolveVars(tokens, env);
            // Env/wrapper prefixes may front a bash -c / eval payload.
            tokens = UnwrapCommandTokens(tokens, env, payloads);
            // A placeholder head built from a path, such as "__WAXSUBST__/bin/rm", is cut to its
            // basename "rm".
            if (tokens.Count > 0 && tokens[0].StartsWith("__WAXSUBST__", StringComparison.Ordinal) && tokens[0].Contains('/'))
                tokens[0] = tokens[0][(tokens[0].LastIndexOf('/') + 1)..];
            if (tokens.Count > 0)
            {
                // A trailing "&" only means background, so "sleep 1 &" yields "sleep 1".
                while (tokens.Count > 0 && tokens[^1] == "&")
                    tokens.RemoveAt(tokens.Count - 1);
                if (tokens.Count > 0)
                {
                    forms.Add(string.Join(" ", tokens));
                    var exploded = ExplodeFlags(tokens);
                    if (!exploded.SequenceEqual(tokens))
                        forms.Add(string.Join(" ", exploded));
                }
            }
            foreach (var payload in payloads)
                forms.AddRange(Forms(payload, depth + 1, env));
        }
        foreach (var body in subBodies)
            forms.AddRange(Forms(body, depth + 1, env));
        // dedupe + stable order, truncate (never grow unbounded)
        var seen = new HashSet<string>();
        var ordered = new List<string>();
        foreach (var f in forms)
        {
            if (f.Length == 0 || seen.Contains(f))
                continue;
            // At the top level, a form identical to the input is dropped because the caller
            // already has the raw command.
            if (depth == 0 && f == command)
                continue;
            seen.Add(f);
            ordered.Add(f);
        }
        // Forms is capped at 32 per call, but recursion can add more before this final cut.
        return ordered.Take(MaxForms).ToList();
    }

    /// <summary>POSIX-ish word splitter: single/double quotes and backslash
    /// escapes fold into one token. Backslash escapes are honoured outside
    /// single quotes. An unbalanced quote keeps collecting to the end of the
    /// segment; generation never throws.</summary>
    public static List<string> TokenizeWithEscapes(string segment)
    {
        var toks = new List<string>();
        var cur = new StringBuilder();
        char quote = '\0';   // 0 = unquoted, else the open quote char
        bool esc = false;    // a pending backslash makes the next char literal
        foreach (var ch in segment)
        {
            if (esc) { cur.Append(ch); esc = false; continue; }
            // Inside single quotes a backslash is literal, so 'a\b' stays a\b.
            if (ch == '\\' && quote != '\'') { esc = true; continue; }
            if (quote != '\0') { if (ch == quote) quote = '\0'; else cur.Append(ch); continue; }
            if (ch is '"' or '\'') { quote = ch; continue; }
            if (ch is ' ' or '\t') { if (cur.Length > 0) { toks.Add(cur.ToString()); cur.Clear(); } continue; }
            cur.Append(ch);
        }
        if (cur.Length > 0) toks.Add(cur.ToString());
        return toks;
    }

    /// <summary>Blank heredoc bodies so their text is not emitted as fake
    /// executed commands (“bodies are data never executed”).</summary>
    public static string StripHeredocBodies(string command)
    {
        if (!command.Contains("<<"))
            return command;
        var outLines = new List<string>();
        string? delim = null;
        foreach (var line in command.Split('\n'))
        {
            if (delim != null)
            {
                // Lines before the closing delimiter are dropped, and the delimiter line is
                // dropped too. With no closing line, everything after the intro is dropped.
                if (line.Trim() == delim)
                    delim = null;
                continue;
            }
            var m = HeredocIntroRe.Match(line);
            if (m.Success)
                delim = m.Groups[1].Value;
            outLines.Add(line);
        }
        return string.Join("\n", outLines);
    }

    /// <summary>Result of "$X" where X is a pure constant producer;
    /// presence-and-purity is the gate.</summary>
    public static string? PureSubstitutionValue(string content)
    {
        // Quotes inside the body are folded by the tokenizer, so $(echo "rm") resolves to rm.
        // A nested substitution runs a command of its own, so it is never pure.
        if (content.Contains("$(") || content.Contains('`'))
            return null;
        var toks = TokenizeWithEscapes(content.Trim());
        if (toks.Count == 0)
            return null;
        var head = toks[0];
        // Any other echo argument list counts as pure, including one holding $VAR, which is kept
        // as literal text.
        if (head == "echo")
            return string.Join(" ", toks.Skip(1).Where(t => t != "-n" && t != "-e" && t != "-E"));
        if (head == "which" && toks.Count == 2)
            return toks[1];
        if (head == "command" && toks.Count == 3 && toks[1] == "-v")
            return toks[2];
        if (head == "type" && toks.Count == 3 && toks[1] == "-p")
            return toks[2];
        return null; // impure / dynamic → sentinel
    }

    /// <summary>Strip $(...) and `...` command substitutions from <paramref name="text"/>, returning the
    /// substitution-free text plus the extracted bodies. Nested parens tracked.
    /// Operates on the WHOLE line (not per-token) so bodies can span quoted regions.</summary>
    public static (string Stripped, List<string> Bodies) ExtractSubstitutions(string text)
    {
        var bodies = new List<string>();
        var outn = new StringBuilder();
        int i = 0, n = text.Length;
        while (i < n)
        {
            var ch = text[i];
            if (ch == '$' && i + 1 < n && text[i + 1] == '(')
            {
                var depth = 1;
                var j = i + 2;
                while (j < n && depth > 0)
                {
                    if (text[j] == '(')
                        depth++;
                    else if (text[j] == ')')
                        depth--;
                    j++;
                }
                // With unbalanced parens the body runs to the end of text and nothing is consumed
                // as ')'.
                var end = depth == 0 ? j - 1 : j;
                var body = text[(i + 2)..end];
                var resolved = PureSubstitutionValue(body);
                if (resolved != null)
                    outn.Append(resolved);
                else
                {
                    bodies.Add(body);
                    // The placeholder keeps the word position, so a substituted verb is still
                    // visible to UnresolvedVerb.
                    outn.Append("__WAXSUBST__");
                }
                i = j; // advance past the matching ')'
            }
            else if (ch == '`')
            {
                // Backticks don't nest. The next backtick closes, and a lone one stays as literal
                // text.
                var close = text.IndexOf('`', i + 1);
                if (close >= 0)
                {
                    var body = text[(i + 1)..close];
                    var resolved = PureSubstitutionValue(body);
                    if (resolved != null)
                        outn.Append(resolved);
                    else
                    {
                        bodies.Add(body);
                        outn.Append("__WAXSUBST__");
                    }
                    i = close + 1;
                }
                else
                {
                    outn.Append(ch);
                    i++;
                }
            }
            else
            {
                outn.Append(ch);
                i++;
            }
        }
        return (outn.ToString(), bodies);
    }

    /// <summary>Drop a prefix with VAR=value assignments / command-wrapper
    /// heads and collect bash -c / eval payloads. Mutates
    /// <paramref name="env"/> with assignments seen in the prefix.</summary>
    public static List<string> UnwrapCommandTokens(
        List<string> input,
        Dictionary<string, string> env,
        List<string> payloads)
    {
        // Works on a copy so the caller's list is not modified. Only env and payloads are mutated.
        var tokens = new List<string>(input);
        while (tokens.Count > 0)
        {
            var assignMatch = AssignRe.Match(tokens[0]);
            if (assignMatch.Success)
            {
                env[assignMatch.Groups[1].Value] = assignMatch.Groups[2].Value;
                tokens.RemoveAt(0);
                continue;
            }
            var head = tokens[0];
            if (WrapperHeads.Contains(head))
            {
                tokens.RemoveAt(0);
                continue;
            }
            if (head == "env")
            {
                // Only the "env" word is removed. Its options are not, and later NAME=value words
                // are taken by the assignment branch.
                tokens.RemoveAt(0);
                continue;
            }
            if (head == "nice")
            {
                tokens.RemoveAt(0);
                // Needs at least two tokens, so a bare "nice -n" keeps its "-n".
                if (tokens.Count >= 2 && tokens[0] == "-n")
                    tokens.RemoveRange(0, 2); // "nice -n 19"
                continue;
            }
            if (head == "stdbuf")
            {
                tokens.RemoveAt(0);
                while (tokens.Count > 0 && tokens[0].StartsWith('-'))
                    tokens.RemoveAt(0);
                continue;
            }
            if (head == "timeout")
            {
                tokens.RemoveAt(0);
                while (tokens.Count > 0 && tokens[0].StartsWith('-'))
                    tokens.RemoveAt(0);
                if (tokens.Count > 0)
                    tokens.RemoveAt(0); // duration operand
                continue;
            }
            if (head == "xargs")
            {
                tokens.RemoveAt(0);
                while (tokens.Count > 0 && tokens[0].StartsWith('-'))
                    tokens.RemoveAt(0);
                continue;
            }
            if (ShellHeads.Contains(head))
            {
                // The search starts at index 1 so the head itself is skipped. A "-c" that is the
                // last token yields no payload.
                var ci = tokens.IndexOf("-c", 1);
                if (ci > 0 && ci + 1 < tokens.Count)
                    payloads.Add(tokens[ci + 1]);
                // The shell word stays as the head. Its payload is analysed separately.
                break;
            }
            if (head == "eval")
            {
                payloads.Add(string.Join(" ", tokens.Skip(1)));
                break;
            }
            break;
        }
        return tokens;
    }

    /// <summary>Substitute known $VAR / ${VAR} eagerly; unknown refs stay literal.</summary>
    public static List<string> ResolveVars(List<string> tokens, Dictionary<string, string> env)
    {
        // The same list instance is returned when env is empty, not a copy.
        if (env.Count == 0)
            return tokens;
        return tokens.Select(tok => VarRe.Replace(tok, m =>
        {
            var name = m.Groups[1].Value;
            return env.TryGetValue(name, out var v) ? v : m.Value;
        })).ToList();
    }

    public static List<string> ExplodeFlags(List<string> tokens)
    {
        var outTokens = new List<string>();
        for (int idx = 0; idx < tokens.Count; idx++)
        {
            var tok = tokens[idx];
            // Index 0 is the verb and is never rewritten, so a command named like "-rf" keeps its
            // text.
            if (idx > 0 && LongFlagAliases.TryGetValue(tok, out var aliased))
                outTokens.Add(aliased);
            else if (idx > 0 && CombinedShortFlagRe.IsMatch(tok))
                outTokens.AddRange(tok.Skip(1).Select(ch => "-" + ch));
            else
                outTokens.Add(tok);
        }
        return outTokens;
    }

    /// <summary>
    /// True only when the first space-separated word is exactly the placeholder.
    /// </summary>
    public static bool UnresolvedVerb(string form)
    {
        var idx = form.IndexOf(' ');
        var head = idx < 0 ? form : form[..idx];
        return head == "__WAXSUBST__";
    }

    /// <summary>
    /// Splits on newline, ';', '&amp;&amp;', '||', '|' and a background '&amp;', ignoring quotes. A ';'
    /// inside quotes therefore also splits. The '&amp;' of a redirection (2&gt;&amp;1, &amp;&gt;f) is not a
    /// separator.
    /// </summary>
    public static List<string> Segments(string command)
    {
        var segs = new List<string>();
        var cur = new StringBuilder();
        int i = 0;
        while (i < command.Length)
        {
            var ch = command[i];
            char nxt = i + 1 < command.Length ? command[i + 1] : '\0';
            if (ch is '\n' or ';')
            {
                segs.Add(cur.ToString());
                cur.Clear();
                i++;
                continue;
            }
            // Both '&&' and '||' consume two characters. A single '|' is handled separately below.
            if ((ch == '&' || ch == '|') && nxt == ch)
            {
                segs.Add(cur.ToString());
                cur.Clear();
                i += 2;
                continue;
            }
            if (ch == '|' || (ch == '&' && nxt != '>' && (i == 0 || command[i - 1] is not ('>' or '<'))))
            {
                segs.Add(cur.ToString());
                cur.Clear();
                i++;
                continue;
            }
            cur.Append(ch);
            i++;
        }
        segs.Add(cur.ToString());
        // Empty and whitespace-only pieces, for example from ";;" or a trailing newline, are
        // removed.
        return segs.Where(p => p.Trim().Length > 0).ToList();
    }
}
