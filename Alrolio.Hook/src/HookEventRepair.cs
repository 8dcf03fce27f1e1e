using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.Hook;

/// <summary>
/// Adds the hook events missing from the user's ~/.claude/settings.json registration: the managed
/// posture's Claude events (<see cref="ManagedHooks.ClaudeEvents"/>) the harness profile wants,
/// with its PreToolUse matcher. Only for the Claude Code profile, only when our hook is already
/// registered there, and never throwing.
/// </summary>
internal static class HookEventRepair
{
    /// <returns>the events it registered; empty when none were missing or nothing was written</returns>
    public static List<string> Run(string profile)
    {
        var registered = new List<string>();
        try
        {
            if (profile != "claude-code") return registered;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var state = HookRegistration.Inspect(Environment.UserName, home, profile);
            if (state.Events.Count == 0) return registered;

            var wanted = HooksProfile.Load(profile);
            var missing = ManagedHooks.ClaudeEvents
                .Where(e => !state.Events.Contains(e.Name) && (wanted?.Wants(e.Name, true) ?? true)).ToList();
            var fallback = ManagedHooks.ClaudeEvents.First(e => e.Name == HookRegistration.EnforcingEvent).Matcher!;
            var matcher = (wanted ?? new HooksProfile()).Matcher(fallback);
            var command = ManagedHooks.Command(Environment.ProcessPath ?? "wax-hook", "--profile " + profile);
            // AddMissing takes one timeout, so the events go in one write per timeout.
            foreach (var group in missing.GroupBy(e => e.Timeout))
            {
                var names = group.Select(e => e.Name).ToList();
                if (HookRegistration.AddMissing(home, command, names, matcher, group.Key)) registered.AddRange(names);
            }
        }
        catch
        {
            // Never block the session start.
        }
        return registered;
    }
}
