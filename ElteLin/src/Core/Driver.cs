namespace ElteLin.Core;

/// <summary>Драйвер WinDivert: остановка и снятие вместе с обходами, которые его держат.</summary>
public static class Driver
{
    /// <summary>Состояние первого найденного драйвера WinDivert; "" — его нет.</summary>
    public static string State() => Bypass.Drivers.Select(Bypass.DriverState).FirstOrDefault(s => s != "") ?? "";

    /// <summary>Останавливает обходы, затем драйвер; null — готово, иначе почему нет.</summary>
    public static string? Stop() => Release() ?? StopDrivers(false);

    /// <summary>Останавливает обходы, затем останавливает и удаляет драйвер; null — готово, иначе почему нет.</summary>
    public static string? Remove() => Release() ?? StopDrivers(true);

    /// <summary>winws, winws2 и служба zapret держат драйвер открытым: пока они работают, его не остановить.</summary>
    private static string? Release()
    {
        Bypass.Stop("winws");
        Bypass.Stop("winws2");
        return ZapretService.State() is "RUNNING" or "START_PENDING" ? ZapretService.Stop() : null;
    }

    private static string? StopDrivers(bool delete)
    {
        foreach (var d in Bypass.Drivers)
        {
            var state = Bypass.DriverState(d);
            if (state == "") continue;
            if (state == "RUNNING" && Exec.Sc("stop " + d, 20000) is { Ok: false } stop)
                return Lang.F("Драйвер {0} не остановлен: {1}", d, stop.All.Trim());
            if (delete && Exec.Sc("delete " + d, 20000) is { Ok: false } removal)
                return Lang.F("Драйвер {0} не удалён: {1}", d, removal.All.Trim());
            Log.Info(Lang.F(delete ? "Драйвер {0} снят" : "Драйвер {0} остановлен", d));
        }
        return null;
    }
}
