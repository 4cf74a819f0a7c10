using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElteLin.Core;

/// <summary>Настройки программы в config\settings.json.</summary>
public sealed class Settings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string File => Path.Combine(Paths.Config, "settings.json");

    /// <summary>Язык, выбранный в шапке; "" — по языку системы.</summary>
    public string Language { get; set; } = "";

    [JsonIgnore]
    public string LanguageInUse => Language is "ru" or "en" ? Language
        : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";

    public string Theme { get; set; } = "dark";
    public int FontStep { get; set; }
    /// <summary>Последний выбранный DPI-инструмент: zapret, zapret2 или byedpi.</summary>
    public string? Section { get; set; }
    public bool CheckOnStart { get; set; } = true;
    public bool StopOnExit { get; set; }

    /// <summary>Папка пакета Zapret; "" — Zapret рядом с программой.</summary>
    public string Zapret { get; set; } = "";
    public string LastStrategy { get; set; } = "";

    public string ByeArgs { get; set; } = "";
    public int ByePort { get; set; } = 1080;
    /// <summary>"" — для всех сайтов, "hosts" — по доменам, "ipset" — по адресам.</summary>
    public string ByeListMode { get; set; } = "";

    /// <summary>DPI-инструменты, в которые пишутся наборы раздела LISTS.</summary>
    public List<string> ListsTargets { get; set; } = ["zapret"];
    public bool ListsAutoUpdate { get; set; } = true;

    public string DnsMode { get; set; } = "";
    public string DnsCustom { get; set; } = "";
    /// <summary>Разобранный свой DNS; "" — не задан или не разобрался.</summary>
    public string DnsCustomNormal { get; set; } = "";

    /// <summary>Сайты, на которых раздел СТРАТЕГИИ проверяет варианты.</summary>
    public List<string> TuneSites { get; set; } = ["https://www.youtube.com/", "https://discord.com/", "https://www.instagram.com/"];

    /// <summary>Нет файла или он испорчен — настройки по умолчанию.</summary>
    public static Settings Load()
    {
        try
        {
            if (System.IO.File.Exists(File))
                return JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(File), Json) ?? new();
        }
        catch (Exception e) { Log.Warn(Lang.F("Настройки не прочитаны, беру обычные: {0}", e.Message)); }
        return new();
    }

    public void Save() => SafeFile.WriteAllText(File, JsonSerializer.Serialize(this, Json));
}
