using Alrolio.NetworkMonitor.Shared;
using Microsoft.Extensions.Logging;

namespace Alrolio.Tests;

/// <summary>Tests that write the machine policy folder share one collection, so they run one at a time.</summary>
[CollectionDefinition("machine")]
public sealed class MachineCollection;

[Collection("machine")]
public sealed class SharedTests : IDisposable
{
    public SharedTests() => Directory.CreateDirectory(PolicyPaths.MachinePolicyDir);

    public void Dispose()
    {
        File.Delete(DeviceIdentity.FilePath);
        if (Directory.Exists(BrowserFamily.MarkerDir)) Directory.Delete(BrowserFamily.MarkerDir, true);
        if (Directory.Exists(BrowserFamily.LegacyMarkerDir)) Directory.Delete(BrowserFamily.LegacyMarkerDir, true);
    }

    [Fact]
    public void WriteProtectedReplacesTheFileWhole()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "policy.json");
        Assert.True(PolicyDirSecurity.WriteProtected(path, "{\"long\":\"" + new string('x', 500) + "\"}", null));
        Assert.True(PolicyDirSecurity.WriteProtected(path, "{}"u8.ToArray(), null));
        Assert.Equal("{}", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void DeviceIdentityIsReadBackAsTheEnrollment()
    {
        File.Delete(DeviceIdentity.FilePath);
        Assert.Null(DeviceIdentity.ReadEnrolled());
        Assert.Null(DeviceIdentity.Resolve("claude"));

        Assert.True(DeviceIdentity.Write("dev-token", "Acme", "http://127.0.0.1:9"));
        Assert.Equal(("Acme", "http://127.0.0.1:9"), DeviceIdentity.ReadEnrolled());
        var id = DeviceIdentity.Resolve("Claude");
        Assert.Equal(new DeviceIdentity.Resolved("http://127.0.0.1:9", "dev-token", "acme-claude"), id);
    }

    [Fact]
    public void BrowserMarkersGiveTheNewestSightingPerFamily()
    {
        Directory.CreateDirectory(BrowserFamily.MarkerDir);
        Directory.CreateDirectory(BrowserFamily.LegacyMarkerDir);
        var old = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var recent = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        File.WriteAllText(Path.Combine(BrowserFamily.LegacyMarkerDir, "chrome.json"), "");
        File.SetLastWriteTimeUtc(Path.Combine(BrowserFamily.LegacyMarkerDir, "chrome.json"), old);
        File.WriteAllText(Path.Combine(BrowserFamily.MarkerDir, "chrome.json"), "");
        File.SetLastWriteTimeUtc(Path.Combine(BrowserFamily.MarkerDir, "chrome.json"), recent);
        File.WriteAllText(Path.Combine(BrowserFamily.LegacyMarkerDir, "edge"), "");
        File.SetLastWriteTimeUtc(Path.Combine(BrowserFamily.LegacyMarkerDir, "edge"), old);

        var seen = BrowserFamily.LastSeenByFamily();
        Assert.Equal(recent.ToString("o"), seen["chrome"]);
        Assert.Equal(old.ToString("o"), seen["edge"]);
    }

    [Fact]
    public void FileLoggerRotatesToOneOlderFile()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "service.log");
        using var provider = new RotatingFileLoggerProvider(path, maxBytes: 200, minimum: LogLevel.Information);
        var log = provider.CreateLogger("test");
        log.LogDebug("below the floor");
        for (var i = 0; i < 10; i++) log.LogInformation("line {N} {Pad}", i, new string('x', 40));

        Assert.True(new FileInfo(path).Length < 200 + 120);
        Assert.Contains("line 9", File.ReadAllText(path));
        Assert.True(File.Exists(path + ".1"));
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(path)!).Length);
        Assert.DoesNotContain("below the floor", File.ReadAllText(path) + File.ReadAllText(path + ".1"));
    }
}
