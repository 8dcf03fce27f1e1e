/*
 * Turns one parsed Cowork audit.jsonl record into zero or more CoworkEvent values. Parse works out
 * a timestamp and session id once, then branches on the record's type and subtype. Each branch
 * builds a payload dictionary through the JStr, JBool, JInt, JObjOrEmpty and JArrayOrEmpty
 * helpers, which return empty or zero values when a key is missing or has the wrong JSON kind.
 * Nested values pass through ToObj into plain dictionaries, lists and primitives, and tool inputs
 * go through Dlp.RedactValue before they are stored. Records with an unrecognized type, or a
 * system subtype no branch matches, become a single "unknown" event.
 */
using System.Text.Json;
using Alrolio.NetworkMonitor.Capture;

namespace Alrolio.CoworkWatcher;

/// <summary>
/// One logical event extracted from a raw audit.jsonl line.
/// </summary>
public sealed record CoworkEvent(
    string Kind,
    string SessionId,
    string Timestamp,
    Dictionary<string, object?> Payload,
    JsonElement Raw);

/// <summary>
/// Classifies raw Cowork audit.jsonl records into <see cref="CoworkEvent"/>s.
/// </summary>
public static class AuditParser
{
    /// <summary>
    /// Returns an empty list for non-object input, for user records with no usable content and for
    /// assistant records without an object message. Most other branches add exactly one event. User
    /// records can add several tool_result events plus one combined message, and assistant records
    /// add one turn event followed by one event per tool_use block. Every event carries the
    /// original element as Raw.
    /// </summary>
    public static List<CoworkEvent> Parse(JsonElement line)
    {
        var outEvents = new List<CoworkEvent>();
        if (line.ValueKind != JsonValueKind.Object)
            return outEvents;

        // Timestamp priority is _audit_timestamp, then timestamp, then the current UTC time.
        // Because JStr returns the fallback for non-string values, a numeric or empty timestamp
        // counts as missing, so Timestamp is never empty.
        var ts = JStr(line, "_audit_timestamp", "");
        if (string.IsNullOrEmpty(ts))
            ts = JStr(line, "timestamp", "");
        if (string.IsNullOrEmpty(ts))
            ts = IsoNow();

        // session_id usually lives at top level, otherwise it is probed
        // inside `message`.
        var sid = JStr(line, "session_id", "");
        if (string.IsNullOrEmpty(sid))
            sid = JStr(line, "sessionId", "");
        // Reached only when both top-level spellings are empty or not strings; sid can still end
        // up empty if the message probe finds nothing.
        if (string.IsNullOrEmpty(sid))
            sid = InnerSessionId(line);

        var type = JStr(line, "type", "");
        var sub = JStr(line, "subtype", "");

        // A system record whose subtype matches none of the branches below leaves this block and
        // reaches the unknown fallback at the end.
        if (type == "system")
        {
            if (sub == "init")
            {
                // inner_session_id reads only the top-level session_id, so it can be empty even
                // when sid was found through sessionId or the message probe.
                outEvents.Add(new CoworkEvent(
                    Kind: "session_init",
                    SessionId: sid,
                    Timestamp: ts,
                    Payload: new Dictionary<string, object?>
                    {
                        ["cwd"] = JStr(line, "cwd", ""),
                        ["model"] = JStr(line, "model", ""),
                        ["tools"] = JArrayOrEmpty(line, "tools"),
                        ["inner_session_id"] = JStr(line, "session_id", ""),
                    },
                    Raw: line));
                return outEvents;
            }

            if (sub is "permission_request" or "permission_response" or "permission_auto_approved")
            {
                // Strips the prefix, so "permission_auto_approved" gives Kind
                // "permission:auto_approved" and "permission_request" gives "permission:request".
                var decisionLabel = sub.Replace("permission_", "");
                // A missing or non-object tool_input becomes an empty dictionary before it is
                // passed through Dlp.RedactValue, so that call always receives a dictionary.
                outEvents.Add(new CoworkEvent(
                    Kind: $"permission:{decisionLabel}",
                    SessionId: sid,
                    Timestamp: ts,
                    Payload: new Dictionary<string, object?>
                    {
                        ["tool_name"] = JStr(line, "tool_name", ""),
                        ["tool_input"] = Dlp.RedactValue(JObjOrEmpty(line, "tool_input")),
                        ["decision"] = JStr(line, "decision", ""),
                        ["reason"] = JStr(line, "reason", ""),
                        ["auto_approved"] = sub == "permission_auto_approved",
                    },
                    Raw: line));
                return outEvents;
            }

            if (sub == "status")
            {
                outEvents.Add(new CoworkEvent(
                    Kind: "system_status",
                    SessionId: sid,
                    Timestamp: ts,
                    Payload: new Dictionary<string, object?>
                    {
                        ["status"] = JStr(line, "status", ""),
                        ["message"] = JStr(line, "message", ""),
                    },
                    Raw: line));
                return outEvents;
            }

            if (sub == "compact_boundary")
            {
                var cdict = new Dictionary<string, object?>
                {
                    ["compact_type"] = JStr(line, "compact_type", ""),
                };
                // Token counts are added only when the keys exist, so consumers must treat them as
                // optional; a present JSON null is stored as "" by ToObj.
                if (line.TryGetProperty("pre_tokens", out var pre))
                    cdict["pre_tokens"] = ToObj(pre);
                if (line.TryGetProperty("post_tokens", out var post))
                    cdict["post_tokens"] = ToObj(post);
                outEvents.Add(new CoworkEvent(
                    Kind: "compact_boundary",
                    SessionId: sid,
                    Timestamp: ts,
                    Payload: cdict,
                    Raw: line));
                return outEvents;
            }
        }

        // Kind takes the subtype, e.g. "success" gives "result:success". An empty or missing
        // subtype gives "result:unknown", while the payload's subtype stays empty.
        if (type == "result")
        {
            var rdict = new Dictionary<string, object?>
            {
                ["subtype"] = sub,
                ["summary"] = JStr(line, "summary", ""),
            };
            // Each optional metric keeps whatever ToObj produces: a long for integers, a double
            // for fractional numbers, or the raw string if the field holds a string.
            if (line.TryGetProperty("duration_ms", out var dm))
                rdict["duration_ms"] = ToObj(dm);
            if (line.TryGetProperty("num_turns", out var nt))
                rdict["num_turns"] = ToObj(nt);
            if (line.TryGetProperty("total_cost_usd", out var cu))
                rdict["total_cost_usd"] = ToObj(cu);
            outEvents.Add(new CoworkEvent(
                Kind: "result:" + (string.IsNullOrEmpty(sub) ? "unknown" : sub),
                SessionId: sid,
                Timestamp: ts,
                Payload: rdict,
                Raw: line));
            return outEvents;
        }

        if (type == "tool_use_summary")
        {
            // is_error is true only for a JSON true literal; a string "true" or the number 1
            // yields false through JBool.
            outEvents.Add(new CoworkEvent(
                Kind: "tool_use_summary",
                SessionId: sid,
                Timestamp: ts,
                Payload: new Dictionary<string, object?>
                {
                    ["tool_name"] = JStr(line, "tool_name", ""),
                    ["tool_use_id"] = JStr(line, "tool_use_id", ""),
                    ["is_error"] = JBool(line, "is_error"),
                    ["summary"] = JStr(line, "summary", ""),
                },
                Raw: line));
            return outEvents;
        }

        // resets_at, tokens_remaining and tokens_used are copied only when present, so the payload
        // may hold just the status.
        if (type == "rate_limit_event")
        {
            var rl = new Dictionary<string, object?>
            {
                ["status"] = JStr(line, "status", ""),
            };
            if (line.TryGetProperty("resets_at", out var ra))
                rl["resets_at"] = ToObj(ra);
            if (line.TryGetProperty("tokens_remaining", out var tr))
                rl["tokens_remaining"] = ToObj(tr);
            if (line.TryGetProperty("tokens_used", out var tu))
                rl["tokens_used"] = ToObj(tu);
            outEvents.Add(new CoworkEvent(
                Kind: "rate_limit",
                SessionId: sid,
                Timestamp: ts,
                Payload: rl,
                Raw: line));
            return outEvents;
        }

        if (type == "user")
        {
            // User messages are wrapped in {"message": {"content":...}}.
            if (line.TryGetProperty("message", out var msg) &&
                msg.ValueKind == JsonValueKind.Object &&
                msg.TryGetProperty("content", out var content))
            {
                // An empty string content produces no event, and the branch still returns the
                // empty list below.
                if (content.ValueKind == JsonValueKind.String)
                {
                    var text = content.GetString() ?? "";
                    if (!string.IsNullOrEmpty(text))
                    {
                        outEvents.Add(new CoworkEvent(
                            Kind: "user_message",
                            SessionId: sid,
                            Timestamp: ts,
                            Payload: new Dictionary<string, object?> { ["text"] = text },
                            Raw: line));
                    }
                }
                else if (content.ValueKind == JsonValueKind.Array)
                {
                    var textBuf = new List<string>();
                    // Each tool_result block becomes its own event straight away, in array order.
                    // Text blocks are buffered and emitted afterwards as one user_message. For
                    // example, [text "a", tool_result, text "b"] yields a tool_result event
                    // followed by a user_message with text "a\nb". Non-object blocks and other
                    // block types are skipped.
                    foreach (var block in content.EnumerateArray())
                    {
                        if (block.ValueKind != JsonValueKind.Object) continue;
                        var bt = JStr(block, "type", "");
                        if (bt == "tool_result")
                        {
                            // When the block has no content, a default JsonElement is passed; its
                            // Undefined kind makes SummarizeContent return an empty string.
                            outEvents.Add(new CoworkEvent(
                                Kind: "tool_result",
                                SessionId: sid,
                                Timestamp: ts,
                                Payload: new Dictionary<string, object?>
                                {
                                    ["tool_use_id"] = JStr(block, "tool_use_id", ""),
                                    ["is_error"] = JBool(block, "is_error"),
                                    ["content"] = SummarizeContent(
                                        block.TryGetProperty("content", out var c) ? c : default),
                                },
                                Raw: line));
                        }
                        else if (bt == "text")
                        {
                            var t = JStr(block, "text", "");
                            if (!string.IsNullOrEmpty(t))
                                textBuf.Add(t);
                        }
                    }
                    if (textBuf.Count > 0)
                    {
                        outEvents.Add(new CoworkEvent(
                            Kind: "user_message",
                            SessionId: sid,
                            Timestamp: ts,
                            Payload: new Dictionary<string, object?>
                            {
                                ["text"] = string.Join("\n", textBuf),
                            },
                            Raw: line));
                    }
                }
            }
            // The user branch always returns here, so a user record never reaches the unknown
            // fallback even when it produced no events.
            return outEvents;
        }

        if (type == "assistant")
        {
            // Without an object message nothing is emitted, not even an unknown event.
            if (!line.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object)
                return outEvents;

            // Both values stay empty when absent; they are repeated in every tool_use event so
            // those events can be tied back to this turn.
            var model = JStr(msg, "model", "");
            var msgId = JStr(msg, "id", "");

            var textBuf = new List<string>();
            var toolUses = new List<Dictionary<string, object?>>();

            if (msg.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
            {
                foreach (var block in content.EnumerateArray())
                {
                    if (block.ValueKind != JsonValueKind.Object) continue;
                    var bt = JStr(block, "type", "");
                    if (bt == "text")
                    {
                        var t = JStr(block, "text", "");
                        if (!string.IsNullOrEmpty(t)) textBuf.Add(t);
                    }
                    else if (bt == "tool_use")
                    {
                        // The block's id and name are stored under tool_use_id and tool_name, the
                        // same keys tool_result events use, so a call can be matched to its result
                        // by tool_use_id.
                        toolUses.Add(new Dictionary<string, object?>
                        {
                            ["tool_use_id"] = JStr(block, "id", ""),
                            ["tool_name"] = JStr(block, "name", ""),
                            ["tool_input"] = Dlp.RedactValue(JObjOrEmpty(block, "input")),
                        });
                    }
                }
            }

            // An empty string when the turn has only tool_use blocks; the turn event is emitted
            // anyway.
            var combinedText = string.Join("\n", textBuf);

            // Stays empty when usage is missing or not an object. Otherwise all four keys are
            // present, each 0 when its field is absent or not a number.
            var usageDict = new Dictionary<string, object?>();
            if (msg.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                usageDict["input_tokens"] = JInt(usage, "input_tokens");
                usageDict["output_tokens"] = JInt(usage, "output_tokens");
                usageDict["cache_creation_input_tokens"] = JInt(usage, "cache_creation_input_tokens");
                usageDict["cache_read_input_tokens"] = JInt(usage, "cache_read_input_tokens");
            }

            // Emit the full assistant turn even if only tool_use blocks were present.
            outEvents.Add(new CoworkEvent(
                Kind: "assistant",
                SessionId: sid,
                Timestamp: ts,
                Payload: new Dictionary<string, object?>
                {
                    ["message_id"] = msgId,
                    ["model"] = model,
                    ["text"] = combinedText,
                    ["tool_uses"] = toolUses,
                    ["usage"] = usageDict,
                },
                Raw: line));

            // Each tool_use payload is a new dictionary copied from the list entry, so adding
            // model and message_id does not change the dictionaries inside the assistant event's
            // tool_uses. The copy is shallow, so the tool_input value is the same object in both
            // events.
            foreach (var tu in toolUses)
            {
                var td = new Dictionary<string, object?>(tu)
                {
                    ["model"] = model,
                    ["message_id"] = msgId,
                };
                outEvents.Add(new CoworkEvent(
                    Kind: "tool_use",
                    SessionId: sid,
                    Timestamp: ts,
                    Payload: td,
                    Raw: line));
            }

            return outEvents;
        }

        // Fallback: unknown record, kept with its type and subtype.
        outEvents.Add(new CoworkEvent(
            Kind: "unknown",
            SessionId: sid,
            Timestamp: ts,
            Payload: new Dictionary<string, object?>
            {
                ["type"] = type,
                ["subtype"] = sub,
            },
            Raw: line));
        return outEvents;
    }

    /// <summary>
    /// Probes <c>message.session_id</c>, <c>message.sessionId</c> and then
    /// <c>message.id</c> for a session id; empty if none is found.
    /// </summary>
    private static string InnerSessionId(JsonElement line)
    {
        // For records whose message has no session_id or sessionId string, the message's own id is
        // returned. For example, an assistant record without any session field gets its message id
        // as SessionId.
        if (!line.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object) return "";
        var inner = JStr(msg, "session_id", "");
        if (string.IsNullOrEmpty(inner)) inner = JStr(msg, "sessionId", "");
        if (!string.IsNullOrEmpty(inner)) return inner;
        return JStr(msg, "id", "");
    }

    /// <summary>
    /// Produces a text preview capped at maxLen characters. A 600-character string returns its
    /// first 500. Kinds other than string or array, including Undefined, give an empty string.
    /// </summary>
    private static string SummarizeContent(JsonElement content, int maxLen = 500)
    {
        if (content.ValueKind == JsonValueKind.String)
        {
            var s = content.GetString() ?? "";
            return s.Length <= maxLen ? s : s.Substring(0, maxLen);
        }
        if (content.ValueKind == JsonValueKind.Array)
        {
            var parts = new List<string>();
            foreach (var block in content.EnumerateArray())
            {
                // For each object block, a string text is preferred over a string content. Blocks
                // with neither, or with non-string values, contribute nothing. The kept parts are
                // joined with newlines before the length cap is applied.
                if (block.ValueKind != JsonValueKind.Object) continue;
                if (block.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                {
                    parts.Add(t.GetString() ?? "");
                    continue;
                }
                if (block.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                {
                    parts.Add(c.GetString() ?? "");
                    continue;
                }
            }
            var joined = string.Join("\n", parts);
            return joined.Length <= maxLen ? joined : joined.Substring(0, maxLen);
        }
        return "";
    }

    // ── Helpers over JsonElement ────────────────────────────────────────────

    private static string JStr(JsonElement el, string key, string fallback = "")
    {
        // No conversion is attempted: a number or boolean under the key returns the fallback, just
        // as a missing key does.
        if (el.ValueKind != JsonValueKind.Object) return fallback;
        if (!el.TryGetProperty(key, out var v)) return fallback;
        if (v.ValueKind != JsonValueKind.String) return fallback;
        return v.GetString() ?? fallback;
    }

    private static bool JBool(JsonElement el, string key)
    {
        if (el.ValueKind != JsonValueKind.Object) return false;
        if (!el.TryGetProperty(key, out var v)) return false;
        return v.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Integers that fit Int32 come back unchanged. Other numbers go through double and are
    /// truncated toward zero, so 12.7 gives 12. Non-numeric values give 0.
    /// </summary>
    private static int JInt(JsonElement el, string key)
    {
        if (el.ValueKind != JsonValueKind.Object) return 0;
        if (!el.TryGetProperty(key, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number)
        {
            if (v.TryGetInt32(out var i)) return i;
            if (v.TryGetDouble(out var d)) return (int)d;
        }
        return 0;
    }

    /// <summary>
    /// Returns a fresh dictionary on every call, including the empty cases, so callers may add keys
    /// without affecting other events.
    /// </summary>
    private static Dictionary<string, object?> JObjOrEmpty(JsonElement el, string key)
    {
        if (el.ValueKind != JsonValueKind.Object) return new();
        if (!el.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Object) return new();
        var d = new Dictionary<string, object?>();
        foreach (var p in v.EnumerateObject())
            d[p.Name] = ToObj(p.Value);
        return d;
    }

    /// <summary>
    /// Each element is converted with ToObj, so a tools array of strings becomes a List of strings.
    /// A missing or non-array value gives an empty list.
    /// </summary>
    private static List<object?> JArrayOrEmpty(JsonElement el, string key)
    {
        if (el.ValueKind != JsonValueKind.Object) return new();
        if (!el.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Array) return new();
        var list = new List<object?>();
        foreach (var e in v.EnumerateArray())
            list.Add(ToObj(e));
        return list;
    }

    /// <summary>
    /// Convert a JsonElement into a plain .NET object suitable for System.Text.Json
    /// re-serialization. Strings stay strings; numbers come back as long/double;
    /// objects as Dictionary, arrays as List; anything else as an empty string.
    /// </summary>
    private static object? ToObj(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                return el.GetString() ?? "";
            case JsonValueKind.Number:
                // An integer that fits Int64 comes back as a long, e.g. 42 as 42L. A value such as
                // 2.5 fails TryGetInt64 and comes back as a double.
                if (el.TryGetInt64(out var l)) return l;
                return el.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Object:
                // Recurses through ToObj, so nested objects and arrays become nested dictionaries
                // and lists all the way down.
                return el.EnumerateObject().ToDictionary(p => p.Name, p => ToObj(p.Value));
            case JsonValueKind.Array:
                return el.EnumerateArray().Select(ToObj).ToList();
            default:
                return "";
        }
    }

    /// <summary>
    /// The round-trip "O" format keeps full precision and marks the value as UTC.
    /// </summary>
    private static string IsoNow() => DateTime.UtcNow.ToString("O");
}
