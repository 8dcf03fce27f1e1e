namespace Alrolio.NetworkMonitor.Capture;

/// <summary>The log the capture classes write to, kept apart from any one logging framework.</summary>
public interface ILog
{
    void Notice(string m);
    void Error(string m);
}
