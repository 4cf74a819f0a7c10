using System.IO.Compression;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ElteLin.Core;

/// <summary>
/// ByeDPI: пакет ByeDPI Manager «All in One» в Tools\ByeDPI и подключение без окна Manager —
/// ciadpi.exe плюс системный прокси Windows.
/// </summary>
public static class ByeDpi
{
    public const string Repo = "romanvht/ByeDPIManager";

    /// <summary>Папки пользователя в пакете: их не трогает переустановка.</summary>
    private static readonly string[] Kept = ["config", "proxytest"];

    /// <summary>
    /// Picks the release asset whose name contains "all in one" with any single separator or none,
    /// ending in .zip, in any case.
    /// </summary>
    private static readonly Regex AllInOne = new(@"all.?in.?one.*\.zip$", RegexOptions.IgnoreCase);
    /// <summary>
    /// The lookbehind accepts the key only at the start or after whitespace. \b keeps "--ipset"
    /// from counting as "--ip".
    /// </summary>
    private static readonly Regex HasHost = new(@"(?<=^|\s)(-i|--ip\b)");
    private static readonly Regex HasPort = new(@"(?<=^|\s)(-p|--port\b)");
    /// <summary>
    /// Captures the number after -p or --port, glued or separated: "-p1080", "-p 1080" and
    /// "--port=1080" all give 1080.
    /// </summary>
    internal static readonly Regex PortValue = new(@"(?<=^|\s)(?:-p\s*|--port[=\s]+)(\d+)");

    public static string Dir => Paths.Tools("ByeDPI");
    public static string Manager => Path.Combine(Dir, "ByeDPIManager.exe");
    public static string Ciadpi => Path.Combine(Dir, "byedpi", "ciadpi.exe");
    public static string Redist => Path.Combine(Dir, "redist");
    public static string Lists => Path.Combine(Dir, "lists");
    private static string VersionFile => Path.Combine(Dir, "version.txt");

    public static bool Installed => File.Exists(Ciadpi);

    public static string Version()
    {
        // An empty string means not installed or unreadable.
        try { return File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : ""; }
        catch { return ""; }
    }

    public static async Task<UpdateReport> InstallAsync(bool force, Action<string, long, long>? progress, CancellationToken cancel)
    {
        var release = await Net.LatestAsync(Repo, cancel);
        var asset = release?.Assets.FirstOrDefault(a => AllInOne.IsMatch(a.Name));
        if (release is null || asset is null) return new UpdateReport(false, "Не удалось узнать последнюю версию ByeDPI Manager на GitHub.");
        if (Installed && !force && Version() == release.Version)
            return new UpdateReport(true, "Уже свежая версия, обновлять нечего.", release.Version, false, true);

        var stage = Path.Combine(Paths.Downloads, "byedpi");
        // The stage is wiped first, so files from an earlier download do not mix into this one.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);
        var archive = Path.Combine(stage, asset.Name);
        Log.Info(Lang.F("Скачиваю {0}", asset.Name));
        await Net.DownloadAsync(asset.Url, archive, (d, t) => progress?.Invoke("download", d, t), cancel);
        return await Task.Run(() => InstallArchive(archive, release.Version, stage), cancel);
    }

    private static UpdateReport InstallArchive(string archive, string version, string stage)
    {
        try
        {
            var unpacked = Path.Combine(stage, "new");
            using (var zip = ZipFile.OpenRead(archive))
            {
                // The archive is checked before anything is extracted. A refusal leaves the
                // installed copy untouched.
                if (SafeZip.Check(zip) is { } wrong) return new UpdateReport(false, wrong);
                foreach (var entry in zip.Entries)
                    if (SafeZip.Clean(entry.FullName, out _) is { } name && !name.EndsWith('/'))
                        SafeZip.Extract(entry, unpacked, name);
            }
            // The shortest path is the shallowest copy, and its folder is taken as the package
            // root.
            var manager = Directory.EnumerateFiles(unpacked, "ByeDPIManager.exe", SearchOption.AllDirectories).MinBy(f => f.Length);
            if (manager is null) return new UpdateReport(false, "В архиве нет ByeDPIManager.exe - прежняя версия осталась на месте.");
            var root = Path.GetDirectoryName(manager)!;

            // The running programs hold their files.
            StopConnection();
            Bypass.Stop("ByeDPIManager");
            Directory.CreateDirectory(Dir);
            // The list is a snapshot because entries are deleted during the loop. Kept folders
            // survive the reinstall.
            foreach (var old in Directory.EnumerateFileSystemEntries(Dir).ToList())
            {
                if (Kept.Contains(Path.GetFileName(old))) continue;
                if (Directory.Exists(old)) Directory.Delete(old, true);
                else File.Delete(old);
            }
            foreach (var item in Directory.EnumerateFileSystemEntries(root))
            {
                var to = Path.Combine(Dir, Path.GetFileName(item));
                // A folder that already exists, that is a kept one, is not replaced, and the new
                // copy of it is discarded.
                if (Directory.Exists(item)) { if (!Directory.Exists(to)) Directory.Move(item, to); }
                else File.Move(item, to, true);
            }
            // The version is written only after every file has moved. An earlier exception leaves
            // no version.txt, since the old one was deleted above.
            File.WriteAllText(VersionFile, version);
            try { Directory.Delete(stage, true); } catch { }
            Log.Ok(Lang.F("ByeDPI Manager {0}: {1}", version, Dir));
            return new UpdateReport(true, Lang.F("ByeDPI Manager установлен: {0}", version), version);
        }
        catch (Exception e) { return new UpdateReport(false, Lang.F("ByeDPI Manager не установлен: {0}", e.Message)); }
    }

