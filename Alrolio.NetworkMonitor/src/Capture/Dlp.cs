// Client-side DLP: scans text and JSON trees against the builtin + operator-defined
// secret and PII patterns, with luhn/card/ssn/uuid/anti-cue verification.
using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alrolio.NetworkMonitor.Capture;

/// <summary>Built-in secret + PII patterns for the client-side guard.
/// Optionally armed/overridden from the Guard agent's effective policy.</summary>
public static class Dlp
{
    /// <summary>(PII type, compiled pattern)</summary>
    private static readonly (string Type, Regex Rx)[] BuiltinPatterns = new (string, Regex)[]
    {
        ("aws_key", new Regex(@"\b(?:AKIA|ASIA|AGPA|AIDA|AROA|ANPA)[0-9A-Z]{16}\b", RegexOptions.Compiled)),
        ("github_token", new Regex(@"\b(?:gh[pousr]_[A-Za-z0-9]{36,}|github_pat_[A-Za-z0-9_]{22,})\b", RegexOptions.Compiled)),
        ("slack_token", new Regex(@"\bxox[baprs]-[A-Za-z0-9-]{10,}\b", RegexOptions.Compiled)),
        ("google_api_key", new Regex(@"\bAIza[0-9A-Za-z_\-]{35}\b", RegexOptions.Compiled)),
        ("stripe_key", new Regex(@"\b[sr]k_(?:live|test)_[A-Za-z0-9]{20,}\b", RegexOptions.Compiled)),
        ("alrolio_key", new Regex(@"\bwax_sk_[A-Za-z0-9_\-]{16,}\b", RegexOptions.Compiled)),
        ("private_key", new Regex(@"-----BEGIN (?:[A-Z ]+ )?PRIVATE KEY-----", RegexOptions.Compiled)),
        ("jwt", new Regex(@"\beyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\b", RegexOptions.Compiled)),
        ("connection_string", new Regex(@"\b[a-z][a-z0-9+.\-]*://[^\s:@/]+:[^\s:@/]{3,}@", RegexOptions.Compiled)),
        ("email", new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled)),
        ("api_key", new Regex(@"\b(sk|pk|rk)[\-_](?!(?:live|test)_)[A-Za-z0-9][A-Za-z0-9_\-]{14,}", RegexOptions.Compiled)),
        ("bearer", new Regex(@"(?i)bearer[\s:=_\-]+[A-Za-z0-9._\-]{16,}", RegexOptions.Compiled)),
        ("labelled_secret", new Regex(
            @"(?i)\b(?:password|passwd|pwd|secret|secret[_\-]?key|access[_\-]?key|client[_\-]?secret|api[_\-]?key|apikey|auth[_\-]?token|access[_\-]?token)\s*[:=]\s*[^\s/]{6,}",
            RegexOptions.Compiled)),
        ("credit_card", new Regex(@"\b(?:\d[ \-]*?){13,16}\b", RegexOptions.Compiled)),
        ("ssn", new Regex(
            @"\b\d{3}([- ])\d{2}\1\d{4}\b|(?i:ssn|social(?:[ \-]?security)?|itin|tax[ \-]?id)\b[^\d\n]{0,16}\d{9}\b",
            RegexOptions.Compiled)),
    };

    // Operator overrides pulled from the central Guard policy.
    private static readonly object Gate = new object();
    private static (string Type, Regex Rx)[]? _override;
    private static HashSet<string> _customTypes = new HashSet<string>(StringComparer.Ordinal);
    private static string _overrideSource = "";

    private static (string Type, Regex Rx)[] Patterns
    {
        get
        {
            // Refresh runs first, outside Gate, because RefreshIfStale and ApplyOverrides take the
            // same lock themselves.
            RefreshIfStale();
            lock (Gate)
            {
                // The returned array is never changed after assignment, so iterating it without
                // the lock is stable even if a refresh swaps in another.
                return _override ?? BuiltinPatterns;
            }
        }
    }

    /// <summary>The operator-defined DLP types that are not builtins.</summary>
    public static HashSet<string> CustomTypes
    {
        get
        {
            RefreshIfStale();
            lock (Gate)
            {
                // A copy, so callers cannot change the live set and later refreshes do not change
                // what they hold.
                return new HashSet<string>(_customTypes, StringComparer.Ordinal);
            }
        }
    }

    /// <summary>Tracks the guard policy (~/.alrolio/guard-effective.json, or the
    /// C:\ProgramData\Alrolio mirror). Re-read at most every 30s.</summary>
    private static DateTime _lastRefresh = DateTime.MinValue;

    private static void RefreshIfStale()
    {
        lock (Gate)
        {
            // A throttle on attempts, not successes: a failed or missing read still waits 30
            // seconds before the next try.
            if ((DateTime.UtcNow - _lastRefresh).TotalSeconds < 30)
            {
                return;
            }
            // Stamped before the file is read and outside the lock, so concurrent callers inside
            // the window keep the current patterns instead of all reading the file.
            _lastRefresh = DateTime.UtcNow;
        }

        try
        {
            string[] candidates =
            {
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".alrolio", "guard-effective.json"),
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Alrolio", "guard-effective.json"),
            };
            // The user profile copy wins over the machine-wide copy; only the first existing file
            // is applied.
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    ApplyOverrides(candidate);
                    return;
                }
            }
            // No policy file at all drops any earlier overrides and returns to the builtins.
            ApplyOverrides((JsonElement?)null);
        }
        catch
        {
        }
    }

    /// <summary>Overlays browser_dlp_patterns from a guard-effective.json file (or the raw
    /// policy document): each enabled entry arms the built-in pattern registered under its
    /// type, or a custom pattern for an unknown type, which joins CustomTypes. An empty or
    /// missing array, a missing file, or invalid JSON restores the built-in defaults.</summary>
    public static void ApplyOverrides(string guardFilePath)
    {
        try
        {
            // The file may hold either the raw policy or a wrapper with an "effective" object; any
            // read or parse failure falls back to the builtins.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(guardFilePath));
            var root = doc.RootElement;
            ApplyOverrides(root.ValueKind == JsonValueKind.Object
                           && root.TryGetProperty("effective", out var eff)
                           && eff.ValueKind == JsonValueKind.Object
                ? eff
                : root);
        }
        catch
        {
            ApplyOverrides((JsonElement?)null);
        }
    }

    /// <param name="effective">The effective policy document, or null to restore the
    /// built-in defaults.</param>
    public static void ApplyOverrides(JsonElement? effective)
    {
        JsonElement arr = default;
        // A missing, non-array or empty browser_dlp_patterns counts as no override at all.
        bool usable = effective is { ValueKind: JsonValueKind.Object }
            && effective.Value.TryGetProperty("browser_dlp_patterns", out arr)
            && arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() > 0;
        // An unchanged array text arms nothing new.
        string source = usable ? arr.GetRawText() : "";
        lock (Gate)
        {
            // The raw array text acts as a version key. An unusable policy maps to "", which
            // equals the initial value, so repeated missing-policy refreshes cost nothing and
            // leave the builtins armed.
            if (source == _overrideSource)
            {
                return;
            }

            _overrideSource = source;
            if (!usable)
            {
                _override = null;
                _customTypes = new HashSet<string>(StringComparer.Ordinal);
                return;
            }

            var byType = new Dictionary<string, Regex>(StringComparer.Ordinal);
            var order = new List<string>();
            var builtinTypes = new HashSet<string>(StringComparer.Ordinal);
            foreach ((string t, Regex rx) in BuiltinPatterns)
            {
                byType[t] = rx;
                order.Add(t);
                builtinTypes.Add(t);
            }

            var customTypes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in arr.EnumerateArray())
            {
                try
                {
                    // Entries without a string type are skipped without touching the current set.
                    if (e.ValueKind != JsonValueKind.Object
                        || !e.TryGetProperty("type", out var typeProp)
                        || typeProp.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    // Type names are lower-cased and every char other than a letter, digit or
                    // underscore becomes '_', e.g. " Card-No " gives "card_no"; an entry with the
                    // same name as a builtin overrides it.
                    string t = new string((typeProp.GetString() ?? "").Trim().ToLowerInvariant()
                        .Select(ch => char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_').ToArray());
                    // Long names are cut to 40 chars, so two long names that share a prefix
                    // collapse into one type and the later entry wins.
                    if (t.Length > 40)
                    {
                        t = t.Substring(0, 40);
                    }
                    if (t.Length == 0)
                    {
                        continue;
                    }

                    // enabled:false or an empty pattern deletes the type, builtins included, which
                    // is how an operator switches a builtin off. Entries are applied in array
                    // order, so a later entry can re-arm a type.
                    if ((e.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False)
                        || (e.TryGetProperty("pattern", out var patForDel)
                            && patForDel.ValueKind == JsonValueKind.String
                            && (patForDel.GetString() ?? "").Length == 0))
                    {
                        byType.Remove(t);
                        continue;
                    }

                    // A missing or non-string pattern leaves an existing type untouched rather
                    // than deleting it.
                    if (!e.TryGetProperty("pattern", out var pat) || pat.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }
                    string body = pat.GetString() ?? "";
                    string flags = (e.TryGetProperty("flags", out var fl) && fl.ValueKind == JsonValueKind.String)
                                       ? (fl.GetString() ?? "")
                                       : "";
                    var opts = RegexOptions.Compiled;
                    // Only i, s and m are honoured; other flag letters are ignored.
                    if (flags.IndexOf('i') >= 0)
                    {
                        opts |= RegexOptions.IgnoreCase;
                    }
                    if (flags.IndexOf('s') >= 0)
                    {
                        opts |= RegexOptions.Singleline;
                    }
                    if (flags.IndexOf('m') >= 0)
                    {
                        opts |= RegexOptions.Multiline;
                    }
                    // The 250 ms match timeout applies only to operator patterns; builtins are
                    // built with no timeout.
                    var rx = new Regex(body, opts, TimeSpan.FromMilliseconds(250));
                    if (!order.Contains(t))
                    {
                        // A new type goes just ahead of email, so operator patterns get first
                        // claim over email and the broad api_key, bearer, labelled_secret, card
                        // and ssn patterns. An existing builtin type keeps its slot and only has
                        // its regex replaced.
                        int before = order.IndexOf("email");
                        if (before >= 0)
                        {
                            order.Insert(before, t);
                        }
                        else
                        {
                            order.Add(t);
                        }
                    }
                    byType[t] = rx;
                    // A type that matches a builtin name is never reported as custom, even when
                    // its regex has been replaced.
                    if (!builtinTypes.Contains(t))
                    {
                        customTypes.Add(t);
                    }
                }
                catch
                {
                    // a malformed entry never blocks scanning
                }
            }

            // Keeps builtin order with operator types slotted in before email, dropping disabled
            // types, so the array is built whole and swapped in under the lock; readers of
            // Patterns never see it half-filled.
            _override = order.Where(byType.ContainsKey).Select(t => (t, byType[t])).ToArray();
            _customTypes = customTypes;
        }
    }

    /// <summary>Luhn checksum over the digits of a card-like run.</summary>
    public static bool LuhnValid(string raw)
    {
        string digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        // The 13 to 19 range follows card number lengths; the credit_card regex only yields 13 to
        // 16 digit runs.
        if (digits.Length < 13 || digits.Length > 19)
        {
            return false;
        }
        int total = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            // Walks from the rightmost digit; every second digit is doubled and reduced by 9 when
            // over 9. Example: 4111111111111111 gives 30, which passes.
            int d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1)
            {
                d *= 2;
                if (d > 9)
                {
                    d -= 9;
                }
            }
            total += d;
        }
        return total % 10 == 0;
    }

    /// <summary>The length+prefix structure the card-network scheme assigns to a real
    /// primary account number: Visa 13/16/19 digits from 4; Mastercard 16 from 51-55 or
    /// 2221-2720; Amex 15 from 34/37; Discover 16 from 6011/644-649/65;
    /// JCB 16 from 3528-3589; Diners 14 from 300-305/36/38.</summary>
    public static bool CardIin(string raw)
    {
        string digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        int n = digits.Length;

        // The scheme prefix as a single integer, or -1 when the run is shorter than the prefix.
        int Pre(int k)
        {
            // Prefixes are at most 4 digits, so the parse always fits an int; -1 never equals a
            // valid prefix, so short runs fail every range.
            if (k > n || !int.TryParse(digits.Substring(0, k), out int v))
            {
                return -1;
            }
            return v;
        }

        if (n == 15 && (Pre(2) == 34 || Pre(2) == 37))
        {
            return true;
        }
        // A leading 4 is accepted as Visa at 13, 16 or 19 digits; the other 16-digit networks are
        // checked only when it is not.
        if (n == 16 || n == 13 || n == 19)
        {
            if (digits[0] == '4')
            {
                return true; // Visa-shaped (16, 13, or 19)
            }
            if (n == 16)
            {
                return (Pre(2) >= 51 && Pre(2) <= 55) || (Pre(4) >= 2221 && Pre(4) <= 2720)
                    || Pre(4) == 6011 || Pre(2) == 65 || (Pre(3) >= 644 && Pre(3) <= 649)
                    || (Pre(4) >= 3528 && Pre(4) <= 3589);
            }
        }
        // The 14-digit check is reached for every 14-digit run because the block above never
        // handles that length.
        if (n == 14)
        {
            return (Pre(3) >= 300 && Pre(3) <= 305) || Pre(2) == 36 || Pre(2) == 38;
        }
        return false;
    }

    /// <summary>A card-like run is a card only when its IIN range matches, not
    /// merely when its checksum passes (embedded random numbers pass Luhn about
    /// 10% of the time).</summary>
    public static bool IsCard(string raw) => LuhnValid(raw) && CardIin(raw);

    /// <summary>SSN shape/range validation. 000/666/9xx areas, 00 groups, and 0000
    /// serials are never issued, so a 9-digit run in such a position is not one.</summary>
    public static bool IsSsn(string raw)
    {
        string digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length != 9)
        {
            return false;
        }
        string area = digits.Substring(0, 3);
        // Example: 123-45-6789 passes; 666-12-3456, 900-12-3456, 123-00-4567 and 123-45-0000 fail.
        if (area == "000" || area == "666" || area[0] == '9')
        {
            return false;
        }
        return digits.Substring(3, 2) != "00" && digits.Substring(5) != "0000";
    }

    // Matches that overlap a UUID (such as a trace/span id) are never reported.
    private static readonly Regex UuidRx = new Regex(
        @"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b",
        RegexOptions.Compiled);

    private static List<(int Start, int End)> UuidSpans(string text)
    {
        var spans = new List<(int, int)>();
        foreach (Match m in UuidRx.Matches(text))
        {
            spans.Add((m.Index, m.Index + m.Length));
        }
        return spans;
    }

    private static bool InUuid(Match m, List<(int Start, int End)> spans)
    {
        foreach ((int start, int end) in spans)
        {
            // Half-open overlap test: any shared char counts, and a span that only touches the
            // match does not.
            if (start < m.Index + m.Length && m.Index < end)
            {
                return true;
            }
        }
        return false;
    }

    private const int AntiCueWindow = 28;
    private static readonly Regex AntiCueRx = new Regex(
        "\\b(?:trace|span|run|request|correlation|order|invoice|ticket|session|build|job|batch|sku|serial" +
        "|transaction|message|event|device|node|process|thread|record|document|reference|confirmation" +
        "|tracking|shipment)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly HashSet<string> AntiCueTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "credit_card",
        "iban",
    };

    private static bool NamedAsAnIdentifier(string text, int start)
    {
        // Looks back at most AntiCueWindow chars, clipped at the start of the text; the match
        // itself is not included.
        int from = Math.Max(0, start - AntiCueWindow);
        return AntiCueRx.IsMatch(text[from..start]);
    }

    // ---- detection (coverage checks without rewriting) ----------------------

    /// <summary>Returns the PII types found in a text, restricted to <paramref name="types"/>
    /// (the configured set). The same verification as Redact: card/ssn pass Luhn+IIN or
    /// the SSN range check, UUIDs are excluded. A custom type counts as a type in scope
    /// wherever it is armed.</summary>
    public static HashSet<string> Detect(string text, ISet<string> types)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text) || types == null)
        {
            return found;
        }
        // Custom types are in scope even if the caller's set leaves them out, so an empty types
        // set still scans when operator types exist.
        var custom = CustomTypes;
        if (types.Count == 0 && custom.Count == 0)
        {
            return found;
        }
        // Detect scans the original text for every pattern, while Redact scans text already
        // rewritten by earlier patterns, so Detect can report a type whose span Redact gives to an
        // earlier pattern.
        var shielded = UuidSpans(text);
        foreach ((string type, Regex rx) in Patterns)
        {
            bool active = types.Contains(type) || custom.Contains(type);
            if (!active)
            {
                continue;
            }
            try
            {
                if (type == "credit_card" || type == "ssn")
                {
                    // Cards need both Luhn and a network prefix; SSNs need the range check. Other
                    // types are accepted on a regex match alone.
                    var validate = type == "credit_card" ? (System.Func<string, bool>)IsCard : IsSsn;
                    foreach (Match m in rx.Matches(text))
                    {
                        if (InUuid(m, shielded))
                        {
                            continue;
                        }
                        // A run such as "order no. 4111 1111 1111 1111" is skipped because a cue word
                        // falls within the 28 chars before it.
                        if (AntiCueTypes.Contains(type) && NamedAsAnIdentifier(text, m.Index))
                        {
                            continue;
                        }
                        if (!validate(m.Value))
                        {
                            continue;
                        }
                        found.Add(type);
                        // One verified match is enough to report the type; the remaining matches are
                        // not checked.
                        break;
                    }
                }
                else if (rx.Matches(text).Cast<Match>().Any(m => !InUuid(m, shielded)))
                {
                    found.Add(type);
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // an operator pattern that runs past its timeout finds nothing; the others still scan
            }
        }
        return found;
    }

    // ---- detection (+ redaction) --------------------------------------------

    /// <summary>One PII type found during a redaction pass, with how many spans it redacted.</summary>
    public sealed record Finding(string Type, int Count);

    /// <summary>
    /// The outcome of scanning + redacting a piece of text: the redacted form plus the PII
    /// types found and how many spans each redacted.
    /// </summary>
    public sealed record Result(string Redacted, IReadOnlyList<Finding> Findings)
    {
        public bool AnyRedacted => Findings.Count > 0;
    }

    /// <summary>
    /// Scan a string for PII and secret patterns, replacing each match with
    /// [REDACTED_TYPE]. Findings are returned in pattern order.
    /// </summary>
    public static Result Redact(string text)
    {
        // A null input also yields an empty string and no findings.
        if (string.IsNullOrEmpty(text))
        {
            return new Result("", Array.Empty<Finding>());
        }

        var found = new List<Finding>();
        string current = text;
        // Patterns run one after another on the partly redacted text, so an earlier pattern's
        // marker hides its span from every later one. An order like jwt before bearer, or
        // connection_string before email, decides which type claims the text.
        foreach ((string type, Regex rx) in Patterns)
        {
            try
            {
                var matches = rx.Matches(current);
                if (matches.Count == 0)
                {
                    continue;
                }
                // Recomputed for each pattern because earlier replacements shift offsets and can
                // remove or break UUIDs.
                var shielded = UuidSpans(current);
                if (type == "credit_card" || type == "ssn")
                {
                    var validate = type == "credit_card" ? (System.Func<string, bool>)IsCard : IsSsn;
                    bool anti = AntiCueTypes.Contains(type);
                    var valid = matches.Cast<Match>()
                        .Where(m => !InUuid(m, shielded)
                                    && !(anti && NamedAsAnIdentifier(current, m.Index))
                                    && validate(m.Value))
                        .ToList();
                    if (valid.Count > 0)
                    {
                        found.Add(new Finding(type, valid.Count));
                        // The callback reads current before the assignment completes, so m.Index still
                        // points into the same string that shielded and the anti-cue window were
                        // computed from.
                        current = rx.Replace(current, m =>
                            !InUuid(m, shielded) && !(anti && NamedAsAnIdentifier(current, m.Index))
                            && validate(m.Value)
                                ? "[REDACTED_" + type.ToUpperInvariant() + "]"
                                : m.Value);
                    }
                    continue;
                }

                // For non-verified types only UUID overlap filters matches; the count reports how many
                // spans were replaced.
                var allowed = matches.Cast<Match>().Where(m => !InUuid(m, shielded)).ToList();
                if (allowed.Count == 0)
                {
                    // The finding is left out too, so AnyRedacted stays false when only UUID-shaped
                    // text matched.
                    continue; // only shielded (trace/span id shaped) matches; leave as-is
                }
                found.Add(new Finding(type, allowed.Count));
                current = rx.Replace(current, m =>
                    InUuid(m, shielded) ? m.Value : "[REDACTED_" + type.ToUpperInvariant() + "]");
            }
            catch (RegexMatchTimeoutException)
            {
                // an operator pattern that runs past its timeout redacts nothing; the others still run
            }
        }

        return new Result(current, found);
    }

    private static string RedactInto(string s, Dictionary<string, int>? tally)
    {
        var r = Redact(s);
        if (tally != null)
        {
            foreach (var f in r.Findings)
            {
                // Counts add up across every leaf in the tree, so a type seen in three strings
                // reports their summed span count.
                tally[f.Type] = tally.GetValueOrDefault(f.Type) + f.Count;
            }
        }
        return r.Redacted;
    }

    /// <summary>
    /// Recursively redact every string leaf of a parsed JSON tree. Returns a structure of
    /// Dictionary&lt;string,object?&gt; / List&lt;object?&gt; / primitives, with redacted
    /// string leaves, plus the PII totals. Findings are aggregated per type, first-seen order.
    /// </summary>
    public static (object? Value, IReadOnlyList<Finding> Findings) RedactJson(JsonElement el)
    {
        var tally = new Dictionary<string, int>(StringComparer.Ordinal);
        var val = RedactElement(el, tally);
        var findings = tally.Select(kv => new Finding(kv.Key, kv.Value)).ToList();
        return (val, findings);
    }

    /// <summary>Redact an already-converted value tree (Dictionary/List/string shape, or
    /// JsonElements).</summary>
    public static object? RedactValue(object? v) => RedactValue(v, null);

    private static object? RedactValue(object? v, Dictionary<string, int>? tally)
    {
        switch (v)
        {
            case null:
                return null;
            case string s:
                return RedactInto(s, tally);
            case JsonElement el:
                return RedactElement(el, tally);
            // Checked before the IEnumerable case, since a dictionary is enumerable and would
            // otherwise turn into a list of pairs.
            case IDictionary<string, object?> d:
            {
                var o = new Dictionary<string, object?>(d.Count);
                foreach (var kv in d)
                {
                    o[kv.Key] = RedactValue(kv.Value, tally);
                }
                return o;
            }
            // Strings are enumerable too; the guard keeps them out, although the string case above
            // already catches them.
            case IEnumerable e when v is not string:
            {
                var l = new List<object?>();
                foreach (var item in e)
                {
                    l.Add(RedactValue(item, tally));
                }
                return l;
            }
            default:
                return v; // numbers/bools/other primitives pass through
        }
    }

    private static object? RedactElement(JsonElement el, Dictionary<string, int>? tally)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.String:
            {
                return RedactInto(el.GetString() ?? "", tally);
            }
            case JsonValueKind.Object:
            {
                var o = new Dictionary<string, object?>();
                foreach (var p in el.EnumerateObject())
                {
                    o[p.Name] = RedactElement(p.Value, tally);
                }
                return o;
            }
            case JsonValueKind.Array:
            {
                var l = new List<object?>();
                foreach (var item in el.EnumerateArray())
                {
                    l.Add(RedactElement(item, tally));
                }
                return l;
            }
            case JsonValueKind.Number:
                // Whole numbers that fit a long stay integral; everything else, including very
                // large integers, becomes a double.
                return el.TryGetInt64(out long whole) ? whole : el.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            // Null and Undefined both map to null.
            default:
                return null;
        }
    }
}
