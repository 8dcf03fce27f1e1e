namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Merge tool-credential updates into the user's alrolio/config.ini without
/// clobbering keys in OTHER sections (e.g. a hand-set [claudecode] agent_slug)
/// that the wizard's UI doesn't manage.
///
/// Shared (not Wizard-local) so the merge is unit-testable and reusable.
/// Windows line endings are normalized to LF on output.
/// </summary>
public static class IniMerge
{
    /// <summary>
    /// Section name for the capture-filters block.
    /// </summary>
    public const string CaptureSection = "capture";

    // ---------------------------------------------------------------
    // Tool sections ([claudecode] / [geminicli] / [codex]): only the
    // credential keys are rewritten; every other key in the section is
    // kept. Tool/section names are matched case-sensitively. Stray
    // assignments before the first section header are kept in a preamble
    // instead of being dropped.
    // ---------------------------------------------------------------

    /// <summary>
    /// Merge tool credential updates into [tool], preserving every other key.
    /// api_key and api_url are always written; agent_slug only when non-empty.
    /// Other sections and comments are preserved.
    /// </summary>
    public static string MergeTool(string existing, string tool,
                                   string? apiKey, string? apiUrl, string? agentSlug)
    {
        var sections = new List<(string Name, List<string> Lines)>();
        var preamble = new List<string>();
        string currentName = "";
        var currentLines = new List<string>();

        void Flush()
        {
            // Lines before any header, including comments and blanks, go to the preamble. An empty
            // header "[]" also yields an empty name, so its body is merged into the preamble too.
            if (!string.IsNullOrEmpty(currentName))
                sections.Add((currentName, new List<string>(currentLines)));
            else if (currentLines.Any())
                preamble.AddRange(currentLines);  // pre-section assignments — preserve them
            currentName = "";
            currentLines = new List<string>();
        }

        // Splitting on '\n' and trimming a trailing '\r' accepts both LF and CRLF input. The
        // output is joined with LF only.
        foreach (var line in existing.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            var t = line.Trim();
            if (t.StartsWith('[') && t.EndsWith(']'))
            {
                Flush();
                // The header is trimmed, so "  [x]  " gives the name "x". The text between the
                // brackets is kept as is, including any inner spaces. Duplicate headers stay as
                // separate sections, and only the first one found is updated.
                currentName = t[1..^1];
            }
            else
            {
                currentLines.Add(line);
            }
        }
        Flush();

        List<string> ApplyKV(List<string> inLines, string key, string value)
        {
            var outLines = new List<string>();
            bool replaced = false;
            foreach (var line in inLines)
            {
                var lineT = line.Trim();
                // The key must be followed by a space or '=', so "api_key" does not match
                // "api_key2". A commented-out "; api_key = x" starts with ';' and is left alone.
                // Every matching line is rewritten, duplicates included.
                if (lineT.StartsWith(key + " ") || lineT.StartsWith(key + "="))
                {
                    outLines.Add(key + " = " + value);
                    replaced = true;
                }
                else
                {
                    outLines.Add(line);
                }
            }
            if (!replaced)
            {
                // Trailing blanks are removed before appending, so the new key joins the last real
                // line and doesn't end up after a gap.
                while (outLines.Count > 0 && string.IsNullOrWhiteSpace(outLines[^1]))
                    outLines.RemoveAt(outLines.Count - 1);
                outLines.Add(key + " = " + value);
            }
            return outLines;
        }

        // The section name is compared case-sensitively here. MergeCapture matches its name
        // ignoring case.
        int idx = sections.FindIndex(s => s.Name == tool);
        if (idx >= 0)
        {
            var existingLines = sections[idx].Lines;
            // A null apiKey or apiUrl concatenates as an empty string, so the line is written as
            // "api_key = " and not skipped.
            existingLines = ApplyKV(existingLines, "api_key", apiKey!);
            existingLines = ApplyKV(existingLines, "api_url", apiUrl!);
            if (!string.IsNullOrEmpty(agentSlug)) existingLines = ApplyKV(existingLines, "agent_slug", agentSlug);
            sections[idx] = (tool, existingLines);
        }
        else
        {
            // New section — written fresh.
            var fresh = new List<string> { "api_key = " + apiKey, "api_url = " + apiUrl };
            if (!string.IsNullOrEmpty(agentSlug)) fresh.Add("agent_slug = " + agentSlug);
            sections.Add((tool, fresh));
        }

        var output = new List<string>();
        foreach (var pre in preamble)
            if (!string.IsNullOrWhiteSpace(pre))
                output.Add(pre);
        foreach (var (name, lines) in sections)
        {
            // A single blank line separates blocks. No separator goes before the first header when
            // the preamble is empty.
            if (output.Any()) output.Add("");
            output.Add("[" + name + "]");
            // Blank lines that come directly after a header are dropped. Blanks between keys
            // inside a section are kept.
            foreach (var line in lines)
                if (output.Count == 0 || !output[^1].StartsWith("[") || !string.IsNullOrWhiteSpace(line))
                    output.Add(line);
            // Trailing blanks of each section are removed. This lets the separator above always
            // produce exactly one blank line, for example "[a]\nk = 1\n\n[b]".
            while (output.Count > 0 && string.IsNullOrWhiteSpace(output[^1]))
                output.RemoveAt(output.Count - 1);
        }
        // The output always ends with exactly one newline. An empty input with a new tool gives
        // "[tool]\napi_key = …\napi_url = …\n".
        return string.Join("\n", output) + "\n";
    }

