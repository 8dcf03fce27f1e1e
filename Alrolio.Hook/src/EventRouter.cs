/*
 * Handles one hook event per call: it parses the event name from the JSON payload, records the
 * caller's agent type in the static AgentTypeLabel, builds an ObserveClient and dispatches to a
 * handler that returns a HookOutcome of allow, ask or deny. Session progress lives in SessionState
 * records that SessionStore loads and saves by session id; they carry the run id, guard counters,
 * the SpanCount used as each step's position, and pending tool and subagent starts. LoadStateFresh
 * lazily runs the session-start path when an event arrives for a session with no run yet, and
 * RefreshDailyRunIfStale moves a state onto the current day's daily run before steps are stamped.
 * PreToolUse combines local rule verdicts, cowork and file-scope checks and a remote policy check
 * into one outcome. Stop parses only the new part of the transcript, records de-duplicated model
 * calls, reconciles cost against a policy cap and completes per-session runs.
 */
using System.Globalization;
using System.Text.Json;
using Alrolio.NetworkMonitor.Shared;
using Alrolio.NetworkMonitor.Capture;

namespace Alrolio.Hook;

/// <summary>
/// Routes Claude Code hook events to the appropriate handler.
/// </summary>
public static class EventRouter
{
    /// <summary>
    /// The <c>agent_type</c> reported for the run the Hook is currently handling, set
    /// at the top of <see cref="Handle"/> from the invoking <c>--app</c> (process). It
    /// drives run start, policy-check and step-record attribution.
    /// </summary>
    public static string AgentTypeLabel { get; private set; } = "claude-code";

    /// <summary>
    /// Maps an invoking <c>--app</c> (process) to its catalog <c>agent_type</c>:
    /// claude→claude-code, cursor→cursor, windsurf/devin→windsurf, codex→codex,
    /// copilot→copilot, gemini→gemini, cline→cline. This is how <c>--app=devin</c>
    /// labels as <c>windsurf</c>.
    /// </summary>
    public static string AgentTypeFor(string process)
    {
        // A null process becomes the empty string, which matches no arm below and therefore falls
        // through to the default claude-code label.
        var p = process ?? "";
        // This comparison is case-sensitive and runs before lowercasing, so only the exact value
        // "Claude" yields claude-cowork; "claude" lowercase reaches the switch and gets the
        // default claude-code.
        if (p == "Claude") return "claude-cowork";   // Cowork sessions
        // Every other value is lowercased first, so "DEVIN" and "devin" both map to windsurf; any
        // value not listed falls to the claude-code default.
        return p.ToLowerInvariant() switch
        {
            "cursor" => "cursor",
            "copilot" => "copilot",
            "windsurf" or "devin" => "windsurf",
            "codex" => "codex",
            "gemini" => "gemini",
            "cline" or "cline-cli" => "cline",
            "opencode" => "opencode",
            "antigravity" or "agy" => "antigravity",
            _ => "claude-code",  // claude
        };
    }

    /// <summary>
    /// Maps an invoking <c>--app</c> (process) to its event log 'process' label,
    /// falling back to the profile when no app is given.
    /// </summary>
    public static string ProcessFor(string? app, string? profile = null)
    {
        // The app wins over the profile, and the profile wins over the literal "claude"; empty
        // strings count as absent. For example, app "" with profile "cursor" gives the label
        // "Cursor".
        var src = !string.IsNullOrEmpty(app) ? app
                : !string.IsNullOrEmpty(profile) ? profile!
                : "claude";
        // Casing differs per label: Cursor and Windsurf are capitalised, the rest lowercase. Both
        // "cowork" and "claude-cowork" give "Claude", which is the exact value AgentTypeFor maps
        // back to claude-cowork.
        return src.ToLowerInvariant() switch
        {
            "cursor" => "Cursor",
            "windsurf" => "Windsurf",
            "codex" => "codex",
            "copilot" => "copilot",
            "gemini" => "gemini",
            "cline" or "cline-cli" => "cline-cli",
            "opencode" => "opencode",
            "antigravity" => "antigravity",
            "cowork" or "claude-cowork" => "Claude",
            _ => "claude",
        };
    }

    /// <summary>
    /// Entry point for one event. The payload is expected to be a JSON object; every field read
    /// goes through JsonGetString, which yields a fallback on missing or mistyped values rather
    /// than throwing.
    /// </summary>
    public static HookOutcome Handle(JsonElement data, string? requestedProfile = null, string process = "claude")
    {
        // A missing or non-string hook_event_name yields "", which reaches the default arm and is
        // recorded as the generic kind "unknown:".
        var eventName = JsonGetString(data, "hook_event_name", "");
        // Written before any handler runs, because the handlers read this static value when
        // starting runs, starting daily runs and checking policy. Two Handle calls in the same
        // process share it, so the later call's label wins.
        AgentTypeLabel = AgentTypeFor(process);

        // The hook config loaded here is what the client exposes as client.Config (IsConfigured,
        // AgentSlug, PolicyCheckFailDefault); the PreToolUse and UserPromptSubmit handlers also
        // load a separate per-directory rule config through HookHandler.
        var config = AlrolioHookConfig.Load(requestedProfile, process);
        // The synchronous gate events get a tight client budget so a slow backend
        // cannot stall the agent.
        var isGate = eventName == "PreToolUse" || eventName == "UserPromptSubmit";
        // Gate events get a client built with a one-second TimeSpan and further fixed arguments;
        // all other events use the client's own defaults.
        var client = isGate
            ? new ObserveClient(config, TimeSpan.FromSeconds(1), 1, TimeSpan.Zero)
            : new ObserveClient(config);

        // Events with a dedicated handler go to it; the rest go to HandleGeneric with the list of
        // payload keys to copy into the step. An unlisted event name passes an empty list, which
        // makes HandleGeneric copy every field except three bookkeeping ones. SessionStart
        // receives the requested profile, or "claude-code" when none is given.
        return eventName switch
        {
            "SessionStart" => HandleSessionStart(data, client, requestedProfile ?? "claude-code"),
            "PreToolUse" => HandlePreToolUse(data, client),
            "PostToolUse" => HandlePostToolUse(data, client),
            "PostToolUseFailure" => HandlePostToolUseFailure(data, client),
            "SubagentStart" => HandleSubagentStart(data, client),
            "SubagentStop" => HandleSubagentStop(data, client),
            "TeammateIdle" => HandleTeammateIdle(data, client),
            "Stop" => HandleStop(data, client),
            "StopFailure" => HandleGeneric(data, "stop_failure", new[] { "error" }, client),
            "SessionEnd" => HandleSessionEnd(data, client),
            "PreCompact" => HandlePreCompact(data, client),
            "PostCompact" => HandleGeneric(data, "post_compact", new[] { "pre_tokens", "post_tokens" }, client),
            "UserPromptSubmit" => HandleUserPromptSubmit(data, client),
            "Notification" => HandleGeneric(data, "notification", new[] { "message", "notification_type" }, client),
            "TaskCreated" => HandleGeneric(data, "task_created", new[] { "task_id", "content", "status" }, client),
            "TaskCompleted" => HandleGeneric(data, "task_completed", new[] { "task_id", "content", "status" }, client),
            "PermissionRequest" => HandleGeneric(data, "permission_request", new[] { "tool_name", "tool_input", "reason" }, client),
            "PermissionDenied" => HandleGeneric(data, "permission_denied", new[] { "tool_name", "tool_input", "reason" }, client),
            "InstructionsLoaded" => HandleGeneric(data, "instructions_loaded", new[] { "file_path", "source" }, client),
            "CwdChanged" => HandleGeneric(data, "cwd_changed", new[] { "old_cwd", "new_cwd", "cwd" }, client),
            "ConfigChange" => HandleGeneric(data, "config_change", new[] { "file_path", "config_type" }, client),
            "FileChanged" => HandleGeneric(data, "file_changed", new[] { "file_path", "event_type" }, client),
            "WorktreeCreate" => HandleGeneric(data, "worktree_create", new[] { "worktree_path" }, client),
            "WorktreeRemove" => HandleGeneric(data, "worktree_remove", new[] { "worktree_path" }, client),
            "Elicitation" => HandleGeneric(data, "elicitation", new[] { "server_name", "prompt" }, client),
            "ElicitationResult" => HandleGeneric(data, "elicitation_result", new[] { "server_name", "response" }, client),
            _ => HandleGeneric(data, "unknown:" + eventName, Array.Empty<string>(), client),
        };
    }

    // ---------- Event handlers ----------

