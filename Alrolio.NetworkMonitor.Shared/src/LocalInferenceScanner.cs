using System.Text.Json;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Detects local LLM inference servers on the workstation's loopback (Ollama,
/// LM Studio, llama.cpp, vLLM, text-generation-webui, Jan, GPT4All, KoboldCpp,
/// Msty, OpenLLM, Xinference) and reports which models are runnable - and which
/// are loaded.
///
/// Every probe is a loopback HTTP GET to a known-shape path - never a write,
/// never a payload - throttled so it costs nothing, and it only *detects*.
/// </summary>
public static class LocalInferenceScanner
{
    public sealed record Server(string Kind,
                                int Port,
                                int ModelCount,
                                IReadOnlyList<string> Models,
                                IReadOnlyList<string>? Loaded);

    private sealed record Probe(int Port, string Kind, string Path);

    private static readonly Probe[] Probes =
    {
        new(11434, "ollama",               "/api/tags"),   // Ollama
        new(1234,  "lm_studio",            "/v1/models"),  // LM Studio
        new(8080,  "llama_cpp",            "/v1/models"),  // llama.cpp server
        new(8000,  "vllm",                 "/v1/models"),  // vLLM
        new(5000,  "text_generation_webui","/v1/models"),  // text-generation-webui
        new(1337,  "jan",                  "/v1/models"),  // Jan
        new(4891,  "gpt4all",              "/v1/models"),  // GPT4All
        new(5001,  "koboldcpp",            "/v1/models"),  // KoboldCpp
        new(10000, "msty",                 "/v1/models"),  // Msty
        new(3000,  "openllm",              "/v1/models"),  // OpenLLM
        new(9997,  "xinference",           "/v1/models"),  // Xinference
    };

    private static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// One shared client for every probe; its 2-second timeout bounds each request including a port
    /// that accepts but never answers.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    private static DateTime _lastScan = DateTime.MinValue;
    private static IReadOnlyList<Server> _cached = Array.Empty<Server>();

    /// <summary>Local inference servers and what they have loaded. Throttled: a
    /// call within <see cref="MinInterval"/> of the last returns the cached list,
    /// so the scan never probes more than once per interval.</summary>
    public static IReadOnlyList<Server> Scan(DateTime utcNow)
    {
        // The first call always scans, since _lastScan starts at DateTime.MinValue. The stamp is
        // set before probing, so a scan that finds nothing still holds the next one off for the
        // full interval; with a clock that goes backwards the difference is negative and the cache
        // is returned.
        if (utcNow - _lastScan < MinInterval) return _cached;
        _lastScan = utcNow;

        var found = new List<Server>();
        // Probes run one after another, each bounded by the 2-second client timeout, so a full
        // pass over the eleven ports can take up to about 22 seconds, plus one more request for
        // Ollama's /api/ps.
        foreach (var probe in Probes)
        {
            var body = Get(probe.Port, probe.Path);
            if (body is null) continue;
            var models = ModelNames(body);
            if (models is null) continue;

            // Ollama reports which models are resident - a loaded model keeps
            // its memory reserved, so the loaded set is the realised footprint.
            IReadOnlyList<string>? loaded = null;
            if (probe.Kind == "ollama")
            {
                // A failed or unparseable /api/ps leaves Loaded null, which keeps "unknown" apart
                // from an empty list meaning nothing resident.
                var ps = Get(probe.Port, "/api/ps");
                var loadedNow = ps is null ? null : ModelNames(ps);
                loaded = loadedNow?.Take(25).ToList();
            }

            // ModelCount keeps the full total while Models is capped at 25 names, e.g. 40 pulled
            // models report ModelCount 40 with 25 names.
            found.Add(new Server(probe.Kind, probe.Port, models.Count,
                models.Take(25).ToList(), loaded));
        }

        // Assigned only after every probe finishes, so the cache never holds a partial scan.
        _cached = found;
        return found;
    }

    /// <summary>GET a loopback path and return the body, or null on any failure -
    /// a closed port, a timeout, anything that isn't a successful response.</summary>
    private static byte[]? Get(int port, string path)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}{path}");
            using var resp = Http.Send(req, HttpCompletionOption.ResponseContentRead);
            if (!resp.IsSuccessStatusCode) return null;
            using var stream = resp.Content.ReadAsStream();
            using var mem = new MemoryStream();
            stream.CopyTo(mem);
            return mem.ToArray();
        }
        catch { return null; }
    }

    /// <summary>The model ids in a server's list body, or null when the body
    /// isn't a model list - which is what tells a model server from anything
    /// else listening on the port. A server that answers with no models (Ollama
    /// with nothing pulled) is still a server, so an empty list that is *asked
    /// for* is a server with none, not a miss.</summary>
    public static List<string>? ModelNames(ReadOnlySpan<byte> body)
    {
        try
        {
            // Malformed or empty bodies throw here and fall to the catch, returning null.
            using var doc = JsonDocument.Parse(body.ToArray());
            var root = doc.RootElement;
            // Only a JSON object can carry either list shape; arrays, strings and numbers are
            // rejected here.
            if (root.ValueKind != JsonValueKind.Object) return null;

            // Ollama: { "models": [ { "name": "..." } ] }
            if (root.TryGetProperty("models", out var models) &&
                models.ValueKind == JsonValueKind.Array)
            {
                var list = new List<string>();
                foreach (var m in models.EnumerateArray())
                {
                    if (m.ValueKind != JsonValueKind.Object) continue;
                    // Some Ollama bodies name the entry under "model" rather than "name", so both
                    // keys are tried; entries with neither are dropped rather than failing the
                    // whole list.
                    var name = Str(m, "name") ?? Str(m, "model");
                    if (name is not null) list.Add(name);
                }
                return list;
            }

            // OpenAI-compatible: { "object": "list", "data": [ { "id": "..." } ] }.
            // Most of this family (llama.cpp, vLLM, LM Studio, ...) omits the
            // "object" envelope field, so its shape - a "data" array of objects
            // carrying an "id" - is the marker instead. Requiring "object": "list"
            // would read all of those as "not a model list" and report no server.
            if (root.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Array)
            {
                // An explicit "object": "list" envelope makes an empty "data" array count as a
                // server with no models; without it an empty result is treated as not a model
                // list.
                var envelopeList = root.TryGetProperty("object", out var obj) &&
                                   obj.ValueKind == JsonValueKind.String &&
                                   obj.GetString() == "list";
                var list = new List<string>();
                foreach (var m in data.EnumerateArray())
                {
                    if (m.ValueKind != JsonValueKind.Object) continue;
                    var id = Str(m, "id");
                    if (id is not null) list.Add(id);
                }
                // An envelope-less list read with no ids is just some other JSON
                // that happens to carry a "data" array; without the envelope
                // marker and without ids there is nothing to call a model list.
                return envelopeList || list.Count > 0 ? list : null;
            }

            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null for a missing key or a non-string value, so numeric or nested ids are skipped.
    /// </summary>
    private static string? Str(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
