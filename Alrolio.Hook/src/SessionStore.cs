using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrolio.Hook;

/// <summary>
/// Per-session state JSON persistence plus a per-session lock.
/// </summary>
public static class SessionStore
{
    public static readonly TimeSpan StateTtl = TimeSpan.FromHours(24);

    // Field names serialize via explicit [JsonPropertyName] attrs on
    // SessionState.
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Trimmed, so a whitespace-only key counts as no key and adds no "proj-" subdirectory.
    /// </summary>
    public static string ProjectKey()
        => (Environment.GetEnvironmentVariable("ALROLIO_PROJECT_KEY") ?? "").Trim();

    /// <summary>
    /// An empty ALROLIO_CC_STATE_DIR falls back to LocalApplicationData/Alrolio/cc. With key
    /// "abc" the result is &lt;base&gt;/proj-abc.
    /// </summary>
    public static string ScopedStateDir()
    {
        var baseDir = Environment.GetEnvironmentVariable("ALROLIO_CC_STATE_DIR");
        var dir = !string.IsNullOrEmpty(baseDir) ? baseDir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alrolio", "cc");
        var key = ProjectKey();
        if (!string.IsNullOrEmpty(key))
            dir = Path.Combine(dir, "proj-" + key);
        return dir;
    }

    /// <summary>
    /// sessionId is used verbatim as a file name, so separators in it would change the path.
    /// </summary>
    public static string StatePath(string sessionId)
        => Path.Combine(ScopedStateDir(), sessionId + ".json");

    /// <summary>Per-session advisory lock for the full read-modify-write cycle
    /// Caller disposes; best-effort.</summary>
    public static IDisposable? AcquireLock(string sessionId)
    {
        // Fail-open by construction: on timeout / unavailability / null id,
        // return null — never throw.
        if (string.IsNullOrEmpty(sessionId))
            return null;
        // May still return a SessionLock that does not hold the mutex after the 3 s timeout.
        // Callers get an object to dispose either way.
        return SessionLock.Acquire(sessionId);
    }

    /// <summary>Save this session's state. ALWAYS call at end of every hook.</summary>
    public static void Save(SessionState state)
    {
        // A state with no id is silently not written.
        if (string.IsNullOrEmpty(state.SessionId))
            return;
        Directory.CreateDirectory(ScopedStateDir());
        var path = StatePath(state.SessionId);
        // Uniquely-named temp file in the same dir (rename must be same-volume),
        // then atomic overwrite-move. Unique name = collision-free under real
        // parallel writers.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // JsonIgnoreCondition.Never writes every property, including defaults, so the file always
        // has the full key set.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, SerializerOptions);
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true); // atomic on same volume (MoveFileEx)
    }

    /// <summary>Null = no prior session state.</summary>
    public static SessionState? Load(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
            return null;
        var path = StatePath(sessionId);
        if (!File.Exists(path))
            return null;
        try
        {
            // Deserialize can return null for a literal "null" file, which callers also treat as
            // no prior state.
            return JsonSerializer.Deserialize<SessionState>(File.ReadAllBytes(path), SerializerOptions);
        }
        catch
        {
            return null; // corrupt/empty state degrades to "no prior state", never crashes
        }
    }

    /// <summary>Remove a session's state file.</summary>
    public static void Delete(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
            return;
        try { File.Delete(StatePath(sessionId)); } catch { /* best-effort */ }
    }

    /// <summary>Sibling Cowork session with the same cwd. Null if none.</summary>
    public static SessionState? FindCoworkPeer(string cwd, string excludeSessionId)
    {
        if (string.IsNullOrEmpty(cwd))
            return null;
        var dir = ScopedStateDir();
        if (!Directory.Exists(dir))
            return null;
        // Other sessions' files are read without taking their locks. The atomic move in Save means
        // a reader sees either the old file or the new one.
        foreach (var f in Directory.EnumerateFiles(dir, "*.json", SearchOption.TopDirectoryOnly))
        {
            var otherId = Path.GetFileNameWithoutExtension(f);
            if (otherId == excludeSessionId)
                continue;
            var other = Load(otherId);
            // A peer must have a non-empty RunId, and its Cwd must match exactly with
            // case-sensitive string equality.
            if (other != null && !string.IsNullOrEmpty(other.RunId) && other.Cwd == cwd)
                return other;
        }
        return null;
    }

    /// <summary>
    /// Deletes top-level *.json files last written more than 24 h ago and returns how many were
    /// removed. Temp files end in .tmp and are not matched.
    /// </summary>
    public static int CleanupStale()
    {
        var dir = ScopedStateDir();
        if (!Directory.Exists(dir))
            return 0;
        var cutoff = DateTime.UtcNow - StateTtl;
        var removed = 0;
        foreach (var f in Directory.EnumerateFiles(dir, "*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(f) < cutoff)
                {
                    File.Delete(f);
                    removed++;
                }
            }
            catch { /* best-effort */ }
        }
        return removed;
    }
}

/// <summary>Per-session named mutex.</summary>
internal sealed class SessionLock : IDisposable
{
    private static readonly TimeSpan AcquireTimeout = TimeSpan.FromSeconds(3);
    private readonly Mutex _mutex;
    private readonly bool _held;

    private SessionLock(Mutex mutex, bool held) { _mutex = mutex; _held = held; }

    public static SessionLock? Acquire(string sessionId)
    {
        // Backslashes are replaced because the kernel mutex namespace treats them as separators
        // (for example "Global\"). ProjectKey is included so two projects with the same session id
        // don't contend.
        var safe = ("alrolio-cc-session-" + SessionStore.ProjectKey() + "-" + sessionId)
            .Replace('\\', '_').Replace('/', '_');
        try
        {
            var m = new Mutex(false, safe);
            var held = false;
            try
            {
                held = m.WaitOne(AcquireTimeout);
            }
            catch (AbandonedMutexException)
            {
                // WaitOne threw, yet ownership passed to this thread, so the mutex must still be
                // released on dispose.
                held = true; // prior holder died; treat as acquired (sequential recovery)
            }
            return new SessionLock(m, held);
        }
        catch
        {
            return null; // fail-open: no lock available, proceed anyway
        }
    }

    public void Dispose()
    {
        // Only an owner may release. ReleaseMutex from a non-owner throws, which is why it is
        // guarded by _held.
        try { if (_held) _mutex?.ReleaseMutex(); } catch { }
        _mutex?.Dispose();
    }
}
