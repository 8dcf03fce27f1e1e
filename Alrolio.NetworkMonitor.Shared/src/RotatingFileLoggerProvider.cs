using Microsoft.Extensions.Logging;

namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Appends log lines to one file and rotates it once it reaches <c>maxBytes</c>: the full file is
/// renamed to "&lt;path&gt;.1" (replacing the previous one), so the disk holds at most the current
/// file plus one rotated.
/// </summary>
public sealed class RotatingFileLoggerProvider : ILoggerProvider
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly LogLevel _minimum;
    private readonly object _lock = new();

    public RotatingFileLoggerProvider(string path, long maxBytes, LogLevel minimum)
    {
        _path = path;
        _maxBytes = maxBytes;
        _minimum = minimum;
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Append(string line)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                if (File.Exists(_path) && new FileInfo(_path).Length >= _maxBytes)
                    File.Move(_path, _path + ".1", overwrite: true);
                File.AppendAllText(_path, line);
            }
            catch
            {
                // A logging fault never fails the caller.
            }
        }
    }

    private sealed class FileLogger(RotatingFileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= owner._minimum;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = $"{DateTime.UtcNow:O} [{logLevel}] {category}: {formatter(state, exception)}";
            if (exception != null) line += Environment.NewLine + exception;
            owner.Append(line + Environment.NewLine);
        }
    }
}
