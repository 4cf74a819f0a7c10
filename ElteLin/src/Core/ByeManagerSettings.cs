using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElteLin.Core;

/// <summary>
/// Настройки окна ByeDPI Manager: Tools\ByeDPI\config\settings.json. Запись меняет в файле только
/// свои ключи, поэтому остальные настройки Manager (язык, горячая клавиша, история) остаются.
/// </summary>
public sealed class ByeManagerSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string File => Path.Combine(ByeDpi.Dir, "config", "settings.json");

    public string Arguments { get; set; } = "";
    public int Port { get; set; } = 1080;
    /// <summary>0 — выкл, 1 — ProxiFyre, 2 — системный прокси.</summary>
    public int Routing { get; set; } = 1;
    public bool Lan { get; set; }
    public List<string> Apps { get; set; } = [];
    public bool AutoConnect { get; set; }
    public bool StartMinimized { get; set; }
    public bool MinimizeToTray { get; set; }

    public static ByeManagerSettings Load()
    {
        var file = ReadFile();
        return new ByeManagerSettings
        {
            Arguments = Get(file, "ByeDpiArguments", ""),
            Port = Get(file, "ByeDpiPort", 1080),
            Routing = Get(file, "RoutingMode", 1),
            Lan = Get(file, "ProxifyreLan", false),
            Apps = Get(file, "ProxifyreApps", new List<string>()),
            AutoConnect = Get(file, "AutoConnect", false),
            StartMinimized = Get(file, "StartMinimized", false),
            MinimizeToTray = Get(file, "MinimizeToTray", false),
        };
    }

    /// <summary>
    /// strategy — записать параметры и порт ciadpi; иначе — маршрутизацию, программы и поведение окна.
    /// Файл перечитывается перед записью, так что другие ключи остаются, как их оставил Manager.
    /// </summary>
    public void Save(bool strategy)
    {
        var file = ReadFile();
        if (strategy)
        {
            file["ByeDpiArguments"] = Arguments;
            file["ByeDpiPort"] = Port;
        }
        else
        {
            file["RoutingMode"] = Routing;
            file["ProxifyreLan"] = Lan;
            file["ProxifyreApps"] = new JsonArray(Apps.Select(a => (JsonNode?)a).ToArray());
            file["AutoConnect"] = AutoConnect;
            file["StartMinimized"] = StartMinimized;
            file["MinimizeToTray"] = MinimizeToTray;
        }
        SafeFile.WriteAllText(File, file.ToJsonString(Json));
    }

    /// <summary>Без пробелов по краям, пустых строк и повторов.</summary>
    public static List<string> Normalize(IEnumerable<string> apps) =>
        apps.Select(a => a.Trim()).Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public static bool ManagerRunning() => Bypass.IsRunning("ByeDPIManager");

    private static JsonObject ReadFile() =>
        System.IO.File.Exists(File) ? JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject ?? new() : new();

    private static T Get<T>(JsonObject file, string name, T fallback)
    {
        try { return file[name] is { } node ? node.Deserialize<T>() ?? fallback : fallback; }
        catch { return fallback; }
    }
}