    /// <summary>
    /// Apply updates to the [capture] section of an existing config.ini,
    /// preserving every other section and any other keys in capture.
    /// Windows line endings are normalized to LF on output.
    /// </summary>
    public static string MergeCapture(string existing, string enabled,
                                      string hosts, string processes)
    {
        var lines = existing.Split('\n')
                            .Select(l => l.TrimEnd('\r'))
                            .ToList();

        var sections = new List<(string Name, List<string> Lines)>();
        var preamble = new List<string>();
        string currentName = "";
        var currentLines = new List<string>();

        void Flush()
        {
            if (!string.IsNullOrEmpty(currentName))
                sections.Add((currentName, new List<string>(currentLines)));
            else if (currentLines.Any())
                preamble.AddRange(currentLines);
            currentName = "";
            currentLines = new List<string>();
        }

        foreach (var line in lines)
        {
            var t = line.Trim();
            if (t.StartsWith("[") && t.EndsWith("]"))
            {
                Flush();
                currentName = t[1..^1];
            }
            else
            {
                currentLines.Add(line);
            }
        }
        Flush();

        List<string> SetKV(List<string> input, string key, string value)
        {
            var output = new List<string>();
            bool replaced = false;
            foreach (var line in input)
            {
                var lineT = line.Trim();
                if (lineT.StartsWith(key + " ") || lineT.StartsWith(key + "="))
                {
                    output.Add(key + " = " + value);
                    replaced = true;
                }
                else
                {
                    output.Add(line);
                }
            }
            if (!replaced)
            {
                // Key not present — append after trimming trailing blanks.
                while (output.Count > 0 && string.IsNullOrWhiteSpace(output[^1]))
                    output.RemoveAt(output.Count - 1);
                output.Add(key + " = " + value);
            }
            return output;
        }

        // A match keeps the user's original casing of the section name, for example "[Capture]". A
        // new section is written as lowercase "capture".
        var idx = sections.FindIndex(s => string.Equals(s.Name, CaptureSection, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0)
        {
            var sec = sections[idx];
            var newLines = sec.Lines;
            // The three keys are applied in order, and each one that is missing is appended at the
            // end. On a section that has none of them, they come out in the order enabled,
            // intercept_hosts, intercept_processes.
            newLines = SetKV(newLines, "enabled", enabled);
            newLines = SetKV(newLines, "intercept_hosts", hosts);
            newLines = SetKV(newLines, "intercept_processes", processes);
            sections[idx] = (sec.Name, newLines);
        }
        else
        {
            sections.Add((CaptureSection, new List<string>
            {
                "enabled = " + enabled,
                "intercept_hosts = " + hosts,
                "intercept_processes = " + processes,
            }));
        }

        var outputLines = new List<string>();
        // Whitespace-only preamble lines are dropped. Preamble comments and stray assignments are
        // written ahead of the first section.
        foreach (var pre in preamble)
            if (!string.IsNullOrWhiteSpace(pre))
                outputLines.Add(pre);
        foreach (var (name, sectionLines) in sections)
        {
            if (outputLines.Any()) outputLines.Add("");
            outputLines.Add("[" + name + "]");
            foreach (var line in sectionLines)
                if (outputLines.Count == 0 || !outputLines[^1].StartsWith("[") || !string.IsNullOrWhiteSpace(line))
                    outputLines.Add(line);
            while (outputLines.Count > 0 && string.IsNullOrWhiteSpace(outputLines[^1]))
                outputLines.RemoveAt(outputLines.Count - 1);
        }
        return string.Join("\n", outputLines) + "\n";
    }
}
