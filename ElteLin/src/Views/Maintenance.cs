using ElteLin.Core;
using Avalonia.Layout;

namespace ElteLin.Views;

/// <summary>
/// Maintenance buttons: stopping or removing the service, stopping or
/// removing the WinDivert driver, and uninstalling an engine.
/// </summary>
public static class Maintenance
{
    /// <summary>
    /// Stops the running zapret service without removing it: it starts again on
    /// the next boot. A process run outside the service is not touched.
    /// </summary>
    public static Avalonia.Controls.Button StopService() => Ui.Btn("ОСТАНОВИТЬ СЛУЖБУ",
        () => Actions.StopServiceAsync(), "warn",
        "Останавливает службу zapret, но оставляет её установленной: она запустится при следующей загрузке Windows. Обход, запущенный не службой, не трогает.");

    /// <summary>
    /// Removes the service and the WinDivert driver (the «Remove Services» item
    /// of service.bat).
    /// </summary>
    public static Avalonia.Controls.Button RemoveService() => Ui.Btn("СНЯТЬ СЛУЖБУ",
        () => RemoveServiceAsync(), "danger",
        "Убирает службу zapret из Windows вместе с драйвером WinDivert (пункт Remove Services в service.bat). Автозапуск пропадёт, пока вы не поставите службу снова.");

    /// <summary>
    /// Stops WinDivert; the bypasses that hold it are stopped first.
    /// </summary>
    public static Avalonia.Controls.Button StopDriver() => Ui.Btn("ОСТАНОВИТЬ ДРАЙВЕР",
        () => StopDriverAsync(), "warn",
        "Останавливает драйвер WinDivert. Обходы, которые его держат (winws.exe, winws2.exe, служба zapret), останавливаются первыми. При следующем запуске обхода драйвер загрузится снова.");

    /// <summary>Stops WinDivert and removes its service.</summary>
    public static Avalonia.Controls.Button RemoveDriver() => Ui.Btn("УДАЛИТЬ ДРАЙВЕР",
        () => RemoveDriverAsync(), "danger",
        "Останавливает и удаляет драйвер WinDivert из Windows (winws.exe, winws2.exe и служба zapret останавливаются первыми). При следующем запуске обхода Windows поставит его заново из папки инструмента. Нужно, чтобы освободить файл WinDivert64.sys, например перед удалением папки.");

    /// <summary>
    /// The label and the tooltip switch on the same engine names as UninstallAsync, so a new engine
    /// needs a case in all three places.
    /// </summary>
    public static Avalonia.Controls.Button Uninstall(string engine) => Ui.Btn(engine switch
        {
            "zapret2" => "УДАЛИТЬ ZAPRET 2",
            "byedpi" => "УДАЛИТЬ BYEDPI",
            _ => "УДАЛИТЬ ZAPRET",
        },
        () => UninstallAsync(engine), "danger",
        engine switch
        {
            "zapret2" => "Останавливает winws2.exe и удаляет папку Tools\\zapret2 вместе с вашими списками. Пресет в config\\zapret2 остаётся.",
            "byedpi" => "Отключает ByeDPI (системный прокси возвращается), закрывает ByeDPI Manager и ProxiFyre из этой папки и удаляет Tools\\ByeDPI вместе с настройками Manager. Windows Packet Filter, если вы ставили его из папки redist, остаётся в Windows: его снимают в «Приложениях».",
            _ => "Останавливает обход и службу, снимает службу и драйвер WinDivert и удаляет папку Zapret вместе с вашими списками *-user.txt. Папка вне программы не удаляется: снимаются только служба и драйвер.",
        });

    /// <summary>
    /// True while either bypass process runs or the service reports RUNNING; any of them holds
    /// WinDivert, so stopping or removing the driver stops them too.
    /// </summary>
    static bool Working() => Bypass.IsRunning("winws") || Bypass.IsRunning("winws2")
        || ZapretService.State() == "RUNNING";

    /// <summary>
    /// Removes the service: the bypass stops first, the service and the
    /// WinDivert driver are removed. Asks first: the automatic start is lost
    /// until the service is installed again.
    /// </summary>
    public static async Task RemoveServiceAsync()
    {
        // Without an owner window the confirmation can not be shown, so nothing is removed rather
        // than removing unasked.
        if (Session.Owner == null) return;
        if (!await Dialogs.Confirm(Session.Owner,
            "Служба zapret и драйвер WinDivert будут сняты. Автозапуск обхода пропадёт, пока вы не поставите службу снова.\n\nСнять?",
            "СНЯТЬ СЛУЖБУ", danger: true)) return;
        await Actions.RemoveServiceAsync();
    }

