/*
 * Maps a network host name to the AI service that owns it, using a case-insensitive index from
 * bare domain to service record. The index starts from the built-in list. It is replaced whole by
 * the machine catalog file whenever that file's write time changes and the file yields at least
 * one usable row. Each public lookup first calls ReloadIfChanged, so edits to the file take effect
 * without a restart. The lock guards only the swap of the index and the recorded write time.
 * Readers take a reference to the current dictionary and search it outside the lock, since a built
 * dictionary is never changed afterwards.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>A catalogued AI service: the vendor plus every domain it serves from.</summary>
public sealed record AiService(string Service, string[] Domains);

/// <summary>Result of matching a host against the catalog.</summary>
public sealed record DomainMatch(string Service, string Domain);

/// <summary>
/// The domain interest list. The built-in catalog below is the floor; the machine
/// catalog file, when present and non-empty, replaces it. Hot-reloads on the
/// catalog file's mtime.
/// </summary>
public sealed class DomainCatalog
{
    /// <summary>Built-in fallback. Keep domains lowercase and bare (no scheme).</summary>
    private static readonly AiService[] _services = new[]
    {
        new AiService("OpenAI", new[] { "openai.com", "api.openai.com", "chatgpt.com", "chat.openai.com", "oaistatic.com" }),
        new AiService("Anthropic", new[] { "anthropic.com", "api.anthropic.com", "claude.ai" }),
        new AiService("Google AI", new[] { "gemini.google.com", "generativelanguage.googleapis.com", "ai.google.dev", "makersuite.google.com", "aistudio.google.com" }),
        new AiService("Microsoft Copilot", new[] { "copilot.microsoft.com", "copilot.cloud.microsoft", "openai.azure.com" }),
        new AiService("GitHub Copilot", new[] { "api.githubcopilot.com", "copilot-proxy.githubusercontent.com", "githubcopilot.com" }),
        new AiService("Cursor", new[] { "cursor.sh", "cursor.com", "api2.cursor.sh", "api3.cursor.sh" }),
        new AiService("Perplexity", new[] { "perplexity.ai", "www.perplexity.ai", "api.perplexity.ai" }),
        new AiService("Mistral", new[] { "mistral.ai", "api.mistral.ai", "chat.mistral.ai" }),
        new AiService("Cohere", new[] { "cohere.ai", "cohere.com", "api.cohere.ai", "api.cohere.com" }),
        new AiService("xAI Grok", new[] { "x.ai", "api.x.ai", "grok.com" }),
        new AiService("Replicate", new[] { "replicate.com", "api.replicate.com" }),
        new AiService("Hugging Face", new[] { "huggingface.co", "api-inference.huggingface.co" }),
        new AiService("Together AI", new[] { "together.ai", "api.together.ai", "together.xyz" }),
        new AiService("Groq", new[] { "groq.com", "api.groq.com" }),
        new AiService("Fireworks", new[] { "fireworks.ai", "api.fireworks.ai" }),
        new AiService("DeepSeek", new[] { "deepseek.com", "api.deepseek.com", "chat.deepseek.com" }),
        new AiService("ElevenLabs", new[] { "elevenlabs.io", "api.elevenlabs.io" }),
        new AiService("Stability AI", new[] { "stability.ai", "api.stability.ai" }),
        new AiService("Runway", new[] { "runwayml.com", "api.runwayml.com" }),
        new AiService("LangSmith", new[] { "smith.langchain.com", "api.smith.langchain.com" }),
        new AiService("Notion AI", new[] { "notion.so", "www.notion.so" }),
        new AiService("Adobe Firefly", new[] { "firefly.adobe.com" }),
        new AiService("Alrolio (self)", new[] { "alrolio.dev", "api.alrolio.dev", "install.alrolio.dev" }),
    };

    /// <summary>
    /// Process-wide instance; because the constructor is private, every caller shares this one
    /// index.
    /// </summary>
    public static DomainCatalog Shared { get; } = new();

    private readonly object _lock = new();
    /// <summary>
    /// Replaced as a whole by ReloadIfChanged and never edited in place, so a reference taken under
    /// the lock stays consistent.
    /// </summary>
    private Dictionary<string, AiService> _index;
    /// <summary>
    /// Null until a file has loaded, so the first check always reads an existing file.
    /// </summary>
    private DateTime? _lastLoadedMtime;

    private DomainCatalog()
    {
        // Builds the built-in index first, so a missing or unreadable file still leaves a working
        // catalog.
        _index = BuildIndex(_services);
        ReloadIfChanged();
    }

    private static Dictionary<string, AiService> BuildIndex(IEnumerable<AiService> services)
    {
        // Keys are trimmed and lowercased, and the comparer also ignores case, so "API.OpenAI.com
        // " and "api.openai.com" land on one key.
        var d = new Dictionary<string, AiService>(StringComparer.OrdinalIgnoreCase);
        // A domain listed under two services maps to whichever service is processed last.
        foreach (var svc in services)
            foreach (var dom in svc.Domains)
                d[dom.Trim().ToLowerInvariant()] = svc;
        return d;
    }

    /// <summary>Reload the machine catalog if its mtime differs from the last load.</summary>
    public void ReloadIfChanged()
    {
        try
        {
            var path = PolicyPaths.MachineCatalogPath;
            // With no file present, the current index stays, including one loaded from an earlier
            // file.
            if (!File.Exists(path)) return;
            var mtime = File.GetLastWriteTimeUtc(path);
            lock (_lock)
            {
                // An unchanged write time skips the read and parse entirely.
                if (_lastLoadedMtime == mtime) return;
            }

            var json = File.ReadAllText(path);
            var wrapper = JsonSerializer.Deserialize<CatalogFile>(json);
            var entries = wrapper?.Entries;
            // An empty file leaves both the index and the recorded time untouched, so the file is
            // parsed again on the next call.
            if (entries is null or { Count: 0 }) return;

            // Rows each carry one domain; group by service so the index still
            // maps a domain back to its service name.
            var grouped = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in entries)
            {
                // Rows missing a service or a domain are dropped rather than failing the whole
                // load.
                if (string.IsNullOrWhiteSpace(e.ServiceName) || string.IsNullOrWhiteSpace(e.Domain))
                    continue;
                if (!grouped.TryGetValue(e.ServiceName, out var doms))
                {
                    doms = new List<string>();
                    grouped[e.ServiceName] = doms;
                }
                doms.Add(e.Domain);
            }
            // If every row was blank, the current index is kept.
            if (grouped.Count == 0) return;

            var services = grouped.Select(kv => new AiService(kv.Key, kv.Value.ToArray()));
            var fresh = BuildIndex(services);
            // The index and the write time are set together, so a concurrent check never pairs a
            // new time with the old index.
            lock (_lock)
            {
                _index = fresh;
                _lastLoadedMtime = mtime;
            }
        }
        catch
        {
            // Transient read/parse failure — keep the last-known index.
        }
    }

    /// <summary>The file's wire shape: an envelope around the catalog rows.</summary>
    private sealed record CatalogFile(
        [property: JsonPropertyName("entries")] List<CatalogEntry> Entries);

    private sealed record CatalogEntry(
        [property: JsonPropertyName("service_name")] string ServiceName,
        [property: JsonPropertyName("domain")] string Domain);

    /// <summary>Every catalog domain.</summary>
    public IReadOnlyCollection<string> AllDomains()
    {
        ReloadIfChanged();
        // Copies the keys under the lock, so the caller gets a snapshot unaffected by later
        // reloads.
        lock (_lock) return _index.Keys.ToArray();
    }

    /// <summary>Match the host or any suffix segment ("api.openai.com" → "openai.com").</summary>
    public DomainMatch? Match(string host)
    {
        if (string.IsNullOrEmpty(host)) return null;
        ReloadIfChanged();
        var lower = host.ToLowerInvariant();
        Dictionary<string, AiService> idx;
        // Takes the reference once; the searches below run on this snapshot without holding the
        // lock.
        lock (_lock) idx = _index;

        if (idx.TryGetValue(lower, out var svc))
            return new DomainMatch(svc.Service, lower);

        // Strips one leading label per pass and stops at the first hit. For example,
        // "eu.api.mistral.ai" misses exactly, then "api.mistral.ai" matches and returns Mistral
        // with that domain. "foo.bar" tries "bar", finds no further dot and returns null.
        var parts = lower;
        var dot = parts.IndexOf('.');
        while (dot >= 0)
        {
            parts = parts[(dot + 1)..];
            if (idx.TryGetValue(parts, out svc))
                return new DomainMatch(svc.Service, parts);
            dot = parts.IndexOf('.');
        }
        return null;
    }
}