    private static HookOutcome HandleSessionStart(JsonElement data, ObserveClient client, string profile = "claude-code")
    {
        // Without a session id nothing can be stored or looked up, so the event is allowed with no
        // further work.
        var sessionId = JsonGetString(data, "session_id", "");
        if (string.IsNullOrEmpty(sessionId)) return HookOutcome.Allow();

        // Heal / seed matcher groups. No-ops when nothing is missing.
        try { MatcherRepair.Run(null, "wax-hook"); } catch { /* never block the run */ }

        // Heal / extend the hook-event registration on every new session. Registering
        // missing events has no cost to this session; it makes them fire from the next
        // session on.
        try
        {
            // The repair returns the names of the events it newly registered; a non-empty list is
            // logged as a REPAIR entry, and any exception is swallowed so session start continues.
            var registered = HookEventRepair.Run(profile);
            if (registered.Count > 0)
                ActivityLog.Record("REPAIR", "hook-registration", 0, 0, 0, "registered missing event(s): " + string.Join(", ", registered));
        }
        catch { /* never block session start */ }

        // Housekeeping: drop stale sessions.
        SessionStore.CleanupStale();

        // Get-or-create semantics: when a session already has recorded state, reuse it
        // rather than orphaning the prior run with a fresh run_id.
        var existing = SessionStore.Load(sessionId);
        // A stored state that already has a run id means the session was started before, so this
        // returns without emitting a second session_start step. Only a state without a run id
        // falls through and gets a new run.
        if (existing != null && !string.IsNullOrEmpty(existing.RunId))
            return HookOutcome.Allow();

        // Defaults to "startup" when the payload carries no source; the value feeds both the run
        // name "session:<source>" and the session_start step.
        var source = JsonGetString(data, "source", "startup");  // startup, clear, compact
        var cwd = JsonGetString(data, "cwd", "");
        var model = JsonGetString(data, "model", "");

        // Check if this is a Claude Cowork session — detect from directory patterns
        var isCowork = false;
        // These three stay false/empty unless a peer state is found for the same working
        // directory.
        var coworkSessionId = "";
        var coworkParentRunId = "";
        if (!string.IsNullOrEmpty(cwd))
        {
            // Check if a different session in same cwd exists (potential cowork peer)
            var peerState = SessionStore.FindCoworkPeer(cwd, sessionId);
            // A non-null peer returned for this cwd is treated as a cowork partner, which marks
            // this session as cowork.
            if (peerState != null)
            {
                // Second+ session in same cwd — mark as cowork
                isCowork = true;
                // The group id is inherited: the peer's own cowork id when it has one, otherwise
                // the peer's session id. So if session A starts, B joins with peer A (group A),
                // and C later gets B as its peer, C also lands in group A.
                coworkSessionId = string.IsNullOrEmpty(peerState.CoworkSessionId) ? peerState.SessionId : peerState.CoworkSessionId;
                coworkParentRunId = peerState.RunId;

                // Retroactively mark the parent session
                if (!peerState.IsCowork)
                {
                    // The peer is marked and saved so its later events and Stop report it as
                    // cowork too. This happens before the configured check below, so the marking
                    // persists even when no backend is configured.
                    peerState.IsCowork = true;
                    peerState.CoworkSessionId = coworkSessionId;
                    SessionStore.Save(peerState);
                }
            }
        }

        // Nothing to start the workflow against — allow without opening a run.
        if (!client.Config.IsConfigured)
            return HookOutcome.Allow();

        // Reuse today's daily Run for the configured agent instead of opening a per-session Run.
        // If the daily Run is unavailable, fall back to StartRun so the hook never loses trace context.
        var runId = "";
        var workflowId = "";
        var startedAt = "";
        bool isDailySession = false;

        // The daily run is tried only when an agent slug is configured. isDailySession becomes
        // true only when the daily call returned a non-empty run id, which later stops Stop from
        // completing the shared run.
        var agentSlug = client.Config.AgentSlug;
        if (!string.IsNullOrEmpty(agentSlug))
        {
            // The empty last argument is passed as is; a null result leaves runId empty and sends
            // control to the per-session fallback.
            var dr = client.StartDailyRun(agentSlug, AgentTypeLabel, "");
            if (dr != null) { runId = dr.RunId; workflowId = dr.WorkflowId; startedAt = dr.StartedAt; isDailySession = !string.IsNullOrEmpty(runId); }
        }

        // Fallback per-session run: taken when there is no agent slug or the daily call gave no
        // run id.
        if (string.IsNullOrEmpty(runId))
        {
            // The run metadata's "source" is the fixed string "claude_code" whatever app invoked
            // the hook; model and permission_mode come from the payload, empty when absent.
            var runMeta = new Dictionary<string, object?>
            {
                { "source", "claude_code" },
                { "model", model },
                { "permission_mode", JsonGetString(data, "permission_mode", "") },
            };

            // Cowork keys are added only for cowork sessions, and the parent run id is omitted
            // when the peer had none.
            if (isCowork)
            {
                runMeta["is_cowork"] = true;
                runMeta["cowork_session_id"] = coworkSessionId;
                if (!string.IsNullOrEmpty(coworkParentRunId))
                    runMeta["cowork_parent_run_id"] = coworkParentRunId;
            }

            // Arguments are the agent label, the run name "session:<source>", an input dictionary
            // with cwd and source, the metadata above, the session id and an empty final string.
            var result = client.StartRun(
                AgentTypeLabel,
                $"session:{source}",
                new Dictionary<string, object?>
                {
                    { "cwd", cwd },
                    { "source", source },
                },
                runMeta,
                sessionId,
                "");

            // A null result leaves runId empty, which makes the next check return without saving
            // any state.
            if (result != null)
            {
                runId = result.RunId;
                workflowId = result.WorkflowId;
                startedAt = result.StartedAt;
            }
        }

        // No run means no state is saved, so each later event for this session goes through
        // LoadStateFresh and retries this start path.
        if (string.IsNullOrEmpty(runId))
            return HookOutcome.Allow();

        // StartedAt falls back to the current UTC time. RefreshDailyRunIfStale compares its first
        // ten characters with today's yyyy-MM-dd, so the value must begin with the date.
        var state = new SessionState
        {
            SessionId = sessionId,
            RunId = runId,
            WorkflowId = workflowId,
            StartedAt = string.IsNullOrEmpty(startedAt) ? NowIso() : startedAt,
            Cwd = cwd,
            Model = model,
            IsCowork = isCowork,
            CoworkSessionId = coworkSessionId,
            IsDailySession = isDailySession,
        };
        // Saved before EmitStep; EmitStep then stamps the session_start step at position
        // SpanCount, which is 0 on a new state, and saves again after incrementing it.
        SessionStore.Save(state);

        EmitStep(state, "session_start", new Dictionary<string, object?>
        {
            { "source", source },
            { "cwd", cwd },
            { "model", model },
            { "is_cowork", isCowork },
        }, client);
        return HookOutcome.Allow();
    }

