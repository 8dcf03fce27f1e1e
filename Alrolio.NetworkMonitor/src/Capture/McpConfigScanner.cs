using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.NetworkMonitor.Capture;

// MCP server inventory. Reads the configured (never the running) MCP servers on this box
// across AI coding tools + chat clients and posts them to /endpoint/mcp-servers/,
// authenticated by the per-device key. Only the server name, transport, command / args,
// url and config path are read; a server's env / headers are never read or posted.
[SupportedOSPlatform("windows")]
public static class McpConfigScanner
{
    /// <summary>
    /// Property names are lower_snake_case because System.Text.Json serialises them as written;
    /// renaming one changes the posted field name.
    /// </summary>
    private sealed class Server
    {
        public string source_app { get; set; } = "";
        public string scope { get; set; } = "user";
        public string server_name { get; set; } = "";
        public string transport { get; set; } = "stdio";
        public string command { get; set; } = "";
        public List<string> args { get; set; } = new();
        public string url { get; set; } = "";
        public string config_path { get; set; } = "";
    }

    private const string IngestPath = "/api/alrolio/v1/endpoint/mcp-servers/";

    /// <summary>
    /// Returns an empty list, never null, when no profiles exist; the result is boxed to object so
    /// PostAsync can serialise it without exposing the private Server type.
    /// </summary>
    public static IReadOnlyList<object> Scan(ILog log)
    {
        var servers = new List<Server>();
        var profiles = UserProfiles.Enumerate();
        if (profiles.Count == 0)
        {
            log.Notice("mcp-scan: no user profiles found — nothing to scan");
            return Array.Empty<object>();
        }
        foreach (var profile in profiles)
        {
            servers.AddRange(ScanClaudeCode(profile));
            servers.AddRange(ScanJsonConfig(Path.Combine(profile, ".cursor", "mcp.json"), "cursor"));
            servers.AddRange(ScanJsonConfig(Path.Combine(profile, ".copilot", "mcp.json"), "copilot"));
            servers.AddRange(ScanJsonConfig(
                Path.Combine(UserProfiles.AppData(profile), "Claude", "claude_desktop_config.json"),
                "claude-desktop"));
            servers.AddRange(ScanCodex(profile));

            // AI coding tools
            var appData = UserProfiles.AppData(profile);
            servers.AddRange(ScanJsonConfig(Path.Combine(profile, ".codeium", "windsurf", "mcp_config.json"), "windsurf"));
            servers.AddRange(ScanJsonConfig(Path.Combine(profile, ".gemini", "settings.json"), "gemini-cli"));
            servers.AddRange(ScanJsonConfig(Path.Combine(profile, ".aws", "amazonq", "mcp.json"), "amazon-q"));
            servers.AddRange(ScanJsonConfig(Path.Combine(profile, ".kiro", "settings", "mcp.json"), "kiro"));
            servers.AddRange(ScanJsonConfig(Path.Combine(profile, ".junie", "mcp", "mcp.json"), "junie"));
            servers.AddRange(ScanJsonConfig(Path.Combine(profile, ".lmstudio", "mcp.json"), "lm-studio"));
            servers.AddRange(ScanJsonConfig(Path.Combine(appData, "Jan", "data", "mcp_config.json"), "jan"));

            // VS Code-fork agent extensions (extension globalStorage)
            string codeVendor = appData;
            servers.AddRange(ScanJsonConfig(Path.Combine(codeVendor, "Code", "User", "globalStorage",
                "saoudrizwan.claude-dev", "settings", "cline_mcp_settings.json"), "cline"));
            servers.AddRange(ScanJsonConfig(Path.Combine(codeVendor, "Code", "User", "globalStorage",
                "rooveterinaryinc.roo-cline", "settings", "mcp_settings.json"), "roo-code"));
            servers.AddRange(ScanJsonConfig(Path.Combine(codeVendor, "Code", "User", "globalStorage",
                "kilocode.kilo-code", "settings", "mcp_settings.json"), "kilo-code"));
        }
        // Dedupe identical (source_app, server_name) pairs: multiple user profiles each have
        // their own config, and multiple project .mcp.json files can mint the same
        // project-local server name. The wire contract has one row per name.
        var deduped = Dedupe(servers, log);

        log.Notice($"mcp-scan: {deduped.Count} configured MCP server(s) across {profiles.Count} profile(s)");
        return deduped.Cast<object>().ToList();
    }

