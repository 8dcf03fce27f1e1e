/*
 * Holds the UTC time of the last Beat, which is null before any beat or after Clear.
 */
namespace Alrolio.NetworkMonitor.Capture;

internal static class CaptureHeartbeat
{
    public static DateTime? LastBeat { get; private set; }

    public static void Beat() => LastBeat = DateTime.UtcNow;

    public static void Clear() => LastBeat = null;
}