    private static HookOutcome HandlePreToolUse(JsonElement data, ObserveClient client)
    {
        // An empty session id is not rejected here; the lock is taken with it and state falls back
        // to a run-less local state further down.
        var sessionId = JsonGetString(data, "session_id", "");
        // Serialize against concurrent hooks for the same session.
        using var stateLock = SessionStore.AcquireLock(sessionId);
        // An empty tool name is still evaluated; the rule checks, summaries and policy action name
        // all receive "".
        var toolName = JsonGetString(data, "tool_name", "");
        // Non-object tool input becomes a default JsonElement (ValueKind Undefined), for which
        // JsonGetString and SummarizeToolInput return empty strings.
        var toolInput = data.TryGetProperty("tool_input", out var o) && o.ValueKind == JsonValueKind.Object ? o : default;
        // Collects every reason that should turn an otherwise allowed call into an ask: cowork
        // conflicts, file-scope limits, the local ask message, policy warnings and an unreachable
        // policy check with an ask default.
        var violations = new List<string>();

        // --- LOCAL EVALUATION ---
        var cwd = JsonGetString(data, "cwd", "");
        // Rules come from the effective config for the event's cwd, which is separate from the
        // client config that controls the backend.
        var config = new HookHandler().LoadEffectiveConfig(cwd);
        var checkResult = RuleEvaluator.CheckToolUse(toolName, toolInput, config, cwd);
        // The verdict is passed through ApplyAskFallback with the payload's permission_mode, and
        // the returned verdict replaces the original one for every check below.
        checkResult = RuleEvaluator.ApplyAskFallback(checkResult, JsonGetString(data, "permission_mode", ""), config);

        // A local deny returns before LoadStateFresh, so a denied call never triggers the
        // session-start path or a backend run; it uses the stored state or a run-less one.
        if (checkResult.Action == VerdictAction.Deny)
        {
            // With a run-less state, EmitGuardDecision returns at its run-id check and only the
            // counters and activity log record the deny.
            var denyState = SessionStore.Load(sessionId) ?? LocalOnlyState(sessionId, data);
            denyState.GuardEvaluated++;
            denyState.GuardDenied++;
            ActivityLog.RecordVerdict(toolName, "deny", checkResult.Rule, checkResult.Message);
            
            EmitGuardDecision(denyState, toolName, "deny", new[] { checkResult.Message }, checkResult.Rule, client, SummarizeToolInput(toolName, toolInput));
            SessionStore.Save(denyState);
            // Example: message "rm blocked" with rule "no-rm" gives "Alrolio guard: rm blocked
            // [rule: no-rm]"; an empty rule drops the bracketed suffix.
            return HookOutcome.Deny("PreToolUse", $"Alrolio guard: {checkResult.Message}{(!string.IsNullOrEmpty(checkResult.Rule) ? $" [rule: {checkResult.Rule}]" : "")}");
        }

        // LoadStateFresh may start a run for a session seen for the first time; it returns null
        // only for an empty session id or when no state was saved, and then a run-less state is
        // used.
        var state = LoadStateFresh(sessionId, data, client) ?? LocalOnlyState(sessionId, data);

        // Above 64 entries the whole map is emptied before adding, so pre-tool starts whose post
        // event never arrived cannot grow the state without bound; the cleared starts simply get
        // no duration later.
        if (state.PendingToolStarts.Count > 64) state.PendingToolStarts.Clear(); // defensive cap
        // Keyed by tool_use_id, or "tool:<name>" without one. A repeated key overwrites the
        // earlier start time, so the later PostToolUse measures from the latest PreToolUse.
        state.PendingToolStarts[ToolUseKey(data)] = NowIso();

        // Cowork concurrency: check if another session is modifying the same files
        if (checkResult.Action == VerdictAction.Allow &&
            state.IsCowork && config.DetectFileConflicts &&
            (toolName == "Write" || toolName == "Edit"))
        {
            // Checked only for allowed Write or Edit calls in cowork sessions when the config
            // enables conflict detection; a missing file_path skips the check.
            var filePath = JsonGetString(toolInput, "file_path", "");
            if (!string.IsNullOrEmpty(filePath))
            {
                var peer = SessionStore.FindCoworkPeer(state.Cwd, state.SessionId);
                if (peer != null)
                {
                    // Both sides pass through Path.GetFullPath, so relative paths resolve against
                    // the hook process's working directory; the comparison then ignores case.
                    var fullTarget = Path.GetFullPath(filePath);
                    foreach (var peerFile in peer.ModifiedFiles)
                    {
                        // The first matching peer file adds one violation and ends the loop, so a
                        // path appears in the message at most once.
                        if (string.Equals(Path.GetFullPath(peerFile), fullTarget, StringComparison.OrdinalIgnoreCase))
                        {
                            var violation = $"Cowork conflict: teammate already modified {filePath}";
                            EmitGuardDecision(state, toolName, "ask", new[] { violation }, "cowork_conflict", client, SummarizeToolInput(toolName, toolInput));
                            violations.Add(violation);
                            break;
                        }
                    }
                }
            }
        }

        // Scope limit: track files modified this run
        if (checkResult.Action == VerdictAction.Allow &&
            (toolName == "Write" || toolName == "Edit"))
        {
            var filePath = JsonGetString(toolInput, "file_path", "");
            // Only paths not yet in ModifiedFiles count toward the limit; repeated edits to a
            // recorded file never trigger it. The list itself is filled by PostToolUse, after the
            // tool has run.
            if (!string.IsNullOrEmpty(filePath) && !state.ModifiedFiles.Contains(filePath))
            {
                // This is a new file — would it exceed the limit?
                var nextCount = state.ModifiedFiles.Count + 1;
                // A limit of 0 or less disables the check. Example: limit 10 with 10 recorded
                // files gives nextCount 11, which is over the limit and adds the violation. The
                // warning below fires only on exact equality: warn 8 triggers when the eighth new
                // file is about to be written, not on the ninth.
                if (config.MaxFileChanges > 0 && nextCount > config.MaxFileChanges)
                {
                    var violation = $"Session has modified {nextCount} files (limit: {config.MaxFileChanges})";
                    EmitGuardDecision(state, toolName, "ask", new[] { violation }, "session_scope", client, SummarizeToolInput(toolName, toolInput));
                    violations.Add(violation);
                }
                else if (config.WarnFileChanges > 0 && nextCount == config.WarnFileChanges)
                {
                    // Approaching the limit — reminder only, does not block.
                    var violation = $"Session has modified {nextCount} files — approaching limit";
                    EmitGuardDecision(state, toolName, "ask", new[] { violation }, "session_scope", client, SummarizeToolInput(toolName, toolInput));
                    violations.Add(violation);
                }
            }
        }

        // Update counters
        state.GuardEvaluated++;

        // Check for DENY
        if (checkResult.Action == VerdictAction.Deny)
        {
            state.GuardDenied++;
            ActivityLog.RecordVerdict(toolName, "deny", checkResult.Rule, checkResult.Message);
            EmitGuardDecision(state, toolName, "deny", new[] { checkResult.Message }, checkResult.Rule, client, SummarizeToolInput(toolName, toolInput));
            SessionStore.Save(state);
            return HookOutcome.Deny("PreToolUse", $"Alrolio guard: {checkResult.Message}{(!string.IsNullOrEmpty(checkResult.Rule) ? $" [rule: {checkResult.Rule}]" : "")}");
        }

        // Check for ASK violations (local checks)
        if (checkResult.Action == VerdictAction.Ask)
        {
            // Ask: the local message is inserted first so it leads the joined text, ahead of the
            // cowork and scope reasons gathered above.
            state.GuardAsked++;
            violations.Insert(0, checkResult.Message);
            ActivityLog.RecordVerdict(toolName, "ask", checkResult.Rule, checkResult.Message);
            EmitGuardDecision(state, toolName, "ask", new[] { checkResult.Message }, checkResult.Rule, client, SummarizeToolInput(toolName, toolInput));
            SessionStore.Save(state);
        }
        else
        {
            // Allow: recorded with a null message and no guard_decision step.
            state.GuardAllowed++;
            ActivityLog.RecordVerdict(toolName, "allow", checkResult.Rule, null);
            // Counters are saved before the remote check, so they persist even when the policy
            // call blocks and returns without another save.
            SessionStore.Save(state);
        }

        // --- GATEWAY CHECK (ControlPlane check-policy; the tenant fail default applies when unreachable) ---
        if (client.Config.IsConfigured && !string.IsNullOrEmpty(client.Config.AgentSlug) && !string.IsNullOrEmpty(state.RunId))
        {
            // The remote check runs only with a configured client, an agent slug and a run id, so
            // a run-less state skips it. The action is "tool:<name>", for example "tool:Bash".
            var cp = client.CheckPolicy(AgentTypeLabel, $"tool:{toolName}", state.RunId, null, "", "", state.SessionId);
            if (cp != null)
            {
                // Lowercased so "BLOCK" and "block" match; any action other than block or warn,
                // including allow, leaves the outcome to the local result.
                var action = cp.Action.ToLowerInvariant();
                if (action == "block")
                {
                    var reason = string.IsNullOrEmpty(cp.Reason) ? "Policy violation" : cp.Reason;
                    EmitGuardDecision(state, toolName, "policy_block", new[] { reason }, "server-side", client, SummarizeToolInput(toolName, toolInput));
                    // A block returns deny at once and discards any ask reasons collected so far.
                    return HookOutcome.Deny("PreToolUse", $"Alrolio policy blocked: {reason}");
                }
                if (action == "warn")
                {
                    var reason = string.IsNullOrEmpty(cp.Reason) ? "Policy warning" : cp.Reason;
                    // A warning joins the violations, so the call ends as an ask rather than an
                    // allow.
                    violations.Add($"Policy warning: {reason}");
                    EmitGuardDecision(state, toolName, "policy_warn", new[] { reason }, "server-side", client, SummarizeToolInput(toolName, toolInput));
                }
            }
            else
            {
                // A null result means the policy call gave no answer. The tenant default "deny"
                // denies, "ask" adds a confirmation reason, and any other value lets the local
                // result stand.
                var fail = client.Config.PolicyCheckFailDefault;
                if (fail == "deny")
                {
                    return HookOutcome.Deny("PreToolUse", "Alrolio policy check failed and tenant default is deny — controlplane is unreachable. Configure [claude-code] policy_check_fail_default=allow to override.");
                }
                if (fail == "ask")
                {
                    violations.Add("Policy check failed (controlplane unreachable); proceeding requires confirmation.");
                }
            }
        }

        // All reasons are joined with "; ". Example: a scope limit plus a policy warning gives
        // "Alrolio: Session has modified 11 files (limit: 10); Policy warning: <reason>".
        if (violations.Count > 0)
        {
            return HookOutcome.Ask("PreToolUse", "Alrolio: " + string.Join("; ", violations));
        }

        return HookOutcome.Allow();
    }

