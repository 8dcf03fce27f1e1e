/*
 * Reads a line-delimited JSON transcript, optionally resuming from a byte offset, and turns each
 * assistant record that names a model or carries positive input or output tokens into an
 * LlmCallData. Parse walks the lines in order and remembers the latest non-empty user text, which
 * it attaches as the prompt preview of every assistant call that follows. ExtractMessageText
 * flattens message content for both previews, EstimateCost prices input and output tokens by
 * model, and IntFrom with FirstNonZero reads token counts under camelCase or snake_case keys.
 * Totals, the sorted distinct models and a count of tool-type records are filled in only after the
 * loop.
 */
using System.Text;
using System.Text.Json;

namespace Alrolio.Hook;

/// <summary>One assistant turn extracted from the transcript.</summary>
public sealed class LlmCallData
{
    public string Model = "";
    /// <summary>
    /// Parse never assigns Task, so every call it produces keeps this default.
    /// </summary>
    public string Task = "claude_code_turn";
    /// <summary>
    /// Cache token counts are stored per call but are not part of Cost or of the summary totals.
    /// </summary>
    public int TokensIn, TokensOut, CacheReadTokens, CacheCreationTokens;
    public double Cost;
    /// <summary>
    /// Filled from message.id, falling back to the record's uuid, and left empty if neither is a
    /// string.
    /// </summary>
    public string MessageId = "";
    public string PromptPreview = "";
    public string ResponsePreview = "";
    /// <summary>
    /// Copied as the raw string from the record, without parsing.
    /// </summary>
    public string Timestamp = "";
}

/// <summary>
/// Every total here is derived from LlmCalls after parsing, except ToolUses, which counts records
/// that never become calls.
/// </summary>
public sealed class TranscriptSummary
{
    public int TotalTokensIn, TotalTokensOut, ToolUses, TotalTurns;
    public double TotalCost;
    public List<LlmCallData> LlmCalls = new();
    public List<string> ModelsUsed = new();
}

/// <summary>
/// Transcript parser (line-delimited JSONL / NDJSON).
///
/// <para>Each assistant record with a model or billable tokens becomes one
/// <see cref="LlmCallData"/>, carrying the most recent user prompt as its
/// prompt preview. Totals, the sorted model list and the count of bare
/// tool-use records are summarised in a <see cref="TranscriptSummary"/>.</para>
/// </summary>
public static class Transcript
{
    // ── Pricing per M tokens (USD): input / output ──────────────────────────
    private static readonly Dictionary<string, (double HIn, double HOut)> ModelCosts = new()
    {
        ["claude-opus-4-6"]             = (15.0, 75.0),
        ["claude-sonnet-4-5-20250929"]  = (3.0, 15.0),
        ["claude-haiku-4-5-20251001"]   = (0.8, 4.0),
        ["claude-opus-4-6-20250924"]    = (15.0, 75.0),
        ["opus"]                        = (15.0, 75.0),
        ["sonnet"]                      = (3.0, 15.0),
        ["haiku"]                       = (0.8, 4.0),
    };

    /// <summary>
    /// Used for any model string without an exact, case-sensitive key in ModelCosts, including the
    /// empty string, so unknown models are priced at the sonnet rate.
    /// </summary>
    private static readonly (double HIn, double HOut) DefaultCost = (3.0, 15.0);

    public static double EstimateCost(string model, int tokensIn, int tokensOut)
    {
        var (hIn, hOut) = ModelCosts.TryGetValue(model, out var c) ? c : DefaultCost;
        // For example, "opus" with 1000 input and 500 output tokens gives (1000*15 + 500*75) /
        // 1,000,000 = 0.0525 USD.
        return (tokensIn * hIn + tokensOut * hOut) / 1_000_000.0;
    }

