/*
 * Holds one session's state, which SessionStore writes to a JSON file named after SessionId and
 * reads back on later calls. The JsonPropertyName attributes fix the snake_case keys on disk, so
 * renaming a key means a stored value goes unread and the property keeps its default. Those
 * defaults keep strings empty and collections non-null when a key is missing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrolio.Hook;

/// <summary>Parity session state.</summary>
public sealed class SessionState
{
    /// <summary>
    /// While this is empty, Save writes nothing and Load returns null; otherwise it names the file
    /// as &lt;id&gt;.json.
    /// </summary>
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    /// <summary>
    /// FindCoworkPeer takes another stored state as a peer only when this is non-empty and its Cwd
    /// equals the caller's.
    /// </summary>
    [JsonPropertyName("run_id")] public string RunId { get; set; } = "";
    [JsonPropertyName("workflow_id")] public string WorkflowId { get; set; } = "";
    [JsonPropertyName("cowork_session_id")] public string CoworkSessionId { get; set; } = "";
    [JsonPropertyName("started_at")] public string StartedAt { get; set; } = "";
    [JsonPropertyName("cwd")] public string Cwd { get; set; } = "";
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("span_count")] public int SpanCount { get; set; }
    [JsonPropertyName("is_cowork")] public bool IsCowork { get; set; }
    [JsonPropertyName("is_daily_session")] public bool IsDailySession { get; set; }
    [JsonPropertyName("transcript_offset")] public int TranscriptOffset { get; set; }
    [JsonPropertyName("pending_subagent_spans")] public Dictionary<string, JsonElement> PendingSubagentSpans { get; set; } = new();
    [JsonPropertyName("modified_files")] public List<string> ModifiedFiles { get; set; } = new();
    [JsonPropertyName("cost_overage_emitted")] public bool CostOverageEmitted { get; set; }
    /// <summary>The cost of every transcript slice a Stop has read, held against the cost cap.</summary>
    [JsonPropertyName("total_cost")] public double TotalCost { get; set; }
    [JsonPropertyName("guard_evaluated")] public int GuardEvaluated { get; set; }
    [JsonPropertyName("guard_allowed")] public int GuardAllowed { get; set; }
    [JsonPropertyName("guard_denied")] public int GuardDenied { get; set; }
    [JsonPropertyName("guard_asked")] public int GuardAsked { get; set; }
    [JsonPropertyName("recorded_llm_ids")] public List<string> RecordedLlmIds { get; set; } = new();
    [JsonPropertyName("pending_tool_starts")] public Dictionary<string, string> PendingToolStarts { get; set; } = new();
}
