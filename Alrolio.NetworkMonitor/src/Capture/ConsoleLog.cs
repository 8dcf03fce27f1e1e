namespace Alrolio.NetworkMonitor.Capture;

public sealed class ConsoleLog : ILog
{
    private readonly string _category;
    public ConsoleLog(string category) { _category = category; }
    public void Notice(string m) => Write("NOTE", m, ConsoleColor.Gray);
    public void Error(string m)  => Write("ERR ", m, ConsoleColor.Red);
    private void Write(string level, string m, ConsoleColor color)
    {
        var prev = Console.ForegroundColor;
        // The colour is restored in finally so a failed write never leaves later console output in
        // this level's colour.
        try { Console.ForegroundColor = color; Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] [{_category}] {m}"); }
        finally { Console.ForegroundColor = prev; }
    }
}