    public static string Truncate(string? s, int limit)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Keeps limit-1 characters plus an ellipsis so the result is exactly limit long; for
        // example, "abcdef" with limit 4 becomes "abc…".
        return s.Length <= limit ? s : s[..(limit - 1)] + "…";
    }

    /// <summary>Plain text of a message <c>content</c> (string or block array),
    /// tool blocks summarised by name. Tolerant of unknown shapes.</summary>
    public static string ExtractMessageText(JsonElement msg)
    {
        // A non-object message, or one with no content property, yields an empty string rather
        // than an error.
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("content", out var content))
            return "";
        if (content.ValueKind == JsonValueKind.String)
            return (content.GetString() ?? "").Trim();
        if (content.ValueKind != JsonValueKind.Array) return "";

        var pieces = new List<string>();
        foreach (var el in content.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            // A block whose type is missing or not a string gets an empty type, matches no case,
            // and is skipped.
            string ch = el.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
            switch (ch)
            {
                case "text":
                    if (el.TryGetProperty("text", out var tx) && tx.ValueKind == JsonValueKind.String)
                    {
                        var p = (tx.GetString() ?? "").Trim();
                        if (!string.IsNullOrEmpty(p)) pieces.Add(p);
                    }
                    break;
                case "tool_use":
                    // A tool_use block adds only its name, or "tool" when the name is absent,
                    // never its input.
                    var nm = el.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "tool" : "tool";
                    pieces.Add("[tool_use:" + nm + "]");
                    break;
                case "tool_result":
                    if (el.TryGetProperty("content", out var tr))
                    {
                        if (tr.ValueKind == JsonValueKind.String)
                        {
                            var p = (tr.GetString() ?? "").Trim();
                            // String tool results are cut to 400 characters before the prefix is
                            // added.
                            if (p.Length > 400) p = p[..400];
                            if (!string.IsNullOrEmpty(p)) pieces.Add("[tool_result] " + p);
                        }
                        else if (tr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var sub in tr.EnumerateArray())
                            {
                                if (sub.ValueKind != JsonValueKind.Object) continue;
                                var subCh = sub.TryGetProperty("type", out var sst) && sst.ValueKind == JsonValueKind.String ? sst.GetString() ?? "" : "";
                                if (subCh != "text") continue;
                                if (!sub.TryGetProperty("text", out var stx) || stx.ValueKind != JsonValueKind.String) continue;
                                var p = (stx.GetString() ?? "").Trim();
                                if (p.Length > 400) p = p[..400];
                                // The break keeps only the first non-empty text sub-block of each
                                // array-shaped tool result.
                                if (!string.IsNullOrEmpty(p)) { pieces.Add("[tool_result] " + p); break; }
                            }
                        }
                    }
                    break;
            }
        }
        return string.Join("\n", pieces).Trim();
    }

    /// <summary>
    /// Parses a transcript file. <c>startOffset</c> = byte offset where reading
    /// resumes; when it is positive, the first line read is skipped as possibly
    /// partial.
    /// </summary>
    public static TranscriptSummary Parse(string path, int startOffset = 0)
    {
        var summary = new TranscriptSummary();
        if (!File.Exists(path)) return summary;

        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch { return summary; }

        // Resume from the saved byte offset when it lies within the file.
        var slice = startOffset > 0 && startOffset <= bytes.Length ? bytes[startOffset..] : bytes;
        var textAll = Encoding.UTF8.GetString(slice);
        var linesAll = textAll.Split('\n');
        // On resume the first line is skipped as possibly partial, unless the offset lands exactly
        // on a line start.
        int startLine = (startOffset > 0 && linesAll.Length > 0
                         && (startOffset > bytes.Length || bytes[startOffset - 1] != (byte)'\n')) ? 1 : 0;

        var models = new HashSet<string>();
        int toolUses = 0;
        string lastPrompt = "";

        for (int li = startLine; li < linesAll.Length; li++)
        {
            var raw = linesAll[li];
            // Also drops the empty piece left after a trailing newline.
            if (string.IsNullOrWhiteSpace(raw)) continue;

            JsonDocument doc;
            // Lines that are not valid JSON, such as a half-written final line, are skipped
            // without stopping the parse.
            try { doc = JsonDocument.Parse(raw); }
            catch { continue; }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;

                string type = root.TryGetProperty("type", out var tp) && tp.ValueKind == JsonValueKind.String
                    ? tp.GetString() ?? "" : "";

                // Track the most recent user prompt for the turn's prompt preview.
                if (type == "user" && root.TryGetProperty("message", out var userMsg))
                {
                    var ut = ExtractMessageText(userMsg);
                    // An empty extraction leaves the previous prompt in place, so the preview
                    // carries forward across user records that yield no text.
                    if (!string.IsNullOrEmpty(ut)) lastPrompt = ut;
                }

                // Count bare tool-use records.
                if (type is "tool_use" or "tool")
                    toolUses++;

                if (type != "assistant") continue;

                // Pull the assistant record's usage / model (several shapes across CC versions).
                JsonElement usageObj = default;
                bool hasUsage = false;
                // Usage is taken from modelMetadata first, then the root usage object, and only
                // then from message.usage.
                if (root.TryGetProperty("modelMetadata", out var mm) && mm.ValueKind == JsonValueKind.Object)
                { usageObj = mm; hasUsage = true; }
                else if (root.TryGetProperty("usage", out var rootUsage) && rootUsage.ValueKind == JsonValueKind.Object)
                { usageObj = rootUsage; hasUsage = true; }

                JsonElement msgObj = default;
                bool hasMsg = root.TryGetProperty("message", out msgObj) && msgObj.ValueKind == JsonValueKind.Object;
                if (!hasUsage && hasMsg && msgObj.TryGetProperty("usage", out var jsu) && jsu.ValueKind == JsonValueKind.Object)
                { usageObj = jsu; hasUsage = true; }

                string m = "";
                // The model is looked up in the chosen usage object, then at the root, then inside
                // message, stopping at the first non-empty string.
                if (hasUsage && usageObj.TryGetProperty("model", out var msu) && msu.ValueKind == JsonValueKind.String)
                    m = msu.GetString() ?? "";
                if (string.IsNullOrEmpty(m) && root.TryGetProperty("model", out var mr) && mr.ValueKind == JsonValueKind.String)
                    m = mr.GetString() ?? "";
                if (string.IsNullOrEmpty(m) && hasMsg && msgObj.TryGetProperty("model", out var mm2) && mm2.ValueKind == JsonValueKind.String)
                    m = mm2.GetString() ?? "";

                // The camelCase key wins unless it reads as 0; for example, inputTokens 0 with
                // input_tokens 120 gives 120.
                int tokensIn  = hasUsage ? FirstNonZero(IntFrom(usageObj, "inputTokens"),  IntFrom(usageObj, "input_tokens")) : 0;
                int tokensOut = hasUsage ? FirstNonZero(IntFrom(usageObj, "outputTokens"), IntFrom(usageObj, "output_tokens")) : 0;
                int cacheRead = hasUsage ? FirstNonZero(IntFrom(usageObj, "cacheReadInputTokens"),     IntFrom(usageObj, "cache_read_input_tokens")) : 0;
                int cacheCreation = hasUsage ? FirstNonZero(IntFrom(usageObj, "cacheCreationInputTokens"), IntFrom(usageObj, "cache_creation_input_tokens")) : 0;

                // Completed turn = has a model or billable tokens (drops synthesized zeros).
                if (string.IsNullOrEmpty(m) && tokensIn <= 0 && tokensOut <= 0) continue;

                // Computed even when the model is empty, in which case the default rate applies.
                double cost = EstimateCost(m, tokensIn, tokensOut);
                string msgId = hasMsg && msgObj.TryGetProperty("id", out var mi) && mi.ValueKind == JsonValueKind.String
                    ? mi.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(msgId) && root.TryGetProperty("uuid", out var uid) && uid.ValueKind == JsonValueKind.String)
                    msgId = uid.GetString() ?? "";

                string responsePreview = hasMsg ? ExtractMessageText(msgObj) : "";
                string ts = root.TryGetProperty("timestamp", out var timestamp) && timestamp.ValueKind == JsonValueKind.String
                    ? timestamp.GetString() ?? "" : "";

                summary.LlmCalls.Add(new LlmCallData
                {
                    Model = m,
                    TokensIn = tokensIn,
                    TokensOut = tokensOut,
                    CacheReadTokens = cacheRead,
                    CacheCreationTokens = cacheCreation,
                    Cost = cost,
                    MessageId = msgId,
                    PromptPreview = Truncate(lastPrompt, 2000),
                    ResponsePreview = Truncate(responsePreview, 2000),
                    Timestamp = ts,
                });
                // A call kept only for its tokens still counts in the totals but adds nothing to
                // ModelsUsed.
                if (!string.IsNullOrEmpty(m)) models.Add(m);
            }
        }

        // Sums run over the collected calls, so records skipped above contribute nothing to any
        // total.
        summary.TotalTokensIn  = summary.LlmCalls.Sum(c => c.TokensIn);
        summary.TotalTokensOut = summary.LlmCalls.Sum(c => c.TokensOut);
        summary.TotalCost      = summary.LlmCalls.Sum(c => c.Cost);
        summary.TotalTurns     = summary.LlmCalls.Count;
        summary.ModelsUsed     = models.OrderBy(s => s).ToList();
        summary.ToolUses       = toolUses;
        return summary;
    }

    /// <summary>
    /// Any non-zero first value wins, negative ones included.
    /// </summary>
    private static int FirstNonZero(int a, int b) => a != 0 ? a : b;

    private static int IntFrom(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var v)) return 0;
        switch (v.ValueKind)
        {
            case JsonValueKind.Number:
                if (v.TryGetInt32(out var n)) return n;
                // Numbers that are not Int32, such as 12.9, are truncated toward zero by the cast,
                // giving 12.
                if (v.TryGetDouble(out var d)) return (int)d;
                return 0;
            case JsonValueKind.String:
                // Numeric strings such as "42" are accepted; any other string reads as 0.
                return int.TryParse(v.GetString(), out var p) ? p : 0;
            default:
                return 0;
        }
    }
}
