using System.Text;
using System.Text.RegularExpressions;

namespace ElteLin.Core;

/// <summary>Стратегия пакета: .bat-файл рядом с service.bat.</summary>
public sealed record Strategy(string Name, string File);

/// <summary>Игровой фильтр service.bat: для каких протоколов открыты порты 1024-65535.</summary>
public sealed record GameFilter(bool Tcp, bool Udp);

/// <summary>
/// Папка пакета Flowseal zapret-discord-youtube: service.bat, стратегии (*.bat), bin\winws.exe, lists\, utils\.
/// Files are read on every call, so a new instance always reflects the folder as it is now.
/// </summary>
public sealed class Package
{
    /// <summary>The address service.bat writes where a list must hold something but match nothing.</summary>
    private const string IpsetPlaceholder = "203.0.113.113/32";
    private const string DomainPlaceholder = "domain.example.abc";
    private const string GamePorts = "1024-65535";
    /// <summary>service.bat's "off" value: port 12 keeps the filter syntax valid and catches nothing.</summary>
    private const string NoGamePorts = "12";

    /// <summary>The lists service.bat creates on start when they are missing.</summary>
    private static readonly string[] UserLists = ["ipset-exclude-user.txt", "list-general-user.txt", "list-exclude-user.txt"];

    private static readonly Regex VersionLine = new(@"^\s*set\s+""?LOCAL_VERSION=([^""\r\n]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    private static readonly Regex VariableRef = new(@"%([A-Za-z_][A-Za-z0-9_]*)%");
    private static readonly Regex Quoted = new(@"""([^""]*)""");

    public Package(string dir) => Dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));

    public string Dir { get; }
    public bool Exists => Directory.Exists(Dir);
    public string Bin => Path.Combine(Dir, "bin");
    public string Lists => Path.Combine(Dir, "lists");
    public string Winws => Path.Combine(Bin, "winws.exe");
    public string ServiceBat => Path.Combine(Dir, "service.bat");
    public bool HasEngine => File.Exists(Winws);

    private string IpsetFile => Path.Combine(Lists, "ipset-all.txt");
    private string IpsetBackup => IpsetFile + ".backup";
    private string GameFilterFlag => Path.Combine(Dir, "utils", "game_filter.enabled");
    private string CheckUpdatesFlag => Path.Combine(Dir, "utils", "check_updates.enabled");

    public bool HasIpsetBackup => File.Exists(IpsetBackup);

    /// <summary>Flowseal's own update check in service.bat: on while utils\check_updates.enabled exists.</summary>
    public bool FlowsealChecksUpdates
    {
        get => File.Exists(CheckUpdatesFlag);
        set
        {
            if (value == File.Exists(CheckUpdatesFlag)) return;
            if (value) SafeFile.WriteAllText(CheckUpdatesFlag, "ENABLED\r\n");
            else File.Delete(CheckUpdatesFlag);
        }
    }

    /// <summary>LOCAL_VERSION из service.bat; "" — нет файла или строки.</summary>
    public string Version()
    {
        try
        {
            if (!File.Exists(ServiceBat)) return "";
            var match = VersionLine.Match(File.ReadAllText(ServiceBat));
            return match.Success ? match.Groups[1].Value.Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>Every .bat of the package folder except service.bat, by name.</summary>
    public List<Strategy> Strategies()
    {
        if (!Exists) return [];
        var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
        return Directory.EnumerateFiles(Dir, "*.bat", options)
            .Where(f => !Path.GetFileName(f).Equals("service.bat", StringComparison.OrdinalIgnoreCase))
            .Select(f => new Strategy(Path.GetFileNameWithoutExtension(f), f))
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The remembered strategy if it is still there, else Flowseal's "general", else the first one.</summary>
    public static string Default(IReadOnlyList<Strategy> strategies, string last) =>
        (strategies.FirstOrDefault(s => s.Name.Equals(last, StringComparison.OrdinalIgnoreCase))
         ?? strategies.FirstOrDefault(s => s.Name.Equals("general", StringComparison.OrdinalIgnoreCase))
         ?? strategies.FirstOrDefault())?.Name ?? "";

    /// <summary>
    /// Arguments of the strategy's winws.exe command, its "^" continuations joined into one line.
    /// Variables such as %BIN% stay as written; Expand fills them in at run time.
    /// </summary>
    public string ReadArguments(Strategy strategy)
    {
        var lines = File.ReadAllLines(strategy.File);
        for (var i = 0; i < lines.Length; i++)
        {
            var at = lines[i].IndexOf("winws.exe", StringComparison.OrdinalIgnoreCase);
            if (at < 0 || IsComment(lines[i])) continue;
            var command = new StringBuilder(lines[i].TrimEnd());
            while (command.Length > 0 && command[^1] == '^' && i + 1 < lines.Length)
            {
                command.Length--;
                var joined = command.ToString().TrimEnd();
                command.Clear().Append(joined).Append(' ').Append(lines[++i].Trim());
            }
            var args = command.ToString()[(at + "winws.exe".Length)..];
            // the closing quote of "%BIN%winws.exe"
            return args.TrimStart('"').Trim();
        }
        throw new InvalidDataException(Lang.F("В стратегии «{0}» нет команды winws.exe", strategy.Name));
    }

    private static bool IsComment(string line)
    {
        var text = line.TrimStart();
        return text.StartsWith("::") || text.StartsWith("rem ", StringComparison.OrdinalIgnoreCase)
               || text.Equals("rem", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// As service.bat reads utils\game_filter.enabled: no file is off; "tcp" or "udp" opens that
    /// protocol only; anything else (all, empty, the old "ENABLED") opens both.
    /// </summary>
    public GameFilter ReadGameFilter()
    {
        if (!File.Exists(GameFilterFlag)) return new GameFilter(false, false);
        var mode = "";
        try { mode = File.ReadLines(GameFilterFlag).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? ""; }
        catch { }
        return mode.ToLowerInvariant() switch
        {
            "tcp" => new GameFilter(true, false),
            "udp" => new GameFilter(false, true),
            _ => new GameFilter(true, true),
        };
    }

    /// <summary>Keeps the game filter as service.bat does: the flag file says "all", "tcp" or "udp"; off removes it.</summary>
    public void SetGameFilter(GameFilter filter)
    {
        if (!filter.Tcp && !filter.Udp) File.Delete(GameFilterFlag);
        else SafeFile.WriteAllText(GameFilterFlag, filter.Tcp && filter.Udp ? "all" : filter.Tcp ? "tcp" : "udp");
    }

    /// <summary>
    /// The variables strategies use. Folders end with a separator because strategies write
    /// "%BIN%file.bin".
    /// </summary>
    public Dictionary<string, string> Variables(GameFilter gameFilter) => new(StringComparer.OrdinalIgnoreCase)
    {
        ["BIN"] = Bin + Path.DirectorySeparatorChar,
        ["LISTS"] = Lists + Path.DirectorySeparatorChar,
        ["GameFilter"] = gameFilter.Tcp || gameFilter.Udp ? GamePorts : NoGamePorts,
        ["GameFilterTCP"] = gameFilter.Tcp ? GamePorts : NoGamePorts,
        ["GameFilterUDP"] = gameFilter.Udp ? GamePorts : NoGamePorts,
    };

    /// <summary>Replaces %NAME% (any case); names with no value stay as written and are listed once in unknown.</summary>
    public static string Expand(string args, IReadOnlyDictionary<string, string> variables, out List<string> unknown)
    {
        var missing = new List<string>();
        var expanded = VariableRef.Replace(args, m =>
        {
            var name = m.Groups[1].Value;
            foreach (var (key, value) in variables)
                if (key.Equals(name, StringComparison.OrdinalIgnoreCase)) return value;
            if (!missing.Contains(name, StringComparer.OrdinalIgnoreCase)) missing.Add(name);
            return m.Value;
        });
        unknown = missing;
        return expanded;
    }

    /// <summary>Quoted full paths in the arguments that name nothing on disk, each once.</summary>
    public static IReadOnlyList<string> MissingFiles(string expanded) =>
        Quoted.Matches(expanded)
            .Select(m => m.Groups[1].Value.TrimStart('@'))
            .Where(p => Path.IsPathFullyQualified(p) && !File.Exists(p) && !Directory.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Creates the *-user.txt lists service.bat would create, leaving existing ones alone.</summary>
    public void EnsureUserLists()
    {
        foreach (var name in UserLists)
        {
            var path = Path.Combine(Lists, name);
            if (!File.Exists(path)) SafeFile.WriteAllText(path, DefaultUserList(name));
        }
    }

    /// <summary>Содержимое нового *-user.txt, как его пишет service.bat: одна запись-заглушка, которая ничему не соответствует.</summary>
    public static string DefaultUserList(string fileName) =>
        (fileName.StartsWith("ipset", StringComparison.OrdinalIgnoreCase) ? IpsetPlaceholder : DomainPlaceholder) + "\r\n";

    /// <summary>
    /// Mode of lists\ipset-all.txt as service.bat tells it: no entries is Any (winws then takes every
    /// address), the placeholder alone is None, anything else is Loaded. A missing file reads as
    /// empty, as it does in service.bat. Comment lines do not count.
    /// </summary>
    public IpsetMode ReadIpset()
    {
        var entries = new List<string>();
        try
        {
            if (File.Exists(IpsetFile))
                entries = File.ReadLines(IpsetFile).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
        }
        catch { }
        if (entries.Count == 0) return IpsetMode.Any;
        return entries.All(e => e == IpsetPlaceholder) ? IpsetMode.None : IpsetMode.Loaded;
    }

    /// <summary>
    /// Switches the IPSet mode as service.bat does: leaving Loaded moves the real list to
    /// ipset-all.txt.backup, and Loaded moves it back. null — готово; иначе причина отказа.
    /// </summary>
    public string? SetIpset(IpsetMode mode)
    {
        if (!Exists) return Lang.T("Zapret не установлен.");
        var current = ReadIpset();
        if (mode == current) return null;
        try
        {
            if (mode == IpsetMode.Loaded)
            {
                if (!HasIpsetBackup)
                    return Lang.T("Нет сохранённого списка IPSet, вернуть режим «СПИСОК» не из чего. Обновите список IPSet в разделе СПИСКИ.");
                File.Move(IpsetBackup, IpsetFile, true);
            }
            else
            {
                if (current == IpsetMode.Loaded) File.Move(IpsetFile, IpsetBackup, true);
                SafeFile.WriteAllText(IpsetFile, mode == IpsetMode.None ? IpsetPlaceholder + "\r\n" : "");
            }
            Log.Info(Lang.F("Режим IPSet: {0}", Lang.T(mode switch { IpsetMode.Loaded => "СПИСОК", IpsetMode.Any => "ВСЕ", _ => "НЕТ" })));
            return null;
        }
        catch (Exception e) { return Lang.F("Режим IPSet не переключён: {0}", e.Message); }
    }

    /// <summary>The file that holds the real address list: ipset-all.txt in Loaded mode, else its backup; null if neither.</summary>
    public string? RealIpsetFile() =>
        ReadIpset() == IpsetMode.Loaded ? IpsetFile : HasIpsetBackup ? IpsetBackup : null;

    /// <summary>
    /// The text between the quotes of `sc create zapret binPath= "..."`: the quoted exe and the
    /// arguments, every inner quote escaped as \" the way service.bat does.
    /// </summary>
    public static string ForServiceBinPath(string exe, string expandedArgs)
    {
        var args = expandedArgs.Trim();
        return "\\\"" + exe + "\\\"" + (args.Length > 0 ? " " + args.Replace("\"", "\\\"") : "");
    }
}