    /// <summary>
    /// Records the redacted prompt as a step and checks it for secrets: deny blocks the
    /// prompt, ask warns, otherwise the prompt is allowed.
    /// </summary>
    private static HookOutcome HandleUserPromptSubmit(JsonElement data, ObserveClient client)
    {
        var sessionId = JsonGetString(data, "session_id", "");
        // The state may be created here by the session-start path, so the first prompt of a
        // session can open its run.
        var state = LoadStateFresh(sessionId, data, client) ?? LocalOnlyState(sessionId, data);
        var prompt = JsonGetString(data, "prompt", "");

        // Rules are loaded for the stored session cwd, not for a cwd in this event's payload.
        var config = new HookHandler().LoadEffectiveConfig(state.Cwd);

        // Ship the redacted prompt body so the run-detail page can surface what was asked.
        EmitStep(state, "user_prompt", new Dictionary<string, object?>
        {
            { "prompt", RedactString(prompt) },
        }, client);

        // The prompt step is emitted before the check, so even a prompt that is then denied is
        // recorded, in redacted form. An empty prompt skips the check and is treated as allowed.
        Verdict? verdict = string.IsNullOrEmpty(prompt) ? null : RuleEvaluator.CheckSecrets(prompt, config);

        // Update counters
        state.GuardEvaluated++;

        // A null verdict from the secrets check counts as allowed.
        if (verdict == null)
        {
            state.GuardAllowed++;
            SessionStore.Save(state);
            return HookOutcome.Allow();
        }

        // If deny, block
        if (verdict.Action == VerdictAction.Deny)
        {
            // Deny: the guard_decision step uses "UserPromptSubmit" in the tool-name slot.
            state.GuardDenied++;
            EmitGuardDecision(state, "UserPromptSubmit", "deny", new[] { verdict.Message }, verdict.Rule, client);
            SessionStore.Save(state);
            return HookOutcome.Deny("UserPromptSubmit", $"Alrolio guard: {verdict.Message}{(!string.IsNullOrEmpty(verdict.Rule) ? $" [rule: {verdict.Rule}]" : "")}");
        }

        // If ask, warn
        state.GuardAsked++;
        // Any non-null verdict that is not Deny reaches this ask path and returns an ask with its
        // message and rule.
        EmitGuardDecision(state, "UserPromptSubmit", "ask", new[] { verdict.Message }, verdict.Rule, client);
        SessionStore.Save(state);
        return HookOutcome.Ask("UserPromptSubmit", $"Alrolio: {verdict.Message}{(!string.IsNullOrEmpty(verdict.Rule) ? $" [rule: {verdict.Rule}]" : "")}");
    }

    private static HookOutcome HandlePostToolUse(JsonElement data, ObserveClient client)
    {
        var sessionId = JsonGetString(data, "session_id", "");
        // Serialize against concurrent hooks for the same session: two hook processes
        // interleaving the load->mutate->save of the session state would lose an update.
        using var stateLock = SessionStore.AcquireLock(sessionId);
        // A session with no run after the lazy start records nothing and allows the call.
        var state = LoadStateFresh(sessionId, data, client);
        if (state == null || string.IsNullOrEmpty(state.RunId))
            return HookOutcome.Allow();

        var toolName = JsonGetString(data, "tool_name", "");
        // Only object values are used; anything else becomes a default element, which the
        // summaries and JsonElementToObject turn into empty values.
        var toolInput = data.TryGetProperty("tool_input", out var ti) && ti.ValueKind == JsonValueKind.Object ? ti : default;
        var toolResponse = data.TryGetProperty("tool_response", out var tr) && tr.ValueKind == JsonValueKind.Object ? tr : default;

        var inputSummary = SummarizeToolInput(toolName, toolInput);
        var outputSummary = SummarizeToolOutput(toolName, toolResponse);
        var now = NowIso();

        // When no backend is configured this returns before any state change, so
        // PendingToolStarts, ModifiedFiles and SpanCount are left as they were.
        if (!client.Config.IsConfigured)
            return HookOutcome.Allow();

        // One tool span with identical start and end times (both now) and status ok; the real
        // duration is carried on the step below instead.
        client.Post($"/api/v1/observe/runs/{state.RunId}/spans/", new Dictionary<string, object?>
        {
            { "spans", new List<Dictionary<string, object?>>
                {
                    new Dictionary<string, object?>
                    {
                        { "name", toolName },
                        { "kind", "tool" },
                        { "status", "ok" },
                        { "start_time", now },
                        { "end_time", now },
                        { "attributes", new Dictionary<string, object?>
                            {
                                { "tool.name", toolName },
                                { "tool.input_summary", inputSummary },
                                { "tool.output_summary", outputSummary },
                                { "session_id", state.SessionId },
                            }
                        },
                        { "input_data", inputSummary },
                        { "output_data", outputSummary },
                    },
                }
            },
        });

        // Unified transcript step — full redacted tool_input so the run-detail view
        // surfaces the actual parameters instead of just a summary string.
        var toolArgs = TruncateJson(RedactPayloadValue(JsonElementToObject(toolInput)));
        // The step's position is the SpanCount before this handler increments it; tool_args holds
        // the redacted input with strings cut to 2000 characters and lists to 50 items.
        var stepPayload = new Dictionary<string, object?>
        {
            { "step_name", "hook:tool_use:" + toolName },
            { "position", state.SpanCount },
            { "session_id", sessionId },
            { "occurred_at", now },
            { "tool_name", toolName },
            { "tool_args", toolArgs },
            { "output", new Dictionary<string, object?>
                {
                    { "kind", "tool_use" },
                    { "tool_name", toolName },
                    { "tool_input", toolArgs },
                    { "tool_response_summary", outputSummary },
                    { "source", "hook" },
                    { "session_id", sessionId },
                    { "timestamp", now },
                }
            },
        };

        // Claim this tool_use's PreToolUse start and stamp the duration on the step.
        var toolKey = ToolUseKey(data);
        // The matching PreToolUse start is removed whether or not its time parses, so each start
        // is claimed at most once.
        if (state.PendingToolStarts.TryGetValue(toolKey, out var startedAt))
        {
            // Example: a start stamped at 12:00:00.000000Z and a post at 12:00:01.250000Z gives
            // tool_duration_ms 1250; an unparsable or out-of-range time adds no field.
            if (MillisSince(startedAt) is { } ms)
                stepPayload["tool_duration_ms"] = ms;
            state.PendingToolStarts.Remove(toolKey);
        }
        // Posted through RecordSteps directly rather than EmitStep, so no daily-rollover check and
        // no hardware id are applied to this step.
        client.RecordSteps(state.RunId, new List<Dictionary<string, object?>> { stepPayload });

        // Track files modified so the next PreToolUse's scope check stays correct.
        if (toolName == "Write" || toolName == "Edit")
        {
            // ModifiedFiles grows only here, once a Write or Edit has completed; PreToolUse counts
            // new paths against this list.
            var filePath = JsonGetString(toolInput, "file_path", "");
            if (!string.IsNullOrEmpty(filePath) && !state.ModifiedFiles.Contains(filePath))
                state.ModifiedFiles.Add(filePath);
        }

        // One increment covers both the span and the step posted above.
        state.SpanCount++;
        SessionStore.Save(state);

        return HookOutcome.Allow();
    }

