namespace ElteLin.Core;

/// <summary>Одна запись журнала. Source — процесс движка (winws, winws2, ciadpi), чей это вывод или запуск; "" — программа.</summary>
public sealed record LogEntry(DateTime Time, LogLevel Level, string Text, string Source = "");

/// <summary>Журнал программы: события для окна, последние записи в памяти и файл на каждый день в Paths.Logs.</summary>
public static class Log
{
    private const int Keep = 3000;
    private static readonly object Gate = new();
    private static readonly Queue<LogEntry> Entries = new();

    /// <summary>Каждая строка журнала; приходит из любого потока.</summary>
    public static event Action<DateTime, LogLevel, string>? Line;

    public static void Info(string text) => Write(LogLevel.Info, text);
    public static void Ok(string text) => Write(LogLevel.Ok, text);
    public static void Warn(string text) => Write(LogLevel.Warn, text);
    public static void Error(string text) => Write(LogLevel.Error, text);

    /// <summary>Строка от движка или о нём, под именем его процесса.</summary>
    public static void Engine(string source, string text, LogLevel level = LogLevel.Raw) => Write(level, text, source);

    public static IReadOnlyList<LogEntry> Recent()
    {
        lock (Gate) return Entries.ToArray();
    }

    private static void Write(LogLevel level, string text, string source = "")
    {
        var entry = new LogEntry(DateTime.Now, level, text, source);
        lock (Gate)
        {
            Entries.Enqueue(entry);
            while (Entries.Count > Keep) Entries.Dequeue();
            // The journal must never break the work it reports on, so a file error is dropped.
            try
            {
                Directory.CreateDirectory(Paths.Logs);
                File.AppendAllText(Path.Combine(Paths.Logs, entry.Time.ToString("yyyy-MM-dd") + ".log"),
                    $"{entry.Time:HH:mm:ss} [{level}]{(source.Length > 0 ? " " + source + ":" : "")} {text}{Environment.NewLine}");
            }
            catch { }
        }
        Line?.Invoke(entry.Time, level, source.Length > 0 ? source + ": " + text : text);
    }
}