    /// Dedupe by (source_app, server_name): first config_path wins, but a "user"-scope entry
    /// displaces a non-user-scope one.
    private static List<Server> Dedupe(List<Server> servers, ILog log)
    {
        // Keyed on the (source_app, server_name) tuple with ordinal string equality, so names
        // differing only in case stay separate rows.
        var byName = new Dictionary<(string, string), Server>();
        var dupes = 0;
        foreach (var s in servers)
        {
            var key = (s.source_app, s.server_name);
            if (!byName.TryGetValue(key, out var existing))
            {
                byName[key] = s;
                continue;
            }
            dupes++;
            // Only a non-user entry is ever replaced; among equal scopes the earliest one seen
            // keeps the row, so profile enumeration order decides the config_path.
            if (existing.scope != "user" && s.scope == "user")
            {
                byName[key] = s; // user scope wins the row
            }
        }
        if (dupes > 0)
        {
            log.Notice($"mcp-scan: {dupes} duplicate (source_app, server_name) entries collapsed " +
                       "— the wire contract has one row per pair, so multi-user/multi-scope configs merge");
        }
        return byName.Values.ToList();
    }

    // The Claude Code config surface: user-scoped (.claude.json `mcpServers` at root) +
    // every project (`projects.<abs path>.mcpServers`).
    private static List<Server> ScanClaudeCode(string profile)
    {
        var path = Path.Combine(profile, ".claude.json");
        var root = ReadJson(path);
        if (root is null) return new List<Server>();

        // User-scope servers are added before project ones, so on a name clash within this file
        // the user entry already holds the row.
        var outp = new List<Server>();
        if (root.Value.TryGetProperty("mcpServers", out var top))
            outp.AddRange(ParseServerMap(top, "claude-code", "user", path));

        if (root.Value.TryGetProperty("projects", out var projects) &&
            projects.ValueKind == JsonValueKind.Object)
        {
            foreach (var proj in projects.EnumerateObject())
            {
                if (proj.Value.ValueKind != JsonValueKind.Object) continue;
                if (proj.Value.TryGetProperty("mcpServers", out var pm))
                    outp.AddRange(ParseServerMap(pm, "claude-code", "project", path));
            }
        }
        return outp;
    }

    // JSON config whose top-level `mcpServers` object is a `name → spec` map; scope is
    // always user since these are profile-local.
    private static List<Server> ScanJsonConfig(string path, string sourceApp)
    {
        var root = ReadJson(path);
        if (root is null || !root.Value.TryGetProperty("mcpServers", out var map))
            return new List<Server>();
        return ParseServerMap(map, sourceApp, "user", path);
    }

    // Codex stores MCP servers in `~/.codex/config.toml` under `[mcp_servers.<name>]`
    // tables with `command` / `args` / `url`:
    //   [mcp_servers.playwright]
    //   command = "npx"
    //   args = ["@playwright/mcp@latest"]
    //
    // Hand-rolled for the narrow shape (`mcp_servers.<name>` tables) rather than pulling
    // a TOML dependency. Quoted table names (`[mcp_servers."name"]`) are handled too.
    private static List<Server> ScanCodex(string profile)
    {
        var path = Path.Combine(profile, ".codex", "config.toml");
        string body;
        // A missing or unreadable file yields no servers rather than failing the whole scan.
        try { body = File.ReadAllText(path); }
        catch { return new List<Server>(); }

        var outp = new List<Server>();
        Server? current = null;

        // Flush drops a table whose name came out empty, and always resets current so keys after a
        // non-MCP table are ignored.
        void Flush()
        {
            if (current is not null && !string.IsNullOrEmpty(current.server_name))
                outp.Add(current);
            current = null;
        }

        foreach (var raw in body.Split('\n'))
        {
            var line = raw.Trim();
            // Lines are trimmed first, so an indented comment or table header is still recognised.
            if (line.StartsWith('#')) continue;
            if (line.StartsWith('['))
            {
                Flush();
                // Trim removes every bracket at both ends, so an array-of-tables header like
                // [[mcp_servers.x]] also parses as server "x".
                var table = line.Trim('[', ']');
                if (table.StartsWith("mcp_servers.", StringComparison.Ordinal))
                {
                    // Example: [mcp_servers."playwright"] gives table mcp_servers."playwright" and
                    // name playwright.
                    var rest = table["mcp_servers.".Length..];
                    var name = rest.Trim('"', '\'');
                    // More name past the server's own, as in [mcp_servers.playwright.env], makes a
                    // sub-table of that server, not a server; its keys are skipped.
                    var quoted = rest.StartsWith('"') || rest.StartsWith('\'');
                    if (quoted ? name.Contains(rest[0]) : name.Contains('.')) name = "";
                    if (name.Length > 0)
                        current = new Server { source_app = "codex", scope = "user", server_name = name,
                                               transport = "stdio", config_path = path };
                }
                continue;
            }
            // Key/value lines before the first MCP table, or under any other table, are skipped.
            if (current is null) continue;

            var eq = line.IndexOf('=');
            if (eq < 0) continue;
            var key = line[..eq].Trim();
            var val = line[(eq + 1)..].Trim();
            switch (key)
            {
                case "command": current.command = Unquote(val); break;
                case "args":    current.args = ParseTomlArray(val); break;
                // A url key always switches transport to http, regardless of whether a command was
                // also set.
                case "url":     current.url = Unquote(val); current.transport = "http"; break;
            }
        }
        Flush();
        return outp;
    }

