using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Alrolio.NetworkMonitor.Capture;

/// <summary>
/// The capture CA: the device intermediate the control plane issued at enrollment (with the device
/// key) and its tenant root, or, until the device is enrolled, a self-signed CA of its own.
/// </summary>
public sealed record AlrolioCA(X509Certificate2 Certificate, X509Certificate2? Root, bool IsEnrolled)
{
    public static AlrolioCA SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=Alrolio Capture CA (self-signed)", key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        return new AlrolioCA(req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)), null, false);
    }
}
