/*
 * Checks the machine for conditions that stop the zapret bypass from working, and runs the
 * matching repairs. RunAsync builds a list of Check rows in a fixed order: other bypass services,
 * a WinDivert driver left running, the system proxy, VPN adapters, the package path, TCP
 * timestamps and admin rights. It gets this state from Bypass, SystemProxy and Exec, and from
 * netsh and PowerShell output. RunAsync is not read-only: when it finds TCP timestamps disabled,
 * it tries to turn them on before reporting. RemoveConflicts calls ReleaseWinDivert only after it
 * has removed at least one service.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElteLin.Core;

/// <summary>Одна строка проверки. Detail — "" если пояснять нечего; Fix — "tcpts", "windivert", "bypasses" или null.</summary>
public sealed record Check(Level Level, string Title, string Detail = "", string? Fix = null);

/// <summary>Проверки системы, которые мешают обходу, и их исправления.</summary>
public static class Diagnostics
{
    /// <summary>Службы других обходов, которые держат WinDivert или перехватывают тот же трафик.</summary>
    private static readonly string[] Conflicting = ["GoodbyeDPI", "discordfix_zapret", "winws1", "winws2"];
    /// <summary>
    /// These names are used twice: as process names passed to Bypass.Stop, and, lowercased, as
    /// folder names under Roaming AppData.
    /// </summary>
    private static readonly string[] Discords = ["Discord", "DiscordPTB", "DiscordCanary", "DiscordDevelopment"];
    private static readonly string[] DiscordCaches = ["Cache", "Code Cache", "GPUCache"];
    /// <summary>
    /// Matched as whole words, ignoring case, against an adapter's InterfaceDescription; for
    /// example "TAP-Windows Adapter V9" matches on "TAP".
    /// </summary>
    private static readonly Regex Vpn = new(@"\b(VPN|OpenVPN|WireGuard|AmneziaWG|TAP|Wintun|ZeroTier|Hamachi)\b", RegexOptions.IgnoreCase);
    private static readonly Regex Cyrillic = new(@"\p{IsCyrillic}");
    /// <summary>
    /// When netsh prints no such line, timestamps count as enabled.
    /// </summary>
    private static readonly Regex TimestampsOff = new(@"RFC 1323 Timestamps\s*:\s*disabled", RegexOptions.IgnoreCase);

    /// <summary>Включает метки времени TCP, как это делает service.bat перед запуском.</summary>
    public static void EnableTcpTimestamps()
    {
        var result = Exec.Run("netsh.exe", "interface tcp set global timestamps=enabled", 10000);
        // A failure is only logged and never thrown, so callers carry on either way.
        if (!result.Ok) Log.Warn(Lang.F("Метки времени TCP не включены: {0}", result.All.Trim()));
    }

    /// <summary>Все проверки; системные команды идут не в потоке окна.</summary>
    public static Task<List<Check>> RunAsync(Package package) => Task.Run(() =>
    {
        var checks = new List<Check>();
        // A service whose state text is empty counts as not installed; each one found is shown as
        // "Name (State)".
        var services = Conflicting.Select(s => (Name: s, State: Bypass.ServiceState(s))).Where(s => s.State != "").ToList();
        checks.Add(services.Count == 0 ? new Check(Level.Ok, Lang.T("Служб других обходов нет"))
            : new Check(Level.Bad, Lang.F("Службы других обходов: {0}", string.Join(", ", services.Select(s => $"{s.Name} ({s.State})"))),
                Lang.T("Они перехватывают тот же трафик и держат WinDivert: zapret рядом с ними не работает."), "bypasses"));

        var loaded = Bypass.Drivers.Where(d => Bypass.DriverState(d) == "RUNNING").ToList();
        // A running driver is reported only when our own bypass does not hold it, so a working
        // bypass never flags itself.
        if (loaded.Count > 0 && !Bypass.HoldsDriver())
            checks.Add(new Check(Level.Warn, Lang.F("Драйвер {0} загружен, а обход не запущен", string.Join(", ", loaded)),
                Lang.T("Его оставил другой обход или прошлый запуск; чужая копия драйвера мешает winws."), "windivert"));

        // 0x1 — так reg query печатает включённый DWORD.
        var proxyOn = SystemProxy.Read("ProxyEnable") == "0x1";
        // Three outcomes: proxy off gives Ok; proxy on with a SystemProxy backup gives Note; proxy
        // on without a backup gives Warn.
        checks.Add(!proxyOn ? new Check(Level.Ok, Lang.T("Системный прокси выключен"))
            : SystemProxy.HasBackup ? new Check(Level.Note, Lang.T("Системный прокси включён для ByeDPI"), Lang.T("Его поставила эта программа; при отключении ByeDPI он вернётся, как был."))
            : new Check(Level.Warn, Lang.T("Включён системный прокси"), Lang.T("Трафик браузера идёт через прокси, и обход может не действовать. Выключите прокси в параметрах Windows.")));

        // A null result (adapter list not read) adds no row at all; an empty list adds an Ok row.
        if (VpnAdapters() is { } vpn)
            checks.Add(vpn.Count == 0 ? new Check(Level.Ok, Lang.T("VPN не включён"))
                : new Check(Level.Warn, Lang.F("Включён VPN: {0}", string.Join(", ", vpn)), Lang.T("Трафик VPN идёт мимо zapret. Выключите VPN, пока пользуетесь обходом.")));

        // A path such as "C:\Program Files\Zapret" gets the warning because of its single space.
        checks.Add(Cyrillic.IsMatch(package.Dir) || package.Dir.Contains(' ')
            ? new Check(Level.Warn, Lang.T("В пути к папке Zapret есть кириллица или пробелы"),
                Lang.F("{0}: winws.exe и service.bat с таким путём часто не работают. Перенесите папку, например в C:\\Zapret.", package.Dir))
            : new Check(Level.Ok, Lang.T("Путь к папке Zapret без кириллицы и пробелов")));

        // Кнопка «проверить снова» обещает включить метки сама, как service.bat; строка остаётся, если не вышло.
        if (TcpTimestampsOff())
        {
            EnableTcpTimestamps();
            // netsh is queried a second time, so the Warn row appears only when enabling did not
            // take effect.
            checks.Add(TcpTimestampsOff()
                ? new Check(Level.Warn, Lang.T("Метки времени TCP выключены"), Lang.T("Без них часть стратегий не работает; включить их может только администратор."), "tcpts")
                : new Check(Level.Ok, Lang.T("Метки времени TCP включены"), Lang.T("Были выключены: программа включила их, как service.bat.")));
        }
        else checks.Add(new Check(Level.Ok, Lang.T("Метки времени TCP включены")));

        checks.Add(Exec.IsAdmin ? new Check(Level.Ok, Lang.T("Программа запущена с правами администратора"))
            : new Check(Level.Warn, Lang.T("Нет прав администратора"), Lang.T("Службу, драйвер и файл hosts меняет только администратор: запустите программу через Start.exe.")));
        return checks;
    });

    /// <summary>Снимает WinDivert, оставшийся без обхода; работающий обход не трогает.</summary>
    public static void ReleaseWinDivert()
    {
        // Returns early so a bypass that is running keeps its driver.
        if (Bypass.HoldsDriver()) return;
        // Driver.Remove gives error text or null; the error is only logged.
        if (Driver.Remove() is { } error) Log.Warn(error);
    }

    /// <summary>Останавливает и удаляет службы других обходов, затем драйверы WinDivert, если их не держит наш обход.</summary>
    public static void RemoveConflicts()
    {
        var removed = 0;
        foreach (var name in Conflicting)
        {
            if (Bypass.ServiceState(name) == "") continue;
            // The result of stop is ignored; delete is tried even if the service did not stop.
            Exec.Run("net.exe", "stop " + name, 20000);
            var result = Exec.Sc("delete " + name, 20000);
            if (result.Ok) { removed++; Log.Info(Lang.F("Служба {0} снята", name)); }
            else Log.Warn(Lang.F("Служба {0} не снята: {1}", name, result.All.Trim()));
        }
        // If no service was removed, a leftover driver is not touched here.
        if (removed > 0) ReleaseWinDivert();
    }

    /// <summary>Закрывает Discord и удаляет его кэши; возвращает, сколько папок удалено.</summary>
    public static int ClearDiscordCache()
    {
        // Every Discord variant is stopped before any folder is deleted, so a running client does
        // not block the deletion.
        foreach (var process in Discords) Bypass.Stop(process);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var deleted = 0;
        foreach (var app in Discords)
            foreach (var cache in DiscordCaches)
            {
                // For example %AppData%\discordptb\GPUCache.
                var dir = Path.Combine(roaming, app.ToLowerInvariant(), cache);
                if (!Directory.Exists(dir)) continue;
                // A folder that fails to delete is logged and skipped. The count covers only
                // folders actually removed, so it is at most 4 × 3 = 12.
                try { Directory.Delete(dir, true); deleted++; }
                catch (Exception e) { Log.Warn(Lang.F("Не удалена папка {0}: {1}", dir, e.Message)); }
            }
        if (deleted > 0) Log.Ok(Lang.F("Кэш Discord очищен: папок {0}", deleted));
        return deleted;
    }

    /// <summary>
    /// A failed netsh run has empty or error output, so it reads as "not off".
    /// </summary>
    private static bool TcpTimestampsOff() => TimestampsOff.IsMatch(Exec.Run("netsh.exe", "interface tcp show global", 10000).All);

    /// <summary>Имена работающих VPN-адаптеров; null — список адаптеров не получен.</summary>
    private static List<string>? VpnAdapters()
    {
        var result = Exec.Run("powershell.exe",
            "-NoProfile -Command \"Get-NetAdapter | Select-Object Name,InterfaceDescription,Status | ConvertTo-Json -Compress\"", 20000);
        // null keeps "could not ask" apart from "no VPN found".
        if (!result.Ok) return null;
        try
        {
            var text = result.All.Trim();
            // Empty output means no adapters, which counts as no VPN.
            if (text.Length == 0) return [];
            using var json = JsonDocument.Parse(text);
            // ConvertTo-Json даёт объект, когда адаптер один, и массив, когда их несколько.
            var adapters = json.RootElement.ValueKind == JsonValueKind.Array ? json.RootElement.EnumerateArray().ToList() : [json.RootElement];
            // The adapter's Name is returned, not the matched description. Adapters that are not
            // Up are ignored even if they are VPNs.
            return adapters.Where(a => Text(a, "Status") == "Up" && Vpn.IsMatch(Text(a, "InterfaceDescription")))
                .Select(a => Text(a, "Name")).ToList();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A missing or non-string property gives "", so that adapter fails the Status test.
    /// </summary>
    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
}