    private static List<Server> ParseServerMap(JsonElement map, string sourceApp, string scope, string configPath)
    {
        var outp = new List<Server>();
        if (map.ValueKind != JsonValueKind.Object) return outp;

        foreach (var prop in map.EnumerateObject())
        {
            // Entries with an empty name or a non-object spec are skipped silently rather than
            // posted half-filled.
            if (prop.Name.Length == 0) continue;
            if (prop.Value.ValueKind != JsonValueKind.Object) continue;

            var command = Str(prop.Value, "command");
            var url = Str(prop.Value, "url");
            // `type`/`transport` states the transport explicitly; otherwise infer it —
            // `url` set ⇒ a remote http server, else stdio.
            var typeVal = Str(prop.Value, "type");
            if (typeVal.Length == 0) typeVal = Str(prop.Value, "transport");
            if (typeVal.Length == 0) typeVal = url.Length == 0 ? "stdio" : "http";

            var args = new List<string>();
            if (prop.Value.TryGetProperty("args", out var argsEl) && argsEl.ValueKind == JsonValueKind.Array)
                foreach (var a in argsEl.EnumerateArray())
                    if (a.ValueKind == JsonValueKind.String) args.Add(a.GetString() ?? "");

            outp.Add(new Server
            {
                source_app = sourceApp,
                scope = scope,
                server_name = prop.Name,
                transport = typeVal,
                command = command,
                args = args,
                url = url,
                config_path = configPath,
            });
        }
        return outp;
    }

    /// <summary>
    /// Returns "" for a missing key or a non-string value, so callers only test Length.
    /// </summary>
    private static string Str(JsonElement obj, string key) =>
        obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static JsonElement? ReadJson(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            // The element is cloned because the JsonDocument is disposed on return; a non-object
            // root is treated like an unreadable file.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch { return null; }
    }

    // Unwrap a (possibly quoted) TOML string scalar — strips a trailing comment from an
    // unquoted value first, then any quote characters at either end.
    private static string Unquote(string s)
    {
        var v = s;
        // A '#' is only taken as a comment when the value is unquoted, so a quoted "a#b" stays
        // intact; after a quoted value, anything past its closing quote is dropped.
        if (!v.StartsWith('"'))
        {
            var hash = v.IndexOf('#');
            if (hash >= 0) v = v[..hash].Trim();
        }
        else
        {
            var close = v.IndexOf('"', 1);
            if (close > 0) v = v[..(close + 1)];
        }
        return v.Trim('"', '\'');
    }

    // Parse an inline TOML array (`["a", "b"]`) into its string elements.
    private static List<string> ParseTomlArray(string s)
    {
        var open = s.IndexOf('[');
        var close = s.LastIndexOf(']');
        if (open < 0 || close < 0 || open >= close) return new List<string>();
        // Splitting on ',' does not respect quotes, so an element containing a comma splits into
        // two; empty elements, e.g. from a trailing comma, are dropped.
        return s[(open + 1)..close].Split(',').Select(x => Unquote(x.Trim())).Where(x => x.Length > 0).ToList();
    }

    public static async Task PostAsync(string apiUrl, string apiKey, IReadOnlyList<object> servers,
                                       ILog log, CancellationToken ct = default)
    {
        // A non-success status throws with the response body included; a timeout after 20 s
        // surfaces as a cancellation exception from SendAsync.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var body = new
        {
            hardware_uuid = HardwareIdentity.ReadOrUnknown(),
            hostname = Environment.MachineName,
            platform = "Windows",
            platform_version = Environment.OSVersion.Version.ToString(),
            servers,
        };
        using var msg = new HttpRequestMessage(HttpMethod.Post, apiUrl.TrimEnd('/') + IngestPath)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // The per-device key goes in a header, never in the JSON body.
        msg.Headers.Add("X-Wax-Key", apiKey);
        using var resp = await http.SendAsync(msg, ct);
        var txt = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"mcp-servers POST failed: HTTP {(int)resp.StatusCode} body={txt}");
        log.Notice($"mcp-scan: posted {servers.Count} server(s) -> {txt}");
    }
}
