using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alrolio.Tests;

/// <summary>The built programs, run as their users run them, each with its own home folder.</summary>
internal static class Built
{
    private static string Meta(string key) => typeof(Built).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == key).Value!;

    public static string Output(string project, string file) =>
        Path.GetFullPath(Path.Combine(Meta("RepoRoot"), project, "bin", Meta("Configuration"), "net10.0", file));

    public static string NewHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "alrolio-test-" + Guid.NewGuid().ToString("N"));
        // Off Windows .NET names a special folder only once it exists.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        return home;
    }

    /// <summary>Points HOME (so the user config file) at a new home connected to <paramref name="apiUrl"/>
    /// until disposed; <paramref name="config"/> adds further config lines.</summary>
    public static IDisposable ConnectedHome(string apiUrl, string config = "")
    {
        var home = NewHome();
        Directory.CreateDirectory(Path.Combine(home, ".alrolio"));
        File.WriteAllText(Path.Combine(home, ".alrolio", "config"), $"[connect]\napi_url = {apiUrl}\napi_key = wax_sk_test\n{config}");
        var saved = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        return new Restore(() => Environment.SetEnvironmentVariable("HOME", saved));
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    public static (int Code, string Out, string Err) Run(string program, IEnumerable<string> args, string home,
        string? stdin = null, IDictionary<string, string>? env = null, string? cwd = null)
    {
        var psi = program.EndsWith(".dll") ? new ProcessStartInfo("dotnet") { ArgumentList = { program } } : new ProcessStartInfo(program);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.WorkingDirectory = cwd ?? home;
        foreach (var k in psi.Environment.Keys.Where(k => k.StartsWith("ALROLIO_") || k.StartsWith("CLAUDE_")).ToList())
            psi.Environment.Remove(k);
        psi.Environment["HOME"] = home;
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        if (stdin != null) p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }
}

/// <summary>The control-plane stand-in, started on a free loopback port with its own data folder.</summary>
public sealed class ControlPlane : IDisposable
{
    private readonly Process _process;
    public string Url { get; }
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "alrolio-cp-" + Guid.NewGuid().ToString("N"));

    public ControlPlane()
    {
        Directory.CreateDirectory(DataDir);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Built.Output("stubs/ControlPlane", "ControlPlane.dll"), "--urls", Url, "--data", DataDir },
            RedirectStandardOutput = true,
        })!;
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { http.GetAsync(Url + "/").Wait(); break; }
            catch { Thread.Sleep(100); }
        }
        Clear();
    }

    public void Write(string file, string json) => File.WriteAllText(Path.Combine(DataDir, file), json);

    public void Clear() => File.Delete(Path.Combine(DataDir, "requests.jsonl"));

    /// <summary>The requests received since the last <see cref="Clear"/>.</summary>
    public List<JsonObject> Requests()
    {
        var path = Path.Combine(DataDir, "requests.jsonl");
        return File.Exists(path) ? File.ReadAllLines(path).Select(l => (JsonObject)JsonNode.Parse(l)!).ToList() : [];
    }

    public List<string> Paths() => Requests().Select(r => (string)r["path"]!).ToList();

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
