namespace ElteLin.Core;

/// <summary>Журнал DPI-инструментов для раздела JOURNAL: строки движков из Log и журнал окна ByeDPI Manager.</summary>
public static class StatusLog
{
    private static readonly string[] Engines = ["winws", "winws2", "ciadpi"];

    /// <summary>Самый свежий Tools\ByeDPI\logs\bdmanager_&lt;дата&gt;.log; null — журнала нет.</summary>
    public static string? ManagerLogFile()
    {
        var dir = Path.Combine(ByeDpi.Dir, "logs");
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "bdmanager_*.log").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
    }

    /// <summary>Строки одного движка ("winws", "winws2", "ciadpi") или всех ("all"), начиная с since.</summary>
    public static IEnumerable<LogEntry> Select(IEnumerable<LogEntry> entries, string filter, DateTime since) =>
        entries.Where(e => e.Time >= since && (filter == "all" ? Engines.Contains(e.Source) : e.Source == filter));

    public static string Format(LogEntry e) => $"{e.Time:HH:mm:ss} {e.Source}: {e.Text}";
}

/// <summary>Читает файл по мере роста: каждый Poll отдаёт только новые строки, а заменённый файл читается сначала.</summary>
public sealed class FileTail
{
    private readonly Func<string?> _path;
    private string? _file;
    private long _read;
    private string _partial = "";

    public FileTail(Func<string?> path) => _path = path;

    public IEnumerable<string> Poll()
    {
        var file = _path();
        if (file is null || !File.Exists(file)) return [];
        var length = new FileInfo(file).Length;
        // Another file, or the same one written anew, is read from its start.
        if (file != _file || length < _read) (_file, _read, _partial) = (file, 0, "");
        if (length == _read) return [];
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        stream.Seek(_read, SeekOrigin.Begin);
        var text = _partial + new StreamReader(stream).ReadToEnd();
        _read = stream.Position;
        var lines = text.Split('\n');
        // A line still being written waits for its end.
        _partial = lines[^1];
        return lines[..^1].Select(l => l.TrimEnd('\r')).ToList();
    }
}
