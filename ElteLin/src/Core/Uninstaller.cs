namespace ElteLin.Core;

/// <summary>Удаление инструментов: сначала останавливается всё, что держит их файлы, затем удаляется папка.</summary>
public static class Uninstaller
{
    /// <summary>Обход, служба и драйвер снимаются всегда; папка пакета удаляется, только если она внутри программы.</summary>
    public static UpdateReport Zapret(Package package)
    {
        // Remove stops the service and winws, then takes off the service and every WinDivert driver.
        ZapretService.Remove();
        if (ZapretService.Installed) return new UpdateReport(false, Lang.T("Служба zapret не снята: нужны права администратора."));
        if (!package.Exists) return new UpdateReport(true, Lang.T("Служба и драйвер WinDivert сняты; папки Zapret нет."));
        if (!Cli.IsProjectOwned(package.Dir))
            return new UpdateReport(true, Lang.F("Служба и драйвер WinDivert сняты. Папка {0} лежит вне программы: удалите её сами.", package.Dir));
        return Delete(package.Dir, "Zapret");
    }

    /// <summary>Пресет в config\zapret2 остаётся.</summary>
    public static UpdateReport Zapret2()
    {
        Bypass.Stop(Core.Zapret2.Engine);
        // WinDivert64.sys из этой папки занят, пока драйвер загружен.
        Bypass.ReleaseDriver();
        return Delete(Core.Zapret2.Dir, "zapret2");
    }

    public static UpdateReport ByeDpi()
    {
        // Отключение возвращает прежний системный прокси.
        Core.ByeDpi.StopConnection();
        Bypass.Stop("ByeDPIManager");
        Bypass.Stop("ProxiFyre");
        return Delete(Core.ByeDpi.Dir, "ByeDPI");
    }

    private static UpdateReport Delete(string dir, string tool)
    {
        if (!Directory.Exists(dir)) return new UpdateReport(true, Lang.F("{0} не установлен: удалять нечего.", tool));
        try
        {
            Directory.Delete(dir, true);
            Log.Ok(Lang.F("{0} удалён: {1}", tool, dir));
            return new UpdateReport(true, Lang.F("{0} удалён.", tool));
        }
        catch (Exception e) { return new UpdateReport(false, Lang.F("Папка {0} удалена не вся: {1}", dir, e.Message)); }
    }
}