    private static HookOutcome HandlePostToolUseFailure(JsonElement data, ObserveClient client)
    {
        var sessionId = JsonGetString(data, "session_id", "");
        // Serialize against concurrent hooks for the same session, as the pre and post handlers do.
        using var stateLock = SessionStore.AcquireLock(sessionId);
        // As with success, a session without a run records nothing.
        var state = LoadStateFresh(sessionId, data, client);
        if (state == null || string.IsNullOrEmpty(state.RunId))
            return HookOutcome.Allow();

        var toolName = JsonGetString(data, "tool_name", "");
        // The error text is cut to its first 500 characters in the span attribute, the span event
        // and the step; an 800-character error sends characters 0 to 499.
        var error = JsonGetString(data, "error", "");
        var now = NowIso();

        if (!client.Config.IsConfigured)
            return HookOutcome.Allow();

        // The span's events list is empty when there is no error text, otherwise it holds a single
        // error event.
        client.Post($"/api/v1/observe/runs/{state.RunId}/spans/", new Dictionary<string, object?>
        {
            { "spans", new List<Dictionary<string, object?>>
                {
                    new Dictionary<string, object?>
                    {
                        { "name", toolName },
                        { "kind", "tool" },
                        { "status", "error" },
                        { "start_time", now },
                        { "end_time", now },
                        { "attributes", new Dictionary<string, object?>
                            {
                                { "tool.name", toolName },
                                { "error.message", error.Length > 500 ? error[..500] : error },
                                { "session_id", state.SessionId },
                            }
                        },
                        { "events", string.IsNullOrEmpty(error) ? new List<object>() : new List<object> { new Dictionary<string, object?> { { "name", "error" }, { "message", error.Length > 500 ? error[..500] : error } } } },
                    },
                }
            },
        });

        // EmitStep increments SpanCount and saves; the increment below advances it again for the
        // span, so this handler moves SpanCount by two.
        EmitStep(state, "tool_failure", new Dictionary<string, object?>
        {
            { "tool_name", toolName },
            { "error", error.Length > 500 ? error[..500] : error },
        }, client);

        state.SpanCount++;
        SessionStore.Save(state);

        return HookOutcome.Allow();
    }