    /// <summary>
    /// Stops the driver: the running bypass is stopped too, since its process
    /// holds the driver in use.
    /// </summary>
    public static async Task StopDriverAsync()
    {
        // Without an owner window there is no dialog, so the stop goes ahead unasked; likewise
        // when nothing holds the driver, since stopping it then loses nothing.
        if (Working() && Session.Owner != null
            && !await Dialogs.Confirm(Session.Owner,
            "Сейчас работает обход (winws.exe, winws2.exe или служба zapret): он остановится, потому что держит драйвер WinDivert.\n\nОстановить драйвер?",
            "ОСТАНОВИТЬ", danger: false)) return;
        await Actions.StopDriverAsync();
    }

    /// <summary>
    /// Stops the driver and removes it: the running bypass is stopped first,
    /// otherwise the driver can not be touched.
    /// </summary>
    public static async Task RemoveDriverAsync()
    {
        // Removal always asks; with no owner window to ask from, nothing happens.
        if (Session.Owner == null) return;
        // Only the warning differs: the removal stops a running bypass either way.
        var text = Working()
            ? "Сейчас работает обход (winws.exe, winws2.exe или служба zapret): он остановится. Драйвер WinDivert будет остановлен и удалён из Windows; при следующем запуске обхода он поставится заново.\n\nУдалить драйвер?"
            : "Драйвер WinDivert будет остановлен и удалён из Windows; при следующем запуске обхода он поставится заново.\n\nУдалить драйвер?";
        if (!await Dialogs.Confirm(Session.Owner, text, "УДАЛИТЬ ДРАЙВЕР",
            danger: true)) return;
        await Actions.RemoveDriverAsync();
    }

    /// <summary>
    /// Asks for confirmation, then removes a running bypass, the service and
    /// the driver, and the engine's folder.
    /// </summary>
    public static async Task UninstallAsync(string engine)
    {
        // No owner window means no confirmation, so the folder is never deleted without one.
        if (Session.Owner == null) return;
        string text, title = "УДАЛИТЬ";
        switch (engine)
        {
            // The zapret2 and byedpi cases always show the deletion text; only the default engine
            // checks who owns the folder.
            case "zapret2":
                text = Lang.F("Будет остановлен winws2.exe и удалена папка\n{0}\nвместе с вашими списками (lists). Пресет в config\\zapret2 останется.\n\nУдалить zapret2?",
                    Zapret2.Dir);
                break;
            case "byedpi":
                text = Lang.F("Будут остановлены ciadpi.exe, ProxiFyre и окно ByeDPI Manager из этой папки (если запущены), системный прокси вернётся, а папка\n{0}\nудалится вместе с настройками Manager и списками.\n\nУдалить ByeDPI?",
                    ByeDpi.Dir);
                break;
            // Any engine name other than zapret2 and byedpi is treated as zapret, matching the
            // label and tooltip defaults in Uninstall.
            default:
                // A folder outside the program keeps its files: only the
                // service and the driver are removed.
                var dir = Session.Package.Dir;
                // A folder that does not exist falls through to the full uninstall text, so the
                // ownership check only matters for a folder that is actually there.
                if (Directory.Exists(dir) && !Cli.IsProjectOwned(dir))
                {
                    text = Lang.F("Будут остановлены обход и служба zapret, сняты служба и драйвер WinDivert. Папка\n{0}\nлежит вне программы: её файлы не тронем, удалите её сами.\n\nСнять службу и драйвер?",
                        dir);
                    // The title changes because nothing is deleted for a folder the program does
                    // not own; the engine passed on stays the same.
                    title = "СНЯТЬ";
                    break;
                }
                text = Lang.F("Будут остановлены обход и служба zapret, сняты служба и драйвер WinDivert и удалена папка\n{0}\nвместе с вашими списками *-user.txt и настройкой игр.\n\nУдалить Zapret?",
                    dir);
                break;
        }
        // Declining here leaves everything in place: nothing is stopped before the confirmation.
        if (!await Dialogs.Confirm(Session.Owner, text, title, danger: true)) return;
        await Actions.UninstallAsync(engine);
    }
}
