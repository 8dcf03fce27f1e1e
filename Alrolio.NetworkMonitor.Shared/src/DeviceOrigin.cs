namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Fallback for a re-pointed origin: device-identity.json may carry an "origin", an api url other
/// than the one the device enrolled against, which <see cref="DeviceIdentity.Resolve"/> then gives
/// as the api url in force. Polls of it that fail five times in a row drop the re-point, so the
/// device falls back to its enrolment origin; a successful poll re-arms the count.
/// </summary>
public static class DeviceOrigin
{
    public const int MaxConsecutiveFailures = 5;
    private static readonly object Gate = new();
    private static int _failures;

    /// <summary>Counts one failed poll; true when this failure reverted to the enrolment origin.</summary>
    public static bool RecordFailure()
    {
        lock (Gate)
        {
            var s = DeviceIdentity.Load();
            // Without a re-point there is nothing to revert to.
            if (s is null || string.IsNullOrEmpty(s.Origin) || string.IsNullOrEmpty(s.ApiUrl)
                || string.Equals(s.Origin.TrimEnd('/'), s.ApiUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                _failures = 0;
                return false;
            }
            if (++_failures < MaxConsecutiveFailures) return false;
            _failures = 0;
            return DeviceIdentity.Save(s with { Origin = null });
        }
    }

    public static void RecordSuccess()
    {
        lock (Gate) _failures = 0;
    }
}
