using System.Text.RegularExpressions;

namespace ElteLin.Core;

/// <summary>
/// Блок Flowseal в системном файле hosts: дописывается между двумя строками-метками этой программы,
/// так что убрать можно ровно его. Сравнение — по первой и последней строке эталона, как в service.bat.
/// </summary>
public static class Hosts
{
    private const string Url = "https://raw.githubusercontent.com/Flowseal/zapret-discord-youtube/refs/heads/main/.service/hosts";
    private const string Begin = "# ElteLin: begin";
    private const string End = "# ElteLin: end";
    private static readonly Regex Spaces = new(@"\s+");

    /// <summary>BRITEREL_HOSTS_FILE, иначе hosts Windows.</summary>
    public static string Path => Environment.GetEnvironmentVariable("BRITEREL_HOSTS_FILE") is { Length: > 0 } file ? file
        : System.IO.Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32", "drivers", "etc", "hosts");

    private static string Backup => System.IO.Path.Combine(Paths.State, "hosts.backup");

    /// <summary>Эталонный hosts Flowseal; бросает исключение, если его не получить.</summary>
    public static async Task<string> FetchAsync()
    {
        var text = await Net.GetTextAsync(Url, 30, CancellationToken.None);
        if (Meaningful(text).Count == 0) throw new InvalidOperationException(Lang.T("GitHub вернул пустой файл hosts."));
        return text;
    }

    /// <summary>
    /// UpToDate — наш блок держит первую и последнюю строки эталона; Partial — хоть одна из них стоит вне наших меток
    /// (блок скопирован вручную); Missing — их нет. first и last — строки, по которым сравнивали.
    /// </summary>
    public static HostsState Compare(string remote, out string first, out string last)
    {
        var reference = Meaningful(remote);
        first = reference.Count > 0 ? reference[0] : "";
        last = reference.Count > 0 ? reference[^1] : "";
        if (Read() is not { } lines) return HostsState.Unreadable;
        var (start, end) = Block(lines);
        var ours = start < 0 ? [] : Meaningful(string.Join("\n", lines[start..(end + 1)]));
        var others = Meaningful(Without(lines));
        if (others.Contains(first) || others.Contains(last)) return HostsState.Partial;
        return ours.Contains(first) && ours.Contains(last) ? HostsState.UpToDate : HostsState.Missing;
    }

    public static bool HasOurBlock() => Read() is { } lines && Block(lines).Start >= 0;

    /// <summary>Копирует hosts в ._runtime и дописывает блок (прежний наш заменяется); null — записано, иначе почему нет.</summary>
    public static string? Apply(string remote)
    {
        var state = Compare(remote, out _, out _);
        if (state == HostsState.Unreadable) return Lang.T("Файл hosts не читается.");
        if (state == HostsState.Partial)
            return Lang.T("В hosts уже есть похожий блок, скопированный вручную. Замените его сами, чтобы записи не повторялись.");
        try
        {
            Directory.CreateDirectory(Paths.State);
            if (File.Exists(Path)) File.Copy(Path, Backup, true);
            var block = string.Join("\r\n", remote.Replace("\r\n", "\n").Trim('\n').Split('\n').Select(l => l.TrimEnd()));
            var rest = Without(Read()!).TrimEnd('\r', '\n');
            SafeFile.WriteAllText(Path, (rest.Length > 0 ? rest + "\r\n\r\n" : "") + Begin + "\r\n" + block + "\r\n" + End + "\r\n");
            Log.Ok(Lang.F("Блок Flowseal записан в {0}", Path));
            return null;
        }
        catch (Exception e) { return Lang.F("Файл hosts не записан: {0}", e.Message); }
    }

    /// <summary>Убирает только наш блок; null — убран, иначе почему нет.</summary>
    public static string? Remove()
    {
        if (Read() is not { } lines) return Lang.T("Файл hosts не читается.");
        if (Block(lines).Start < 0) return Lang.T("В hosts нет блока этой программы.");
        try
        {
            var rest = Without(lines).TrimEnd('\r', '\n');
            SafeFile.WriteAllText(Path, rest.Length > 0 ? rest + "\r\n" : "");
            Log.Ok(Lang.F("Блок Flowseal убран из {0}", Path));
            return null;
        }
        catch (Exception e) { return Lang.F("Файл hosts не записан: {0}", e.Message); }
    }

    /// <summary>Строки файла с их концами ("\r" остаётся), чтобы остальное записать как было; нет файла — пусто; null — не читается.</summary>
    private static List<string>? Read()
    {
        try { return File.Exists(Path) ? File.ReadAllText(Path).Split('\n').ToList() : []; }
        catch { return null; }
    }

    /// <summary>Строки наших меток; (-1, -1) — блока нет.</summary>
    private static (int Start, int End) Block(List<string> lines)
    {
        var start = lines.FindIndex(l => l.Trim() == Begin);
        var end = start < 0 ? -1 : lines.FindIndex(start, l => l.Trim() == End);
        return end < 0 ? (-1, -1) : (start, end);
    }

    private static string Without(List<string> lines)
    {
        var (start, end) = Block(lines);
        return string.Join("\n", start < 0 ? lines : lines.Take(start).Concat(lines.Skip(end + 1)));
    }

    /// <summary>Табуляция и лишние пробелы в строке hosts смысла не меняют.</summary>
    private static string Norm(string line) => Spaces.Replace(line.Trim(), " ");

    private static List<string> Meaningful(string text) => text.Split('\n').Select(Norm).Where(l => l.Length > 0).ToList();
}