    private static HookOutcome HandleSubagentStart(JsonElement data, ObserveClient client)
    {
        var state = LoadStateFresh(JsonGetString(data, "session_id", ""), data, client);
        if (state == null || string.IsNullOrEmpty(state.RunId))
            return HookOutcome.Allow();

        // A missing agent_id becomes "", so subagents without ids share one pending slot and a
        // second start overwrites the first.
        var agentId = JsonGetString(data, "agent_id", "");
        var agentType = JsonGetString(data, "agent_type", "");

        // Serialized to a JsonElement because the pending map holds elements; SubagentStop reads
        // start_time and agent_type back through JsonGetString.
        var pendingSpan = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            { "agent_type", agentType },
            { "start_time", NowIso() },
        });
        // Saved before the step is emitted so the pending start survives even if emitting fails.
        state.PendingSubagentSpans[agentId] = pendingSpan;
        SessionStore.Save(state);

        EmitStep(state, "subagent_start", new Dictionary<string, object?>
        {
            { "agent_id", agentId },
            { "agent_type", agentType },
        }, client);

        return HookOutcome.Allow();
    }

    private static HookOutcome HandleSubagentStop(JsonElement data, ObserveClient client)
    {
        var state = LoadStateFresh(JsonGetString(data, "session_id", ""), data, client);
        if (state == null || string.IsNullOrEmpty(state.RunId))
            return HookOutcome.Allow();

        var agentId = JsonGetString(data, "agent_id", "");
        var agentType = JsonGetString(data, "agent_type", "");

        // Defaults to now, so a stop with no matching start produces a zero-length span.
        var startTime = NowIso();
        string startAgentType = "";
        if (state.PendingSubagentSpans.TryGetValue(agentId, out var pendingSpan))
        {
            // The stored start time is read back; if it is missing or not a string, the default of
            // now is kept.
            startTime = JsonGetString(pendingSpan, "start_time", startTime);
            startAgentType = JsonGetString(pendingSpan, "agent_type", "");
            state.PendingSubagentSpans.Remove(agentId);
        }

        var now = NowIso();

        // The state is still saved here because the pending entry was removed above.
        if (!client.Config.IsConfigured)
        {
            SessionStore.Save(state);
            return HookOutcome.Allow();
        }

        client.Post($"/api/v1/observe/runs/{state.RunId}/spans/", new Dictionary<string, object?>
        {
            { "spans", new List<Dictionary<string, object?>>
                {
                    new Dictionary<string, object?>
                    {
                        { "name", $"subagent:{(string.IsNullOrEmpty(agentType) ? "unknown" : agentType)}" },
                        { "kind", "agent" },
                        { "status", "ok" },
                        { "start_time", startTime },
                        { "end_time", now },
                        { "attributes", new Dictionary<string, object?>
                            {
                                { "agent.type", string.IsNullOrEmpty(agentType) ? startAgentType : agentType },
                                { "agent.id", agentId },
                                { "session_id", state.SessionId },
                            }
                        },
                    },
                }
            },
        });

        // The step carries the agent type from the stop payload only, while the span attribute
        // falls back to the type recorded at start.
        EmitStep(state, "subagent_stop", new Dictionary<string, object?>
        {
            { "agent_id", agentId },
            { "agent_type", agentType },
        }, client);

        // Counts the span; EmitStep above has already counted the step, so SpanCount moves by two
        // here as well.
        state.SpanCount++;
        SessionStore.Save(state);

        return HookOutcome.Allow();
    }

    private static HookOutcome HandleTeammateIdle(JsonElement data, ObserveClient client)
    {
        var sessionId = JsonGetString(data, "session_id", "");
        var state = LoadStateFresh(sessionId, data, client);
        if (state == null || string.IsNullOrEmpty(state.RunId))
            return HookOutcome.Allow();

        // An idle teammate event marks the session as cowork, using its own session id as the
        // group id when none is set.
        if (!state.IsCowork)
        {
            state.IsCowork = true;
            if (string.IsNullOrEmpty(state.CoworkSessionId)) state.CoworkSessionId = sessionId;
            SessionStore.Save(state);
        }

        if (!client.Config.IsConfigured)
            return HookOutcome.Allow();

        var now = NowIso();
        // A zero-length custom span tagged with the cowork group id.
        client.Post($"/api/v1/observe/runs/{state.RunId}/spans/", new Dictionary<string, object?>
        {
            { "spans", new List<Dictionary<string, object?>>
                {
                    new Dictionary<string, object?>
                    {
                        { "name", "teammate_idle" },
                        { "kind", "custom" },
                        { "status", "ok" },
                        { "start_time", now },
                        { "end_time", now },
                        { "attributes", new Dictionary<string, object?>
                            {
                                { "cowork.event", "teammate_idle" },
                                { "cowork.session_id", state.CoworkSessionId },
                                { "session_id", state.SessionId },
                            }
                        },
                    },
                }
            },
        });

        EmitStep(state, "teammate_idle", new Dictionary<string, object?>
        {
            { "cowork_session_id", state.CoworkSessionId },
        }, client);

        return HookOutcome.Allow();
    }

    private static HookOutcome HandleStop(JsonElement data, ObserveClient client)
    {
        var sessionId = JsonGetString(data, "session_id", "");
        var state = LoadStateFresh(sessionId, data, client);
        if (state == null || string.IsNullOrEmpty(state.RunId))
            return HookOutcome.Allow();

        // An empty path skips transcript parsing; the stop step then carries no token or cost
        // totals.
        var transcriptPath = JsonGetString(data, "transcript_path", "");

        // Without a backend the state is deleted outright, including daily sessions.
        if (!client.Config.IsConfigured)
        {
            SessionStore.Delete(sessionId);
            return HookOutcome.Allow();
        }

        TranscriptSummary? transcriptSummary = null;
        if (!string.IsNullOrEmpty(transcriptPath))
        {
            // Parsing starts at the stored offset, and the offset is then moved to the file's
            // current length, so the next Stop reads only what was appended in between.
            transcriptSummary = Transcript.Parse(transcriptPath, state.TranscriptOffset);
            try
            {
                // On any file error the offset is left unchanged, so a later Stop re-reads the
                // same region; the message-id dedupe below keeps model calls from being recorded
                // twice.
                if (File.Exists(transcriptPath))
                    state.TranscriptOffset = (int)new FileInfo(transcriptPath).Length;
            }
            catch
            {
                // Best-effort only — ignore OS errors.
            }
        }

        // -- LLM call dedupe ---------------------
        // Dedupe by message.id against a per-session sidecar set so a retried Stop does
        // not record the same model response twice.
        var seenIds = LlmCallDedupe.Load(state.RunId);
        // Calls without a message id are dropped entirely. The seen set is loaded by run id, so
        // sessions that share a daily run also share one set.
        var deduped = (transcriptSummary?.LlmCalls ?? new List<LlmCallData>())
            .Where(c => !string.IsNullOrEmpty(c.MessageId) && !seenIds.Contains(c.MessageId))
            .ToList();

        if (deduped.Count > 0)
        {
            // Each call's timestamp is sent as both timestamp and occurred_at, and its cache-read
            // tokens as cached_input_tokens.
            client.RecordLlmCalls(state.RunId, deduped.Select(call => new Dictionary<string, object?>
            {
                { "model", call.Model },
                { "tokens_in", call.TokensIn },
                { "tokens_out", call.TokensOut },
                { "cost", call.Cost },
                { "task", call.Task },
                { "prompt_preview", call.PromptPreview },
                { "response_preview", call.ResponsePreview },
                { "timestamp", call.Timestamp },
                { "session_id", state.SessionId },
                { "message_id", call.MessageId },                   // dedupe key + audit
                { "occurred_at", call.Timestamp },
                { "cached_input_tokens", call.CacheReadTokens },
                { "provider", "anthropic" },
            }).ToList());

            // The seen set is updated and saved only when new calls were recorded.
            seenIds.UnionWith(deduped.Select(c => c.MessageId));
            LlmCallDedupe.Save(state.RunId, seenIds);
        }

        // Build stop event data
        var stopData = new Dictionary<string, object?>();
        if (transcriptSummary != null)
        {
            stopData["total_tokens_in"] = transcriptSummary.TotalTokensIn;
            stopData["total_tokens_out"] = transcriptSummary.TotalTokensOut;
            // Rounded to six decimal places: 0.12345678 becomes 0.123457.
            stopData["total_cost"] = Math.Round(transcriptSummary.TotalCost * 1e6) / 1e6;
            stopData["total_turns"] = transcriptSummary.TotalTurns;
            stopData["models_used"] = transcriptSummary.ModelsUsed;
            // The transcript's own tool uses; SpanCount counts every hook step, tools or not.
            stopData["tool_uses"] = transcriptSummary.ToolUses;
        }
        if (state.IsCowork)
        {
            stopData["is_cowork"] = true;
            stopData["cowork_session_id"] = state.CoworkSessionId;
        }

        // Attach guard coverage summary
        stopData["guard_coverage"] = new Dictionary<string, object?>
        {
            { "evaluated", state.GuardEvaluated },
            { "allowed", state.GuardAllowed },
            { "denied", state.GuardDenied },
            { "asked", state.GuardAsked },
        };

        // Runs before the stop step, so an overage guard decision gets an earlier position than
        // the stop step.
        ReconcileStopCost(state, transcriptSummary, client);

        EmitStep(state, "stop", stopData, client);

        // Daily Run pattern: never close today's shared Run. Complete only a
        // per-session Run.
        if (state.IsDailySession)
        {
            // A daily session keeps its state and leaves the shared run open, so the next event
            // for this session continues in the same run.
            SessionStore.Save(state);
        }
        else
        {
            // A per-session run is completed with the same stop data and its state deleted; a
            // later event for this session would start a fresh run through LoadStateFresh.
            client.CompleteRun(state.RunId, stopData);
            SessionStore.Delete(sessionId);
        }

        return HookOutcome.Allow();
    }

    private static void ReconcileStopCost(SessionState state, TranscriptSummary? transcriptSummary, ObserveClient client)
    {
        // Without a parsed transcript there is no new cost to add, so the running total is left
        // untouched.
        if (transcriptSummary == null || string.IsNullOrEmpty(state.RunId))
            return;

        if (!client.Config.IsConfigured || string.IsNullOrEmpty(client.Config.AgentSlug))
            return;

        // The overage is reported at most once per stored state; later Stops return before adding
        // to the total.
        if (state.CostOverageEmitted)
            return;

        // Each Stop parses only what the transcript gained since the last one, so the cap is held
        // against the session's running total.
        state.TotalCost += transcriptSummary.TotalCost;
        // Example: a first Stop adds 0.40 and a second adds 0.35, giving 0.75. An early return
        // below still keeps the added total, because the stop step's EmitStep saves the state
        // afterwards.
        var totalCost = state.TotalCost;
        if (totalCost <= 0)
            return;

        // The action name "claude-code:stop" is fixed, whatever agent label is in use.
        var policyResult = client.CheckPolicy(AgentTypeLabel, "claude-code:stop", state.RunId);
        if (policyResult == null)
            return;

        double cap = 0;
        // The cap is read only from an object-valued metadata field; otherwise it stays 0 and the
        // check is skipped.
        if (policyResult.Metadata.ValueKind == JsonValueKind.Object)
        {
            if (policyResult.Metadata.TryGetProperty("cost_cap", out var capEl))
            {
                // The cap may arrive as a string or number; a string is read as a dot-decimal
                // number, and a missing or non-positive cap disables the check.
                if (capEl.ValueKind == JsonValueKind.String && double.TryParse(capEl.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var capVal))
                    cap = capVal;
                else if (capEl.ValueKind == JsonValueKind.Number && capEl.TryGetDouble(out var numVal))
                    cap = numVal;
            }
        }

        // Example: total 0.75 against cap 0.50 gives overage 0.25 and the reason "Reconciled cost
        // $0.7500 exceeds cap $0.5000 (overage $0.2500)".
        if (cap <= 0 || totalCost <= cap)
            return;

        var overage = Math.Round((totalCost - cap) * 1e6) / 1e6;
        var reason = $"Reconciled cost ${totalCost:F4} exceeds cap ${cap:F4} (overage ${overage:F4})";
        EmitGuardDecision(state, "Stop", "post_run_overage", new[] { reason }, "server-side", client);

        // Marked and saved so later Stops for this state skip the check.
        state.CostOverageEmitted = true;
        SessionStore.Save(state);
    }

    private static HookOutcome HandleSessionEnd(JsonElement data, ObserveClient client)
    {
        var sessionId = JsonGetString(data, "session_id", "");
        if (string.IsNullOrEmpty(sessionId))
            return HookOutcome.Allow();

        // Loaded directly, not through LoadStateFresh, so an end event for an unknown session
        // never starts a run; a known one is handled exactly like Stop, transcript parsing
        // included.
        var state = SessionStore.Load(sessionId);
        if (state == null || string.IsNullOrEmpty(state.RunId))
            return HookOutcome.Allow();

        return HandleStop(data, client);
    }

    /// <summary>
    /// PreCompact — Claude Code is about to compact its context window. Records the
    /// compaction as a step, then re-checks the policy and blocks when it rejects
    /// (over budget) or asks when it warns.
    /// </summary>
    private static HookOutcome HandlePreCompact(JsonElement data, ObserveClient client)
    {
        // Compaction is only tracked and checked for sessions that have a run.
        var state = LoadStateFresh(JsonGetString(data, "session_id", ""), data, client);
        if (state == null || string.IsNullOrEmpty(state.RunId))
            return HookOutcome.Allow();

        var stepData = new Dictionary<string, object?>();
        // pre_tokens is copied in whatever JSON type it arrives as.
        if (data.TryGetProperty("pre_tokens", out var preTokens))
            stepData["pre_tokens"] = JsonElementToObject(preTokens);
        EmitStep(state, "pre_compact", stepData, client);

        // GATEWAY check — same pattern as PreToolUse. A failed call allows, a real
        // "block" denies.
        if (!client.Config.IsConfigured || string.IsNullOrEmpty(client.Config.AgentSlug))
            return HookOutcome.Allow();

        // A null result allows compaction, unlike PreToolUse, which applies the tenant fail
        // default.
        var cp = client.CheckPolicy(AgentTypeLabel, "claude-code:precompact", state.RunId);
        if (cp == null)
            return HookOutcome.Allow();

        var action = cp.Action.ToLowerInvariant();
        var reason = cp.Reason;
        // Block denies with the policy reason, or a budget text when the reason is empty.
        if (action == "block")
        {
            var evidence = string.IsNullOrEmpty(reason) ? "Budget policy blocked compaction" : reason;
            EmitGuardDecision(state, "PreCompact", "precompact_block", new[] { evidence }, "server-side", client);
            return HookOutcome.Deny("PreCompact", $"Alrolio policy blocked compaction: {(string.IsNullOrEmpty(reason) ? "budget threshold exceeded" : reason)}");
        }
        // Warn asks; any other action allows.
        if (action == "warn")
        {
            var warnEvidence = string.IsNullOrEmpty(reason) ? "Budget policy warning" : reason;
            EmitGuardDecision(state, "PreCompact", "precompact_warn", new[] { warnEvidence }, "server-side", client);
            return HookOutcome.Ask("PreCompact", $"Alrolio budget warning before compaction: {(string.IsNullOrEmpty(reason) ? "approaching budget threshold" : reason)}");
        }
        return HookOutcome.Allow();
    }

    private static string RedactString(string s)
    {
        // Null or empty strings are returned unchanged without calling the redactor.
        return string.IsNullOrEmpty(s) ? s : Dlp.Redact(s).Redacted;
    }

    private static object? RedactPayloadValue(object? v)
    {
        // Strings are redacted; dictionaries and lists are rebuilt with each value redacted
        // recursively, matching the shapes JsonElementToObject produces; numbers, booleans and
        // null pass through unchanged.
        if (v is string s) return RedactString(s);
        if (v is Dictionary<string, object?> d)
        {
            var result = new Dictionary<string, object?>(d.Count);
            foreach (var kv in d) result[kv.Key] = RedactPayloadValue(kv.Value);
            return result;
        }
        if (v is List<object?> list)
            return list.Select(RedactPayloadValue).ToList();
        return v;
    }

    private static Dictionary<string, object?> RedactPayload(Dictionary<string, object?> payload)
    {
        // Top-level keys are kept and only values are redacted, so field names always reach the
        // step unchanged.
        var result = new Dictionary<string, object?>(payload.Count);
        foreach (var kv in payload) result[kv.Key] = RedactPayloadValue(kv.Value);
        return result;
    }

    private static HookOutcome HandleGeneric(JsonElement data, string kind, string[] includeKeys, ObserveClient client)
    {
        var state = LoadStateFresh(JsonGetString(data, "session_id", ""), data, client);
        if (state == null || string.IsNullOrEmpty(state.RunId))
            return HookOutcome.Allow();

        var stepData = new Dictionary<string, object?>();
        // With an allow-list, only listed keys present in the payload are copied; absent ones are
        // omitted rather than sent as empty values.
        if (includeKeys.Length > 0)
        {
            foreach (var key in includeKeys)
            {
                if (data.TryGetProperty(key, out var val))
                    stepData[key] = JsonElementToObject(val);
            }
        }
        else
        {
            // Without a list, every field except the session id, event name and transcript path is
            // copied.
            foreach (var prop in data.EnumerateObject())
            {
                if (prop.Name != "session_id" && prop.Name != "hook_event_name" && prop.Name != "transcript_path")
                    stepData[prop.Name] = JsonElementToObject(prop.Value);
            }
        }
        // Only the payload is redacted; the base fields EmitStep adds (kind, source, session id,
        // timestamp, hardware id) are not.
        EmitStep(state, kind, RedactPayload(stepData), client);
        return HookOutcome.Allow();
    }

    // ---------- Local-first guard helpers ----------

    /// <summary>
    /// A run-less state used when no recorded session exists, so the local guard
    /// counters still have somewhere to live.
    /// </summary>
    private static SessionState LocalOnlyState(string sessionId, JsonElement data) => new()
    {
        SessionId = sessionId,
        RunId = "",
        Cwd = JsonGetString(data, "cwd", ""),
        Model = JsonGetString(data, "model", ""),
        StartedAt = NowIso(),
    };

    /// <summary>
    /// Loads the latest on-disk session state. When the session has no recorded run yet,
    /// runs the SessionStart path first and returns whatever it persisted.
    /// </summary>
    private static SessionState? LoadStateFresh(string sessionId, JsonElement lazyData, ObserveClient client)
    {
        // No session id means no stored state; callers then return allow or fall back to a
        // run-less state.
        if (string.IsNullOrEmpty(sessionId))
            return null;

        // Try the file first so the common (mid-session) case skips the start path.
        var loaded = SessionStore.Load(sessionId);
        // The common mid-session case: a state with a run is returned after a possible rollover to
        // today's daily run.
        if (loaded != null && !string.IsNullOrEmpty(loaded.RunId))
        {
            // May change the run id and save the state before it is returned.
            RefreshDailyRunIfStale(loaded, client);
            return loaded;
        }

        // The current event's payload is used as the start data, so its source defaults to
        // "startup" when absent, and hook repair runs for the "claude-code" profile whatever
        // profile was requested.
        HandleSessionStart(lazyData, client, "claude-code");

        // Reloaded from disk; null when the start path saved nothing, for example with no backend
        // configured or no run id returned.
        return SessionStore.Load(sessionId);
    }

    /// <summary>
    /// Re-checks the stored run's started_at date and switches to today's daily Run when
    /// the day has changed — otherwise a session that spans midnight keeps writing into
    /// yesterday's Run. A rollover marker step is recorded on the leaving run.
    /// </summary>
    private static void RefreshDailyRunIfStale(SessionState state, ObserveClient client)
    {
        if (string.IsNullOrEmpty(state.RunId)) return;
        // The comparison uses the UTC calendar date.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A StartedAt shorter than ten characters gives an empty day, which always leads to a
        // rollover check.
        var stateDay = state.StartedAt.Length >= 10 ? state.StartedAt[..10] : "";
        // Same day: nothing to do.
        if (!string.IsNullOrEmpty(stateDay) && stateDay == today) return;
        if (!client.Config.IsConfigured || string.IsNullOrEmpty(client.Config.AgentSlug)) return;

        var dr = client.StartDailyRun(client.Config.AgentSlug, AgentTypeLabel, "");
        // An unavailable daily run, or one that is already the current run, leaves the state
        // unchanged.
        if (dr == null || string.IsNullOrEmpty(dr.RunId) || dr.RunId == state.RunId) return;

        var oldRunId = state.RunId;
        // The marker step is posted to the old run at the current SpanCount without incrementing
        // it, so the next step on the new run reuses that position number.
        client.RecordSteps(oldRunId, new List<Dictionary<string, object?>>
        {
            new()
            {
                { "step_name", "hook:daily_run_rollover" },
                { "position", state.SpanCount },
                { "output", new Dictionary<string, object?>
                    {
                        { "kind", "daily_run_rollover" },
                        { "source", "hook" },
                        { "session_id", state.SessionId },
                        { "old_run_id", oldRunId },
                        { "new_run_id", dr.RunId },
                        { "old_started_at", state.StartedAt },
                        { "rolled_at", NowIso() },
                    }
                },
            },
        });

        // Applies to any stale state, including a per-session run: once moved, the session is
        // treated as daily, so its Stop no longer completes the old run.
        state.RunId = dr.RunId;
        state.WorkflowId = dr.WorkflowId;
        // Today's run is the shared daily one, which a Stop must leave open.
        state.IsDailySession = true;
        // The new run's start time is stored so the next check compares against today's date.
        state.StartedAt = string.IsNullOrEmpty(dr.StartedAt) ? NowIso() : dr.StartedAt;
        SessionStore.Save(state);
    }

    public static void EmitStep(SessionState state, string kind, Dictionary<string, object?> payload, ObserveClient client)
    {
        // Run-less states and unconfigured clients emit nothing and leave SpanCount unchanged.
        if (string.IsNullOrEmpty(state.RunId) || !client.Config.IsConfigured) return;

        // Cross-day rollover check: switch state.RunId to today's Run before stamping
        // the step so it doesn't get logged into the wrong day.
        RefreshDailyRunIfStale(state, client);

        var nowIso = NowIso();
        // Base fields added to every step; hardware_uuid comes from
        // HardwareIdentity.ReadOrUnknown.
        var fullPayload = new Dictionary<string, object?>
        {
            { "kind", kind },
            { "source", "hook" },
            { "session_id", state.SessionId },
            { "timestamp", nowIso },
            { "hardware_uuid", HardwareIdentityRead() },
        };

        // Payload keys are written after the base fields, so a payload key such as "kind" or
        // "timestamp" replaces the base value.
        foreach (var kv in payload)
            fullPayload[kv.Key] = kv.Value;

        // The step name is "hook:" plus the kind, and its position is the SpanCount before the
        // increment below.
        client.RecordSteps(state.RunId, new List<Dictionary<string, object?>>
        {
            new()
            {
                { "step_name", "hook:" + kind },
                { "position", state.SpanCount },
                { "session_id", state.SessionId },
                { "occurred_at", nowIso },
                { "output", fullPayload },
            },
        });

        // Incremented and saved so the next step gets the next position.
        state.SpanCount++;
        SessionStore.Save(state);
    }

    /// <summary>
    /// Emit a guard_decision step. Captures the verdict (deny / ask / policy_block /
    /// policy_warn / ...), the violations, the rule that fired (if any), the tool name
    /// and, when given, the redacted tool input truncated to 500 chars.
    /// </summary>
    public static void EmitGuardDecision(SessionState state, string toolName, string action,
        IEnumerable<string> violations, string rule, ObserveClient client, string toolInput = "")
    {
        // As with EmitStep, run-less states and unconfigured clients record nothing.
        if (string.IsNullOrEmpty(state.RunId) || !client.Config.IsConfigured) return;

        var now = NowIso();
        var payload = new Dictionary<string, object?>
        {
            { "kind", "guard_decision" },
            { "source", "hook" },
            { "session_id", state.SessionId },
            { "tool_name", toolName },
            { "action", action },
            { "violations", violations.ToList() },
            { "rule", rule },
            { "timestamp", now },
        };

        // Redaction runs before the 500-character cut, so a secret crossing the cut is still
        // matched against the full text.
        if (!string.IsNullOrEmpty(toolInput))
        {
            var redacted = RedactString(toolInput);
            payload["tool_input"] = redacted.Length > 500 ? redacted[..500] : redacted;
        }

        // The action is part of the step name, for example "hook:guard_decision:deny".
        client.RecordSteps(state.RunId, new List<Dictionary<string, object?>>
        {
            new()
            {
                { "step_name", "hook:guard_decision:" + action },
                { "position", state.SpanCount },
                { "session_id", state.SessionId },
                { "occurred_at", now },
                { "tool_name", toolName },
                { "output", payload },
            },
        });

        // Each guard decision takes one position, the same as a regular step.
        state.SpanCount++;
        SessionStore.Save(state);
    }

    /// <summary>Summarize tool input for logging.</summary>
    public static string SummarizeToolInput(string toolName, JsonElement input)
    {
        // Non-object input, including the default element used when tool_input is missing, yields
        // "".
        if (input.ValueKind != JsonValueKind.Object) return "";

        return toolName switch
        {
            "Bash" => JsonGetString(input, "command", "") is { } cmd
                ? (cmd.Length > 200 ? cmd[..200] : cmd) : "",
            "Read" or "Edit" or "Write" => JsonGetString(input, "file_path", ""),
            "Grep" => JsonGetString(input, "pattern", "") is { } pat
                ? (JsonGetString(input, "path", "") is { Length: > 0 } path ? $"{pat} in {path}" : pat)
                : "",
            "Glob" => JsonGetString(input, "pattern", ""),
            "WebSearch" => JsonGetString(input, "query", ""),
            "WebFetch" => JsonGetString(input, "url", ""),
            "Task" => JsonGetString(input, "description", "") is { } desc
                ? (JsonGetString(input, "subagent_type", "") is { Length: > 0 } sub ? $"[{sub}] {desc}" : desc)
                : "",
            _ => input.EnumerateObject()
                .Select(p => (p.Name, Value: p.Value.ToString() ?? ""))
                .Select(p => $"{p.Name}={(p.Value.Length > 100 ? p.Value[..100] : p.Value)}")
                .FirstOrDefault() ?? "",
        };
    }

    /// <summary>Summarize tool output for logging.</summary>
    public static string SummarizeToolOutput(string toolName, JsonElement response)
    {
        // Only a string content field is used; non-string content falls through to the filePath
        // check.
        if (response.ValueKind != JsonValueKind.Object) return "";

        var content = JsonGetString(response, "content", "");
        if (!string.IsNullOrEmpty(content))
            return content.Length > 200 ? content[..200] : content;

        // The key is camelCase "filePath", unlike the snake_case "file_path" read from tool input.
        var filePath = JsonGetString(response, "filePath", "");
        if (!string.IsNullOrEmpty(filePath))
            return "file:" + filePath;

        return "";
    }

    /// <summary>Truncate nested structures for JSON serialization.</summary>
    public static object? TruncateJson(object? obj, int maxChars = 2000)
    {
        // The same maxChars applies at every depth.
        switch (obj)
        {
            case null:
                return null;
            case string s:
                // Example: a 2500-character string with the default limit keeps its first 2000
                // characters.
                return s.Length <= maxChars ? s : s[..maxChars];
            case JsonElement el:
                return TruncateJsonElement(el, maxChars);
            // Dictionaries keep all their keys; only their values are truncated.
            case Dictionary<string, object?> dict:
            {
                var result = new Dictionary<string, object?>();
                foreach (var kv in dict)
                    result[kv.Key] = TruncateJson(kv.Value, maxChars);
                return result;
            }
            case List<object?> list:
                // Lists keep at most their first 50 items, each truncated recursively.
                return list.Take(50).Select(v => TruncateJson(v, maxChars)).ToList();
            default:
                // Numbers, booleans and other types pass through unchanged.
                return obj;
        }
    }

    /// <summary>
    /// Mirrors TruncateJson for raw JSON elements, converting them to dictionaries, lists and
    /// primitives as it goes.
    /// </summary>
    private static object? TruncateJsonElement(JsonElement el, int maxChars)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.String:
            {
                var s = el.GetString() ?? "";
                return s.Length <= maxChars ? s : s[..maxChars];
            }
            case JsonValueKind.Object:
            {
                var result = new Dictionary<string, object?>();
                foreach (var prop in el.EnumerateObject())
                    result[prop.Name] = TruncateJsonElement(prop.Value, maxChars);
                return result;
            }
            case JsonValueKind.Array:
            {
                var list = new List<object?>();
                foreach (var item in el.EnumerateArray().Take(50))
                    list.Add(TruncateJsonElement(item, maxChars));
                return list;
            }
            case JsonValueKind.Number:
                // Integers that fit in a long stay long; anything else, such as 1.5, becomes a
                // double.
                return el.TryGetInt64(out var l) ? l : el.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            // Null and undefined elements become "" rather than null.
            default:
                return "";
        }
    }

    /// <summary>Convert JsonElement to a serializable object.</summary>
    private static object? JsonElementToObject(JsonElement el)
    {
        // Same conversion as TruncateJsonElement but without any length or item limits; null and
        // undefined also become "".
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? "",
            JsonValueKind.Number => el.TryGetInt64(out var l) ? l : el.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Object => el.EnumerateObject().ToDictionary(p => p.Name, p => JsonElementToObject(p.Value)),
            JsonValueKind.Array => el.EnumerateArray().Select(JsonElementToObject).ToList(),
            _ => "",
        };
    }

    /// <summary>
    /// Appends the rule that fired to a guard message so the user can tell which rule
    /// blocked them. Empty-rule verdicts pass through unchanged.
    /// </summary>
    private static string WithRule(string message, string rule)
        => string.IsNullOrEmpty(rule) ? message : $"{message} [rule: {rule}]";

    private static string JsonGetString(JsonElement el, string key, string fallback = "")
    {
        // Non-object elements, missing keys and non-string values (a number 5, for example) all
        // return the fallback instead of throwing.
        if (el.ValueKind != JsonValueKind.Object) return fallback;
        if (!el.TryGetProperty(key, out var value)) return fallback;
        if (value.ValueKind != JsonValueKind.String) return fallback;
        return value.GetString() ?? fallback;
    }

    private static string HardwareIdentityRead() => HardwareIdentity.ReadOrUnknown();

    /// <summary>
    /// UTC with six fractional digits and a trailing Z; the first ten characters are the date used
    /// for the daily-rollover comparison.
    /// </summary>
    private static string NowIso() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture);

    /// <summary>Key pairing a PreToolUse with its PostToolUse: the tool_use_id, else the tool name.</summary>
    internal static string ToolUseKey(JsonElement data)
    {
        // Without a tool_use_id the key is "tool:<name>", so overlapping uses of the same tool
        // without ids share a single pending start.
        var toolUseId = JsonGetString(data, "tool_use_id", "");
        // The id wins when present; the "tool:" prefix keeps name-based keys distinct from id
        // keys.
        return string.IsNullOrEmpty(toolUseId) ? "tool:" + JsonGetString(data, "tool_name", "") : toolUseId;
    }

    /// <summary>Milliseconds elapsed since an ISO timestamp, or null when unparsable or outside 0..6h.</summary>
    internal static int? MillisSince(string iso)
    {
        // AssumeUniversal treats a timestamp without an offset as UTC; values from NowIso already
        // end in Z.
        if (!DateTimeOffset.TryParse(iso, null, DateTimeStyles.AssumeUniversal, out var then))
            return null;
        var elapsed = (DateTimeOffset.UtcNow - then).TotalMilliseconds;
        // The negated comparisons also reject NaN; a negative elapsed time, from a start stamped
        // in the future, returns null.
        if (!(elapsed >= 0) || !(elapsed < 2.16e7))
            return null;
        // The range check above keeps elapsed below the int maximum, so the cast cannot overflow.
        return (int)elapsed;
    }
}