    /// <summary>
    /// Добавляет адрес и порт, если их нет в параметрах, и убирает ключи, которые у ciadpi есть
    /// только в Linux (окно параметров обещает это).
    /// </summary>
    public static string BuildArguments(string args, string host, int port)
    {
        // Null separators split on any whitespace, so runs of spaces and tabs give no empty words.
        var words = args.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var option in ByeDpiOptions.Find(null).Where(o => o.LinuxOnly))
        {
            // Names come from the usage text: "-w, --pidfile <filename>" gives "-w" and
            // "--pidfile". A '<' marks a key that takes a value.
            var names = option.Usage.Split(' ', ',').Where(w => w.StartsWith('-')).ToArray();
            var takesValue = option.Usage.Contains('<');
            // The loop walks backwards, so removing words does not shift the indices still to be
            // visited.
            for (var i = words.Count - 1; i >= 0; i--)
                if (names.Contains(words[i])) words.RemoveRange(i, takesValue && i + 1 < words.Count ? 2 : 1);
                // A value may stick to its key: "-wfile", "--pidfile=file".
                else if (takesValue && names.Any(n => words[i].StartsWith(n.StartsWith("--") ? n + "=" : n))) words.RemoveAt(i);
        }
        args = string.Join(' ', words);
        var head = (HasHost.IsMatch(args) ? "" : "-i " + host + " ") + (HasPort.IsMatch(args) ? "" : "-p " + port + " ");
        return (head + args).Trim();
    }

    /// <summary>Ограничивает стратегию доменами lists\hosts.txt ("hosts") или адресами lists\ipset.txt ("ipset").</summary>
    public static string LimitToLists(string args, string mode) => mode switch
    {
        "hosts" => $"--hosts \"{Path.Combine(Lists, "hosts.txt")}\" {args}".Trim(),
        "ipset" => $"--ipset \"{Path.Combine(Lists, "ipset.txt")}\" {args}".Trim(),
        _ => args,
    };

    /// <summary>Что помешает режиму «по спискам»; null — ничего.</summary>
    public static string? ListProblem(string mode)
    {
        if (mode is not ("hosts" or "ipset")) return null;
        var file = Path.Combine(Lists, mode + ".txt");
        if (!File.Exists(file))
            return Lang.F("Нет файла lists\\{0}.txt: запишите в ByeDPI наборы раздела LISTS или выключите режим «по спискам».", mode);
        return File.ReadLines(file).Any(l => l.Trim().Length > 0) ? null
            : Lang.F("Файл lists\\{0}.txt пуст: стратегия не подействует ни на один сайт.", mode);
    }

    /// <summary>Запускает ciadpi и направляет на него системный прокси; null — подключено, иначе причина.</summary>
    public static string? Connect(string args, int port, string listMode)
    {
        if (!Installed) return "ByeDPI не установлен.";
        if (ListProblem(listMode) is { } problem) return problem;
        var full = LimitToLists(BuildArguments(args, "127.0.0.1", port), listMode);
        // The port is read back from the final arguments, because a -p the user wrote wins over
        // the port passed in.
        port = int.Parse(PortValue.Match(full).Groups[1].Value);
        // Any previous ciadpi is stopped, so it does not hold the port.
        Bypass.Stop("ciadpi");
        if (Bypass.Start("ciadpi", Ciadpi, full, Path.GetDirectoryName(Ciadpi)!, "ByeDPI") is { } error) return error;
        // The system proxy is pointed only after the port answers. On failure it stays unchanged.
        if (!Answers(port))
        {
            Bypass.Stop("ciadpi");
            return Lang.F("ciadpi.exe не открыл порт {0}.", port);
        }
        return SystemProxy.Point($"socks=127.0.0.1:{port}");
    }

    /// <summary>Останавливает ciadpi и возвращает прежний системный прокси.</summary>
    public static void StopConnection()
    {
        Bypass.Stop("ciadpi");
        SystemProxy.Restore();
    }

    internal static bool Answers(int port)
    {
        // 50 tries, 100 ms apart, wait about 5 seconds in total.
        for (var i = 0; i < 50; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect("127.0.0.1", port);
                return true;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
        return false;
    }
}
