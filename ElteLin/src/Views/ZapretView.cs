/*
 * Shows and controls one zapret package: its folder, its version against the latest one, whether
 * its bypass runs as a process or a service, and its strategies, game filter and IPSet mode. The
 * constructor builds every control once and wires them to Actions, Maintenance and
 * Session.Package. After that, RefreshAsync is the only place that writes state into the controls.
 * It runs on session events, language changes and a 4-second timer. It gathers all slow reads on
 * the thread pool, then sets text, dots, selections and enabled flags from them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using ElteLin.Core;

namespace ElteLin.Views;

/// <summary>
/// The Zapret (Flowseal) page: install and update, run a strategy or install it as the service, the
/// game filter and the IPSet mode as service.bat keeps them. Built once; RefreshAsync keeps it in step.
/// </summary>
public sealed class ZapretView : UserControl
{
    private readonly TextBlock _path = Ui.Text("", "mono"), _installed = Ui.Text(""), _latest = Ui.Text(""), _running = Ui.Text("");
    private readonly Ellipse _latestDot = Ui.Dot("CrumbInk", 9), _runDot = Ui.Dot("CrumbInk", 9);
    private readonly Button _install, _run, _service, _stop, _toField, _stopService, _removeService, _stopDriver, _removeDriver, _uninstall;
    private readonly Border _strategyBox = new();
    private readonly Ui.ChipGroup _games, _ipset;
    private readonly ToggleButton _checks;
    private readonly TextBlock _ipsetNote = Ui.Note("");
    /// <summary>
    /// Null until the first refresh builds it from the package's strategy names; it is replaced as
    /// a whole whenever that list changes.
    /// </summary>
    private Ui.ChipGroup? _strategies;
    /// <summary>
    /// The newline-joined strategy names the current chips were built from, compared on each
    /// refresh.
    /// </summary>
    private string _shown = "";
    /// <summary>
    /// True only while a RefreshAsync is running; see the check at its start.
    /// </summary>
    private bool _busyRefresh;

    public ZapretView()
    {
        _install = Ui.Btn("УСТАНОВИТЬ", () => Actions.UpdateAsync("zapret"), "run",
            "Скачивает последний релиз Flowseal/zapret-discord-youtube и ставит его в папку Zapret. Ваши списки *-user.txt, настройка игр и режим IPSet сохраняются.");
        _run = Ui.Btn("ЗАПУСТИТЬ", () => RunAsync(false), "run", "Запускает winws.exe с выбранной стратегией, как её bat-файл.");
        _service = Ui.Btn("СЛУЖБОЙ", () => RunAsync(true), "amber", "Ставит выбранную стратегию службой zapret: обход запускается вместе с Windows.");
        _stop = Ui.Btn("ОСТАНОВИТЬ", () => Actions.StopAsync(), "warn", "Останавливает winws.exe и службу zapret (служба остаётся установленной).");
        _toField = Ui.Btn("В ПОЛЕ", ToField, "link", "Открывает стратегию в поле раздела CONFIGS: там её можно править и сохранить в кэш.");
        _stopService = Maintenance.StopService();
        _removeService = Maintenance.RemoveService();
        _stopDriver = Maintenance.StopDriver();
        _removeDriver = Maintenance.RemoveDriver();
        _uninstall = Maintenance.Uninstall("zapret");

        var state = Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Ui.HStack(8, Ui.Text("Папка:", "caption"), _path,
                Ui.Btn("ОТКРЫТЬ", () => { if (Directory.Exists(Session.Package.Dir)) Exec.Open(Session.Package.Dir); }, "small")),
            Ui.HStack(10, Ui.Text("Версия:", "caption"), _installed, _latestDot, _latest, _install,
                Ui.Btn("ПРОВЕРИТЬ", () => Session.CheckVersionsAsync(true), "small")),
            Ui.HStack(10, Ui.Text("Обход:", "caption"), _runDot, _running),
            Ui.Wrap(_stopService, _removeService, _stopDriver, _removeDriver, _uninstall)),
            "Zapret (Flowseal): пакет bat-файлов над winws.exe. Программа работает с теми же файлами, службой и реестром, что и service.bat.");

        var strategy = Ui.Card("СТРАТЕГИЯ", Ui.VStack(8, _strategyBox, Ui.Wrap(_run, _service, _stop, _toField),
                Ui.Note("Выбранная стратегия запускается и кнопкой START внизу.")),
            "Стратегии — bat-файлы пакета (general, general (ALT)…): у каждой свои параметры winws.exe. Если одна не помогает, пробуйте следующую или подбор в разделе СТРАТЕГИИ.");

        _games = new Ui.ChipGroup([("off", "ВЫКЛ", "Игровые порты не обходятся."), ("all", "TCP И UDP", "Обход и для портов 1024-65535 по TCP и UDP."),
            ("tcp", "TCP", "Только TCP-порты 1024-65535."), ("udp", "UDP", "Только UDP-порты 1024-65535.")], "off");
        // Maps the chip id onto the two flags: all gives TCP and UDP, tcp gives TCP only, udp
        // gives UDP only, and off gives neither.
        _games.Changed += id => Session.Package.SetGameFilter(new GameFilter(id is "all" or "tcp", id is "all" or "udp"));
        var games = Ui.Card("ИГРЫ", Ui.VStack(8, _games.Panel,
                Ui.Note("Действует при следующем запуске стратегии (%GameFilter% в её параметрах).")),
            "Фильтр игр service.bat: файл utils\\game_filter.enabled. Включённый, он добавляет к обходу порты 1024-65535.");

        _ipset = new Ui.ChipGroup([("Loaded", "СПИСОК", "winws обходит адреса из lists\\ipset-all.txt."),
            ("None", "НЕТ", "Список адресов не действует: в файле одна заглушка."),
            ("Any", "ВСЕ", "Пустой список: winws считает подходящим любой адрес.")], "Loaded");
        _ipset.Changed += id =>
        {
            // The chip ids are the IpsetMode names Loaded, None and Any, so Enum.Parse maps them
            // directly; a non-null result is an error message. The refresh runs either way, so if
            // the switch failed the chips go back to the file's real mode.
            if (Session.Package.SetIpset(Enum.Parse<IpsetMode>(id)) is { } error) Session.Notify(error, Level.Bad);
            _ = RefreshAsync();
        };
        _checks = Ui.Chip("ПРОВЕРКА ОБНОВЛЕНИЙ FLOWSEAL", "Собственная проверка обновлений в service.bat (utils\\check_updates.enabled).", true);
        // Written on each click; IsChecked is a nullable bool, so only true turns the checks on.
        _checks.Click += (_, _) => Session.Package.FlowsealChecksUpdates = _checks.IsChecked == true;
        var ipset = Ui.Card("IPSET", Ui.VStack(8, _ipset.Panel, _ipsetNote, Ui.Wrap(_checks)),
            "Режим списка адресов lists\\ipset-all.txt, как его переключает service.bat. Настоящий список хранится в копии, пока выбран другой режим.");

        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(14, 12, 18, 14), Spacing = 12, Children = { state, strategy, games, ipset } },
        };

        // Each event only asks for a refresh; RefreshAsync ignores a request while another refresh
        // is running.
        Session.Refresh += () => _ = RefreshAsync();
        Session.BusyChanged += () => _ = RefreshAsync();
        Session.VersionsChanged += () => _ = RefreshAsync();
        Lang.Changed += () => _ = RefreshAsync();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Polls only while the page is visible and no operation runs; the events cover the rest.
        timer.Tick += (_, _) => { if (IsEffectivelyVisible && !Session.Busy) _ = RefreshAsync(); };
        timer.Start();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Looks up the selected chip's name among the package's current strategies. It is null when
    /// there are no chips, nothing is selected or that name is gone.
    /// </summary>
    private Strategy? Selected() => Session.Package.Strategies().FirstOrDefault(s => s.Name == _strategies?.Selected);

    private async Task RunAsync(bool service)
    {
        if (Selected() is not { } strategy) { Session.Notify("Стратегий нет: установите Zapret.", Level.Warn); return; }
        string args;
        // ReadArguments may throw; its message is shown and nothing is started.
        try { args = Session.Package.ReadArguments(strategy); }
        catch (Exception e) { Session.Notify(e.Message, Level.Bad); return; }
        if (service) await Actions.InstallServiceAsync(args, strategy.Name);
        else await Actions.RunAsync(args, strategy.Name);
    }

    private void ToField()
    {
        if (Selected() is not { } strategy) return;
        try { Session.EditInField(new ConfigUnit { Title = strategy.Name, Args = Session.Package.ReadArguments(strategy), Source = strategy.Name }); }
        catch (Exception e) { Session.Notify(e.Message, Level.Bad); }
    }

    private async Task RefreshAsync()
    {
        // Timer, events and language changes may all ask at once; a refresh in progress is enough.
        if (_busyRefresh) return;
        _busyRefresh = true;
        try
        {
            var package = Session.Package;
            // Service, process, driver and package-file reads all run on the thread pool in one
            // tuple so the page doesn't stall; controls are set only after the await.
            var (state, service, strategy, runs, driver, games, ipset, backup, checks) = await Task.Run(() => (
                Actions.StateOf("zapret"), ZapretService.State(), ZapretService.InstalledStrategy(), Bypass.Running("winws"),
                Driver.State(), package.ReadGameFilter(), package.ReadIpset(), package.HasIpsetBackup, package.FlowsealChecksUpdates));
            // Installed here means the folder and service.bat both exist. The version line, the
            // install button and the game and IPSet cards use this, while the run buttons use
            // state.Installed.
            var installed = package.Exists && File.Exists(package.ServiceBat);

            _path.Text = package.Dir;
            _installed.Text = installed ? (state.Version.Length > 0 ? state.Version : "?") : Lang.T("не установлен");
            _latest.Text = state.Latest.Length == 0 ? Lang.T("на GitHub: неизвестно") : Lang.F("на GitHub: {0}", state.Latest);
            // Newer false (up to date) shows Run and an unknown Newer shows CrumbInk. The dot
            // shows UpdateInk when the package isn't installed or a newer release exists.
            Ui.SetDot(_latestDot, installed && state.Newer != true ? (state.Newer == false ? "Run" : "CrumbInk") : "UpdateInk");
            // Not installed gives install, newer available gives update, and anything else gives
            // reinstall. The run and warn classes below follow the same split.
            Ui.SetLabel(_install, Lang.T(!installed ? "УСТАНОВИТЬ" : state.Newer == true ? "ОБНОВИТЬ" : "ПЕРЕУСТАНОВИТЬ"));
            Ui.SetClass(_install, "run", !installed || state.Newer == true);
            Ui.SetClass(_install, "warn", installed && state.Newer != true);

            // A running winws process is shown first, with the first PID found. Failing that, the
            // service state is shown with its installed strategy, and otherwise not running.
            _running.Text = runs.Count > 0 ? Lang.F("работает (PID {0})", runs[0].Pid)
                : service != "" ? Lang.F("служба zapret: {0}{1}", service, strategy.Length > 0 ? " (" + strategy + ")" : "")
                : Lang.T("не работает");
            Ui.SetDot(_runDot, state.Running ? "Run" : "CrumbInk");

            // The chips are rebuilt only when the package's strategies change (install, update).
            var names = installed ? package.Strategies().Select(s => s.Name).ToList() : [];
            // The null check covers the first refresh: with no strategies the joined names are
            // empty and equal the empty _shown, and no chips would be built.
            if (string.Join("\n", names) != _shown || _strategies is null)
            {
                _shown = string.Join("\n", names);
                // Each chip's id and label are the strategy name, and the first selection is
                // state.What. The old group is dropped with its handler.
                _strategies = new Ui.ChipGroup(names.Select(n => (n, n, Lang.F("Стратегия {0}.bat", n))), state.What, wrap: true);
                // Picking a chip saves it as LastStrategy at once and tells the session.
                _strategies.Changed += id => { Session.Settings.LastStrategy = id; Session.Settings.Save(); Session.Changed(); };
                _strategyBox.Child = names.Count > 0 ? _strategies.Panel : Ui.Note(Lang.T("Стратегий нет: установите Zapret."));
            }

            // Turns the file's two flags back into a chip id, the reverse of the Changed handler
            // above.
            _games.Select(games.Tcp && games.Udp ? "all" : games.Tcp ? "tcp" : games.Udp ? "udp" : "off", false);
            _ipset.Select(ipset.ToString(), false);
            _ipsetNote.Text = Lang.T(ipset switch
            {
                IpsetMode.Loaded => "Сейчас: обход по списку адресов.",
                IpsetMode.None => backup ? "Сейчас: список выключен, настоящий хранится в копии." : "Сейчас: список выключен.",
                _ => "Сейчас: подходит любой адрес — обход по всем адресам из фильтров стратегии.",
            });
            _checks.IsChecked = checks;

            // Every button is disabled while another operation runs; BusyChanged triggers another
            // refresh when it ends.
            var free = !Session.Busy;
            _install.IsEnabled = free;
            _run.IsEnabled = _service.IsEnabled = _toField.IsEnabled = free && state.Installed;
            _stop.IsEnabled = free && state.Running;
            // Only a running or starting service can be stopped, while removal needs just an
            // existing service entry.
            _stopService.IsEnabled = free && service is "RUNNING" or "START_PENDING";
            _removeService.IsEnabled = free && service != "";
            _stopDriver.IsEnabled = free && driver == "RUNNING";
            _removeDriver.IsEnabled = free && driver != "";
            _uninstall.IsEnabled = free && package.Exists;
            _games.Panel.IsEnabled = _ipset.Panel.IsEnabled = _checks.IsEnabled = free && installed;
        }
        finally { _busyRefresh = false; }
    }
}
