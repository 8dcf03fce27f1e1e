/*
 * Holds a nullable AlrolioCA reference whose every get and set runs under one private lock object.
 */
using System.Runtime.Versioning;

namespace Alrolio.NetworkMonitor.Capture;

[SupportedOSPlatform("windows")]
public sealed class CaptureState
{
    private readonly object _lock = new();
    private AlrolioCA? _ca;

    public AlrolioCA? Ca
    {
        get { lock (_lock) return _ca; }
        set { lock (_lock) _ca = value; }
    }
}
