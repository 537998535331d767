// Stands in for the BepInEx mod loader's logging: a named source that writes each line to the
// console as "[Level  :Source] text" and tells listeners (tests) about it.
namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Error = 2,
    Warning = 4,
    Info = 16,
}

public sealed class LogEventArgs : EventArgs
{
    public LogEventArgs(object? data, LogLevel level, ManualLogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object? Data { get; }
    public LogLevel Level { get; }
    public ManualLogSource Source { get; }

    public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
}

public sealed class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    /// <summary>Raised for each line this source logs.</summary>
    public event EventHandler<LogEventArgs>? LogEvent;

    /// <summary>Raised for each line any source logs, so a test can read what was logged.</summary>
    public static event EventHandler<LogEventArgs>? AnyLogEvent;

    public void Log(LogLevel level, object? data)
    {
        var line = new LogEventArgs(data, level, this);
        Console.Out.WriteLine(line.ToString());
        LogEvent?.Invoke(this, line);
        AnyLogEvent?.Invoke(this, line);
    }

    public void LogError(object? data) => Log(LogLevel.Error, data);
    public void LogWarning(object? data) => Log(LogLevel.Warning, data);
    public void LogInfo(object? data) => Log(LogLevel.Info, data);
}
