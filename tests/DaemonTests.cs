using System.Diagnostics;
using System.Text.Json;
using Alrolio.NetworkMonitor.Shared;
using Alrolio.PolicyDaemon;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alrolio.Tests;

[Collection("machine")]
public sealed class DaemonTests(ControlPlane cp) : IClassFixture<ControlPlane>, IDisposable
{
    private readonly string _home = Built.NewHome();
    private readonly string? _savedHome = Environment.GetEnvironmentVariable("HOME");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _savedHome);
        foreach (var f in new[] { PolicyPaths.MachinePolicyPath, PolicyPaths.MachinePolicyEtagPath, PolicyPaths.MachineEffectiveGuardPath,
                     BrowserHostGrant.GrantPath, QuarantineState.StatePath, DeviceIdentity.FilePath })
            File.Delete(f);
    }

    /// <summary>One start of the worker, as the host starts it, until its first poll has fetched the bundle.</summary>
    private void PollOnce()
    {
        Directory.CreateDirectory(Path.Combine(_home, ".alrolio"));
        File.WriteAllText(Path.Combine(_home, ".alrolio", "config"), $"[connect]\napi_url = {cp.Url}\napi_key = wax_sk_daemon\n");
        Environment.SetEnvironmentVariable("HOME", _home);
        cp.Clear();
        using var worker = new PolicyDaemonWorker(NullLogger<PolicyDaemonWorker>.Instance);
        worker.StartAsync(CancellationToken.None).Wait();
        var sw = Stopwatch.StartNew();
        while (!cp.Paths().Any(p => p.StartsWith("/api/alrolio/v1/guard/effective/")) && sw.Elapsed < TimeSpan.FromSeconds(20))
            Thread.Sleep(50);
        // The reconcile steps run after the fetch; the stop waits for the poll to end.
        Thread.Sleep(500);
        worker.StopAsync(CancellationToken.None).Wait();
    }

    [Fact]
    public void MachinePolicyIsWrittenWithItsEtagAndA304ChangesNothing()
    {
        Directory.CreateDirectory(PolicyPaths.MachinePolicyDir);
        cp.Write("machine-policy.json", """{"block_processes":["zzqbot"]}""");
        // A policy that can't be written keeps no etag, so the next poll fetches it whole.
        File.Delete(PolicyPaths.MachinePolicyEtagPath);
        Directory.CreateDirectory(PolicyPaths.MachinePolicyPath);
        PollOnce();
        Directory.Delete(PolicyPaths.MachinePolicyPath);
        Assert.False(File.Exists(PolicyPaths.MachinePolicyEtagPath));
        PollOnce();
        var written = File.ReadAllText(PolicyPaths.MachinePolicyPath);
        Assert.Contains("\"block_processes\":[\"zzqbot\"]", written);
        var etag = JsonDocument.Parse(File.ReadAllText(PolicyPaths.MachinePolicyEtagPath)).RootElement.GetProperty("etag").GetString();
        Assert.Contains(etag!, written);
        Assert.Equal("wax_sk_daemon", (string)cp.Requests()[0]["key"]!);

        File.WriteAllText(PolicyPaths.MachinePolicyPath, "{\"local\":true}");
        PollOnce();
        Assert.Equal($"\"{etag}\"", (string)cp.Requests()[0]["if_none_match"]!);
        Assert.Equal("{\"local\":true}", File.ReadAllText(PolicyPaths.MachinePolicyPath));
    }

    [Fact]
    public void EffectiveBundleIsWrittenAndItsBrowserGrantReconciled()
    {
        Directory.CreateDirectory(PolicyPaths.MachinePolicyDir);
        var bundle = """{"effective":{"browser_extra_hosts":["Chat.Example.COM"," api.example.ai ","chat.example.com"]}}""";
        cp.Write("guard-effective.json", bundle);
        PollOnce();
        Assert.Equal(bundle, File.ReadAllText(PolicyPaths.MachineEffectiveGuardPath));
        Assert.Equal("""{"hosts":["api.example.ai","chat.example.com"]}""", File.ReadAllText(BrowserHostGrant.GrantPath));

        var logged = new List<string>();
        BrowserHostGrant.ApplyFromEffective(bundle, logged.Add);
        Assert.Empty(logged);
        BrowserHostGrant.ApplyFromEffective("""{"browser_extra_hosts":["chat.example.com"]}""", logged.Add);
        Assert.Contains("removed [api.example.ai]", Assert.Single(logged));
    }

    /// <summary>A copy of a harmless program under a name nothing else on the machine has.</summary>
    private static Process Offender(out string name)
    {
        name = "alq" + Guid.NewGuid().ToString("N")[..8];
        var exe = Path.Combine(Path.GetTempPath(), name);
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return Process.Start(exe, "300");
    }

    [Fact]
    public void TheLatchEngagesOnceKillingItsOffendersAndReleases()
    {
        Directory.CreateDirectory(PolicyPaths.MachinePolicyDir);
        var quarantine = new QuarantineExecutor(NullLogger.Instance, new HttpClient());
        using var offender = Offender(out var name);

        quarantine.ApplyLatch(JsonDocument.Parse("""{"effective":{"quarantine":{"active":true,"process_names":["NAME"," "],"reason":"r"}}}""".Replace("NAME", name)).RootElement);
        Assert.True(offender.WaitForExit(5000));
        Assert.True(QuarantineState.ReadUncached().Active);
        Assert.Equal([name], QuarantineState.ReadUncached().Processes);
        Assert.Equal([name], QuarantineState.ProcessNames());

        // The same latch again writes nothing and kills nothing.
        using var relaunched = Offender(out var _);
        var stamp = File.GetLastWriteTimeUtc(QuarantineState.StatePath);
        Thread.Sleep(20);
        quarantine.ApplyLatch(JsonDocument.Parse("""{"quarantine":{"active":true,"process_names":["NAME"]}}""".Replace("NAME", name)).RootElement);
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(QuarantineState.StatePath));
        relaunched.Kill();

        // "active" must be JSON true; anything else releases.
        quarantine.ApplyLatch(JsonDocument.Parse("""{"quarantine":{"active":"true"}}""").RootElement);
        Assert.False(QuarantineState.ReadUncached().Active);
        Assert.Empty(QuarantineState.ProcessNames());

        // No names falls back to the default offender.
        quarantine.ApplyLatch(JsonDocument.Parse("""{"quarantine":{"active":true}}""").RootElement);
        Assert.Equal(["claude"], QuarantineState.ReadUncached().Processes);
    }

    [Fact]
    public void QueuedQuarantineCommandsAreEngagedAndAcked()
    {
        Directory.CreateDirectory(PolicyPaths.MachinePolicyDir);
        using var offender = Offender(out var name);
        cp.Write("commands.json", $$"""
            {"commands":[{"id":"c1","device":"dev-1","command":"quarantine_device","args":{"process_name":"{{name}}"},"reason":"lost laptop"},
                         {"id":"c2","device":"dev-1","command":"wipe"},
                         {"id":"c3","device":"dev-2","command":"quarantine_device"}]}
            """);
        cp.Clear();
        new QuarantineExecutor(NullLogger.Instance, new HttpClient())
            .PollCommandsAsync(cp.Url, "wax_sk_daemon", "dev-1", CancellationToken.None).Wait();

        Assert.True(offender.WaitForExit(5000));
        Assert.Equal([name], QuarantineState.ReadUncached().Processes);
        var ack = cp.Requests().Single(r => (string)r["method"]! == "PATCH")["body"]!;
        Assert.Equal(("c1", "done"), ((string)ack["id"]!, (string)ack["status"]!));
        var left = File.ReadAllText(Path.Combine(cp.DataDir, "commands.json"));
        Assert.DoesNotContain("\"c1\"", left);
        Assert.Contains("\"c2\"", left);
    }

    [Fact]
    public void ARepointedOriginRevertsAfterFiveFailuresInARow()
    {
        Directory.CreateDirectory(PolicyPaths.MachinePolicyDir);
        DeviceIdentity.Write("tok", "acme", "https://enrolled.example");
        Assert.False(DeviceOrigin.RecordFailure());

        DeviceIdentity.Save(DeviceIdentity.Load()! with { Origin = "https://repointed.example" });
        Assert.Equal("https://repointed.example", DeviceIdentity.Resolve("claude")!.ApiUrl);
        for (var i = 0; i < 4; i++) Assert.False(DeviceOrigin.RecordFailure());
        DeviceOrigin.RecordSuccess();
        for (var i = 0; i < 4; i++) Assert.False(DeviceOrigin.RecordFailure());
        Assert.True(DeviceOrigin.RecordFailure());
        Assert.Equal("https://enrolled.example", DeviceIdentity.Resolve("claude")!.ApiUrl);
    }
}
