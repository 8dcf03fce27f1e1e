using Alrolio.NetworkMonitor.Shared;

namespace Alrolio.Tests;

public sealed class QuicExtractorTests
{
    /// <summary>RFC 9001 appendix A.2: the sample client Initial, protected, for example.com.</summary>
    private static readonly byte[] ClientInitial = Convert.FromHexString(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "rfc9001-client-initial.hex")).Trim());

    [Fact]
    public void TheRfcSampleInitialGivesItsServerName()
    {
        Assert.Equal("example.com", QuicExtractor.ServerName(ClientInitial));
    }

    [Fact]
    public void AnythingButAnIntactClientInitialGivesNull()
    {
        var tampered = (byte[])ClientInitial.Clone();
        tampered[^1] ^= 1;                                // the AEAD tag no longer verifies
        Assert.Null(QuicExtractor.ServerName(tampered));
        var v2 = (byte[])ClientInitial.Clone();
        v2[4] = 2;                                        // another QUIC version
        Assert.Null(QuicExtractor.ServerName(v2));
        Assert.Null(QuicExtractor.ServerName(ClientInitial.AsSpan(0, 600)));
        Assert.Null(QuicExtractor.ServerName(new byte[] { 0x40, 1, 2, 3 }));
    }
}
