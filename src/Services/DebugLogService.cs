using Microsoft.JSInterop;

namespace Nuages.Services;

public enum LogLevel { Verbose, Info, Warning, Error }

/// <summary>App: the C# side. Web: the scripts' own log lines. Browser: the page's console errors.</summary>
public enum LogSource { App, Web, Browser }

public record LogEntry(DateTime Time, LogSource Source, LogLevel Level, string Message);

/// <summary>In-memory log shown by the debug console; the oldest entries drop past the cap.</summary>
public class DebugLogService
{
    private const int MaxEntries = 2000;
    private readonly Queue<LogEntry> _entries = new();
    private readonly Lock _lock = new();

    /// <summary>Fires on any thread.</summary>
    public event Action? Updated;

    public IEnumerable<LogEntry> Entries
    {
        get { lock (_lock) return _entries.ToList(); }
    }

    public void Log(string message, LogLevel level, LogSource source = LogSource.App)
    {
        lock (_lock)
        {
            _entries.Enqueue(new LogEntry(DateTime.Now, source, level, message));
            while (_entries.Count > MaxEntries) _entries.Dequeue();
        }
        Updated?.Invoke();
    }

    /// <summary>Entry point for the page's scripts (nuages.js): level is a LogLevel name.</summary>
    [JSInvokable]
    public void LogFromJs(string message, string level, bool browser) =>
        Log(message, Enum.TryParse<LogLevel>(level, true, out var l) ? l : LogLevel.Verbose,
            browser ? LogSource.Browser : LogSource.Web);

    public void Clear()
    {
        lock (_lock) _entries.Clear();
        Updated?.Invoke();
    }
}
