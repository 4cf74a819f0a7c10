/*
 * Builds the ByeDPI page: a status card, a connection card whose argument and port fields feed the
 * ciadpi.exe launch, and a card that edits ByeDPI Manager's own settings file. The constructor
 * fills fields from Session.Settings and publishes the current strategy to Actions through two
 * delegates. Session events, language changes and a timer all funnel into RefreshAsync, which
 * probes install and run state on a worker thread and then sets labels, dots and button
 * enablement. Every write to the Manager file loads the file, overlays only the fields this view
 * owns, and saves. Writes are refused while the Manager window runs, because that window rewrites
 * the file when it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElteLin.Core;

namespace ElteLin.Views;

public sealed class ByeDpiView : UserControl
{
    readonly TextBlock _path, _installed, _latest, _status;
    readonly Ellipse _latestDot, _statusDot;
    readonly Button _install, _connect, _disconnect, _manager, _redist, _disconnect2, _uninstall;
    readonly TextBox _args, _port;
    readonly TextBlock _listNote;
    Ui.ChipGroup _listMode;
    Ui.ChipGroup _route;
    readonly TextBox _apps;
    readonly ToggleButton _lan, _autoConnect, _startMinimized, _minimizeToTray;
    readonly TextBlock _managerNote;
    /// <summary>
    /// Set while RefreshAsync is in flight, so overlapping calls from the timer and events return
    /// at once and are not queued.
    /// </summary>
    bool _busyRefresh;
    /// <summary>
    /// Stored so RefreshAsync can disable the whole Manager card while ByeDPI is not installed;
    /// assigned before the first refresh runs.
    /// </summary>
    Border _managerCard;

    public ByeDpiView()
    {
        _path = Ui.Text("", "mono");
        _installed = Ui.Text("");
        _latest = Ui.Text("");
        _status = Ui.Text("");
        _latestDot = Ui.Dot("CrumbInk", 9);
        _statusDot = Ui.Dot("CrumbInk", 9);
        // This second stop button sits in the status card and does the same as _disconnect;
        // RefreshAsync gives both the same enabled state.
        _disconnect2 = Ui.Btn("ОТКЛЮЧИТЬ", () => Actions.StopEngineAsync("byedpi"), "warn", "Останавливает ciadpi.exe и возвращает прежние настройки прокси.");
        _uninstall = Maintenance.Uninstall("byedpi");
        _args = Ui.Field(true);
        _port = Ui.Field(false);
        _listNote = Ui.Note("");

        _apps = Ui.Field(true, 110);
        _lan = Ui.Chip("ПРОКСИРОВАТЬ ЛОКАЛЬНЫЙ ТРАФИК (LAN)",
            "ProxiFyre не обходит локальную сеть: по умолчанию трафик к адресам локальной сети идёт мимо ByeDPI. Включите, если он тоже должен идти через прокси.", true);
        _autoConnect = Ui.Chip("ПОДКЛЮЧАТЬСЯ ПРИ ЗАПУСКЕ", "Окно ByeDPI Manager само включает подключение, когда запускается.", true);
        _startMinimized = Ui.Chip("ЗАПУСКАТЬ СВЁРНУТЫМ", "Окно ByeDPI Manager при запуске сразу сворачивается.", true);
        _minimizeToTray = Ui.Chip("СВОРАЧИВАТЬ В ТРЕЙ", "Окно ByeDPI Manager при сворачивании уходит в область уведомлений, а не остаётся на панели задач.", true);
        _managerNote = Ui.Note("");

        _install = Ui.Btn("УСТАНОВИТЬ", () => Actions.UpdateAsync("byedpi"), "run",
            "Скачивает последний пакет ByeDPI Manager «All in One» (окно управления, ciadpi.exe, ProxiFyre и установщики зависимостей) и кладёт его в Tools\\ByeDPI. Ваши настройки Manager (config) и списки проверки (proxytest) остаются как есть.");
        _manager = Ui.Btn("ОТКРЫТЬ MANAGER", OpenManager, "link",
            "Запускает ByeDPI Manager: его окно умеет подбирать стратегию, направлять через ByeDPI отдельные программы (режим ProxiFyre) и включать системный прокси.");
        _redist = Ui.Btn("ЗАВИСИМОСТИ", () => { if (Directory.Exists(ByeDpi.Redist)) Exec.Open(ByeDpi.Redist); },
            "small", "Открывает папку redist: в ней установщики Windows Packet Filter и Visual C++ 2022. Они нужны только для режима ProxiFyre в ByeDPI Manager. Для подключения из этого раздела не нужны.");

        var status = Ui.Card("СОСТОЯНИЕ", Ui.VStack(8,
            Ui.HStack(8, Ui.Text("Папка:", "caption"), _path,
                Ui.Btn("ОТКРЫТЬ", () => { if (Directory.Exists(ByeDpi.Dir)) Exec.Open(ByeDpi.Dir); }, "small")),
            Ui.HStack(10, Ui.Text("Версия:", "caption"), _installed, _latestDot, _latest,
                _install, Ui.Btn("ПРОВЕРИТЬ", () => Session.CheckVersionsAsync(true), "small")),
            Ui.Wrap(_disconnect2, _uninstall),
            Ui.Wrap(_manager, _redist),
            Ui.Note("Требуется .NET Framework 4.8 (в Windows 10 и 11 он уже есть).")),
            "ByeDPI — локальный прокси SOCKS5 (ciadpi.exe), который режет и подделывает проходящий через него трафик. ByeDPI Manager — окно управления им от example-author.",
            Ui.Wrap(Ui.Btn("РЕПОЗИТОРИЙ", () => Exec.Open("https://github.com/example-author/ByeDPIManager"), "small link",
                "ByeDPI Manager на GitHub: инструкция и история версий.")));

        _args.Text = Session.Settings.ByeArgs;
        // Returns are refused and text only wraps visually, and Args() collapses whitespace
        // anyway, so the stored strategy stays one line.
        _args.AcceptsReturn = false;
        _args.TextWrapping = TextWrapping.Wrap;
        _args.MinHeight = 64;
        _args.PlaceholderText =
            "-d1 -d3+s -s6+s -d9+s -s12+s -d15+s -s20+s -d25+s -s30+s -d35+s -r1+s -S -a1 -As -d1 -d3+s -s6+s -d9+s -s12+s -d15+s -s20+s -d25+s -s30+s -d35+s -S -a1";

        _port.Text = Session.Settings.ByePort.ToString();
        _port.Width = 70;
        Ui.Tip(_args, "Параметры ciadpi.exe — стратегия. Адрес и порт добавятся сами, если их здесь нет.");
        Ui.Tip(_port, "Порт локального прокси, если он не задан параметром -p.");

        _connect = Ui.Btn("ПОДКЛЮЧИТЬ", () => Actions.StartAsync("byedpi", ""), "run",
            "Запускает ciadpi.exe и направляет на него системный прокси Windows (socks5). Так работают браузеры и программы, которые уважают системный прокси. Не запускайте одновременно с ByeDPI Manager.");
        _disconnect = Ui.Btn("ОТКЛЮЧИТЬ", () => Actions.StopEngineAsync("byedpi"), "warn",
            "Останавливает ciadpi.exe и возвращает прежние настройки прокси.");

        var fromManager = Ui.Btn("ВЗЯТЬ ИЗ MANAGER", LoadFromManager, "small link",
            "Берёт параметры и порт из настроек ByeDPI Manager (Tools\\ByeDPI\\config\\settings.json).");
        var toManager = Ui.Btn("ОТДАТЬ В MANAGER", GiveToManager, "small link",
            "Записывает параметры и порт из полей выше в настройки ByeDPI Manager (Tools\\ByeDPI\\config\\settings.json): его окно будет запускаться с той же стратегией. Окно Manager должно быть закрыто.");
        var options = Ui.Btn("ПАРАМЕТРЫ…", () => { if (Session.Owner is { } o) ByeOptionsDialog.Show(o, _args); },
            "small link", "Все параметры ciadpi.exe с пояснениями. Кнопка «Вставить» ставит выбранный параметр в конец поля.");
        var command = Ui.Btn("КОМАНДА", () => _ = ShowCommandAsync(), "small link",
            "Показывает командную строку ciadpi.exe такой, какой она уйдёт при подключении (с ограничением по спискам, если оно включено), и находит, что помешает запуску. Ничего не запускает.");

        // A stored list mode other than "hosts" or "ipset" starts on the off chip, while
        // Session.Settings.ByeListMode keeps its stored value until the user picks a chip.
        _listMode = new Ui.ChipGroup([("", "ВЫКЛ", "Стратегия действует для всех сайтов, как обычно."),
            ("hosts", "ПО ДОМЕНАМ", "Стратегия действует только для доменов из файла hosts.txt (наборы из LISTS с доменами; поддомены учитываются). Для остальных сайтов трафик идёт как есть."),
            ("ipset", "ПО АДРЕСАМ", "Стратегия действует только для адресов из файла ipset.txt (наборы из LISTS с адресами). Для остальных трафик идёт как есть.")],
            Session.Settings.ByeListMode is "hosts" or "ipset" ? Session.Settings.ByeListMode : "", true);
        // A chip change is saved at once and the list note is rebuilt, so mode and warning never
        // disagree; Session.Changed then lets other listeners react.
        _listMode.Changed += id =>
        {
            Session.Settings.ByeListMode = id;
            Session.Settings.Save();
            UpdateListNote();
            Session.Changed();
        };
        Ui.Tip(_listNote, "Файлы лежат в Tools\\ByeDPI\\lists и пишутся из наборов раздела LISTS (DPI-инструмент BYEDPI должен быть включён там). ciadpi читает слова через пробел и перевод строки, комментариев у него нет, поэтому файлы только из записей.");

        var argsLabel = Ui.Text("Параметры:", "caption");
        argsLabel.VerticalAlignment = VerticalAlignment.Top;
        argsLabel.Margin = new Thickness(0, 6, 8, 0);
        // The Auto column sizes to the label and the star column gives the field the rest of the
        // width. The label aligns to the top with a 6-pixel top margin so it lines up with the
        // field's first line when the field wraps.
        var argsBlock = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(_args, 1);
        argsBlock.Children.Add(argsLabel);
        argsBlock.Children.Add(_args);

        var conn = Ui.Card("ПОДКЛЮЧЕНИЕ", Ui.VStack(8,
            argsBlock,
            Ui.HStack(8, Ui.Text("Порт:", "caption"), _port),
            Ui.HStack(10, Ui.Text("По спискам:", "caption"), _listMode.Panel),
            _listNote,
            Ui.HStack(10, Ui.Text("Прокси:", "caption"), _statusDot, _status),
            Ui.Wrap(_connect, _disconnect, options, fromManager, toManager, command),
            Ui.Note("Подключение меняет системный прокси Windows и при отключении возвращает прежний. Если в это время прокси изменит другая программа, при отключении он не трогается.")),
            "Простое подключение без окна Manager: ciadpi.exe плюс системный прокси. Для режима «отдельные программы через ByeDPI» (ProxiFyre) пользуйтесь ByeDPI Manager.");

        // Chip ids are the decimal Routing values: LoadManager selects by Routing.ToString(), and
        // ManagerFromFields parses the id back. "1" is only the initial pick before LoadManager
        // reads the file.
        _route = new Ui.ChipGroup([("0", "ВЫКЛ", "Окно Manager ничего не направляет через ByeDPI: ciadpi просто работает, а программы подключаются к нему сами."),
            ("1", "PROXIFYRE", "Через ByeDPI идут только программы из списка ниже, остальные — как обычно. Нужны драйвер Windows Packet Filter (кнопка ЗАВИСИМОСТИ) и права администратора."),
            ("2", "СИСТЕМНЫЙ ПРОКСИ", "Окно Manager включает системный прокси Windows на ciadpi: через него идут все программы, которые уважают системный прокси.")],
            "1", true);

        _apps.PlaceholderText = Lang.T("chrome.exe\nC:\\Games\\game.exe\nD:\\Torrents");
        Ui.Tip(_apps, "По одной программе в строке: имя процесса (chrome.exe), полный путь к exe или папка (тогда все программы из неё). Список действует в режиме PROXIFYRE.");
        var addFile = Ui.Btn("ФАЙЛ…", () => AddAppAsync(false), "small", "Выбрать exe программы и добавить его в список.");
        var addFolder = Ui.Btn("ПАПКА…", () => AddAppAsync(true), "small", "Выбрать папку: через ByeDPI пойдут все программы из неё.");
        var saveManager = Ui.Btn("СОХРАНИТЬ В MANAGER", SaveManager, "run",
            "Записывает режим, список программ и поведение в настройки ByeDPI Manager. Остальные его настройки (язык, горячая клавиша, история стратегий) не меняются. Окно Manager должно быть закрыто.");
        var reloadManager = Ui.Btn("ПРОЧИТАТЬ ЗАНОВО", () => LoadManager(true), "small",
            "Читает настройки из файла Manager ещё раз, отбрасывая несохранённое.");

        var managerCard = Ui.Card("НАСТРОЙКИ MANAGER", Ui.VStack(8,
            Ui.HStack(10, Ui.Text("Маршрутизация:", "caption"), _route.Panel),
            Ui.Wrap(_lan),
            Ui.Text("Программы через ProxiFyre (по одной в строке: имя процесса, путь к exe или папка):", "caption"),
            _apps,
            Ui.Wrap(addFile, addFolder),
            Ui.HStack(10, Ui.Text("Окно Manager:", "caption"), Ui.Wrap(_autoConnect, _startMinimized, _minimizeToTray)),
            Ui.Wrap(saveManager, reloadManager),
            _managerNote),
            "Настройки самого ByeDPI Manager (Tools\\ByeDPI\\config\\settings.json). Программа читает и пишет тот же файл, что и его окно, поэтому оба показывают одно и то же. Подключение из раздела выше этих настроек не использует.");

        _managerNote.Text = Lang.T("Manager читает файл при запуске и записывает при закрытии: закройте его окно, прежде чем сохранять. Запуск программ через ProxiFyre и подбор стратегий делает само окно Manager (ОТКРЫТЬ MANAGER); автозапуск с Windows тоже настраивается в нём.");

        // Fills the Manager card from the file once at construction, without a notification.
        LoadManager(false);

        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(14, 12, 18, 14), Spacing = 12, Children = { status, conn, managerCard } }
        };
        // Must be set before the RefreshAsync call at the end of the constructor, which reads it.
        _managerCard = managerCard;

        // Hands the Actions layer the normalized arguments and a port. A non-numeric port or one
        // outside 1–65535 falls back to the saved ByePort, so "70000" or "" yields
        // Session.Settings.ByePort. ShowCommandAsync and GiveToManager repeat this rule.
        Actions.ByeStrategy = () => (Args(), int.TryParse(_port.Text, out var p) && p is >= 1 and <= 65535 ? p : Session.Settings.ByePort);
        // Lets other code write a strategy into the field; the settings get the
        // whitespace-normalized form, not the raw text.
        Actions.PutByeArgs = text => { _args.Text = text; Session.Settings.ByeArgs = Args(); Session.Settings.Save(); };

        // The handlers discard RefreshAsync's task; the _busyRefresh guard makes a refresh
        // requested during another one a no-op.
        Session.Refresh += () => { UpdateListNote(); _ = RefreshAsync(); };
        Session.BusyChanged += () => _ = RefreshAsync();
        Session.VersionsChanged += () => _ = RefreshAsync();
        Lang.Changed += () => { UpdateListNote(); _ = RefreshAsync(); };

        // Polls every 4 seconds so ciadpi starting or exiting outside this view shows up. It is
        // skipped while the page is hidden or a session operation is busy.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += (_, _) => { if (IsEffectivelyVisible && !Session.Busy) _ = RefreshAsync(); };
        timer.Start();

        UpdateListNote();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Rebuilds the list note from the domain and address counts, formatted with group separators
    /// (N0). It appends a warning when BYEDPI is not a list target, and appends on a new line any
    /// problem ByeDpi.ListProblem reports for the current mode. The note turns amber exactly when
    /// such a problem exists.
    /// </summary>
    void UpdateListNote()
    {
        var mode = Session.Settings.ByeListMode;
        var st = ListLibrary.StatusOf("byedpi", Session.Package);
        var text = Lang.F("Списки ByeDPI: доменов {0} · адресов {1}", st.Domains.ToString("N0"), st.Ips.ToString("N0"));
        if (!Session.Settings.ListsTargets.Contains("byedpi")) text += " · " + Lang.T("запись в файлы ByeDPI выключена: включите BYEDPI в разделе LISTS");
        if (ByeDpi.ListProblem(mode) is { } problem) text += "\n" + Lang.T(problem);
        _listNote.Text = text;
        Ui.Ink(_listNote, ByeDpi.ListProblem(mode) is null ? "TextMuted" : "AmberInk");
    }

    /// <summary>
    /// Collapses every whitespace run, including newlines and tabs, to one space and trims; "-d1\n
    /// -s6 " becomes "-d1 -s6", and a null field becomes "".
    /// </summary>
    string Args() => Regex.Replace(_args.Text ?? "", @"\s+", " ").Trim();

    async Task ShowCommandAsync()
    {
        if (Session.Owner is not { } owner) return;
        var port = int.TryParse(_port.Text, out var parsed) && parsed is >= 1 and <= 65535 ? parsed : Session.Settings.ByePort;
        var mode = Session.Settings.ByeListMode;
        var args = ByeDpi.LimitToLists(ByeDpi.BuildArguments(Args(), "127.0.0.1", port), mode);
        var issues = new List<string>();
        if (!ByeDpi.Installed) issues.Add(Lang.T("ByeDPI не установлен."));
        if (ByeDpi.ListProblem(mode) is { } problem) issues.Add(Lang.T(problem));
        await Dialogs.Info(owner, "\"" + ByeDpi.Ciadpi + "\" " + args + "\n\n" + (issues.Count > 0 ? string.Join("\n", issues) : Lang.T("Проблем не найдено.")));
    }

    /// <summary>
    /// The probes (file checks, version read, process lookup, proxy backup flag) run on a worker
    /// thread. The code after the await assigns control properties from that snapshot.
    /// </summary>
    async Task RefreshAsync()
    {
        if (_busyRefresh) return;
        _busyRefresh = true;
        try
        {
            var (installed, version, running, manager, hasBackup) = await Task.Run(() =>
                (ByeDpi.Installed, ByeDpi.Version(), Bypass.Running("ciadpi").Count > 0, File.Exists(ByeDpi.Manager), SystemProxy.HasBackup));
            _path.Text = ByeDpi.Dir;
            _installed.Text = installed
                ? (version.Length > 0 ? version : "?")
                : Lang.T("не установлен");
            var latest = Session.Versions.ByeDpi;
            var newer = Session.Newer(version, latest);
            _latest.Text = latest.Length == 0 ? Lang.T("на GitHub: неизвестно") : Lang.F("на GitHub: {0}", latest);
            // The dot is "Run" when installed and known to be current, "CrumbInk" when installed
            // but the comparison is unknown (newer is null), and "UpdateInk" when not installed or
            // a newer release exists.
            Ui.SetDot(_latestDot, installed && newer != true ? (newer == false ? "Run" : "CrumbInk") : "UpdateInk");
            // Label and classes follow one rule: not installed gives УСТАНОВИТЬ, a known newer
            // release gives ОБНОВИТЬ, both styled "run". Anything else gives ПЕРЕУСТАНОВИТЬ styled
            // "warn"; the two classes never apply together.
            Ui.SetLabel(_install, Lang.T(!installed ? "УСТАНОВИТЬ" : newer == true ? "ОБНОВИТЬ" : "ПЕРЕУСТАНОВИТЬ"));
            Ui.SetClass(_install, "run", !installed || newer == true);
            Ui.SetClass(_install, "warn", installed && newer != true);
            _manager.IsEnabled = manager;
            _managerCard.IsEnabled = installed;
            _redist.IsEnabled = Directory.Exists(ByeDpi.Redist);
            // A running ciadpi counts as connected only when a system-proxy backup also exists.
            // Running without a backup means the proxy points elsewhere, so the status shows
            // amber.
            _status.Text = running && hasBackup
                ? Lang.T("подключено: системный прокси направлен на ciadpi.exe")
                : running ? Lang.T("ciadpi.exe работает, системный прокси не наш") : Lang.T("не подключено");
            Ui.SetDot(_statusDot, running && hasBackup ? "Run" : running ? "AmberInk" : "CrumbInk");
            var idle = !Session.Busy;
            _install.IsEnabled = idle;
            // Connect needs an idle session, an installed ByeDPI and no ciadpi already running.
            _connect.IsEnabled = idle && installed && !running;
            // Disconnect stays enabled when only a backup exists, so a saved proxy setting can
            // still be restored after ciadpi has exited.
            _disconnect.IsEnabled = _disconnect2.IsEnabled = idle && (running || hasBackup);
            _uninstall.IsEnabled = idle && Directory.Exists(ByeDpi.Dir);
        }
        finally { _busyRefresh = false; }
    }

    void OpenManager()
    {
        // Launches through the shell with the ByeDPI folder as working directory. Any launch
        // failure becomes a Bad notification instead of an exception.
        try { Process.Start(new ProcessStartInfo(ByeDpi.Manager) { WorkingDirectory = ByeDpi.Dir, UseShellExecute = true }); }
        catch (Exception ex) { Session.Notify(ex.Message, Level.Bad); }
    }

    /// <summary>
    /// Overwrites every Manager field from the file, dropping unsaved edits; tell adds a success
    /// notification, used by the reload button.
    /// </summary>
    void LoadManager(bool tell)
    {
        var s = ByeManagerSettings.Load();
        _route.Select(s.Routing.ToString(), false);
        _lan.IsChecked = s.Lan;
        _apps.Text = string.Join("\n", s.Apps);
        _autoConnect.IsChecked = s.AutoConnect;
        _startMinimized.IsChecked = s.StartMinimized;
        _minimizeToTray.IsChecked = s.MinimizeToTray;
        if (tell) Session.Notify(Lang.T("Настройки взяты из файла ByeDPI Manager"), Level.Ok);
    }

    /// <summary>
    /// Starts from the file's current contents so keys this view does not edit keep their values. A
    /// route id that fails to parse becomes 1.
    /// </summary>
    ByeManagerSettings ManagerFromFields()
    {
        var s = ByeManagerSettings.Load();
        s.Routing = int.TryParse(_route.Selected, out var r) ? r : 1;
        s.Lan = _lan.IsChecked == true;
        // Splitting on both '\n' and '\r' leaves empty pieces for CRLF text; Normalize receives
        // them together with the real entries.
        s.Apps = ByeManagerSettings.Normalize((_apps.Text ?? "").Split('\n', '\r'));
        s.AutoConnect = _autoConnect.IsChecked == true;
        s.StartMinimized = _startMinimized.IsChecked == true;
        s.MinimizeToTray = _minimizeToTray.IsChecked == true;
        return s;
    }

    /// <summary>
    /// The save is refused while the Manager window runs. After a successful write the fields are
    /// reloaded, so they show exactly what the file now holds.
    /// </summary>
    void SaveManager()
    {
        if (ManagerIsOpen()) return;
        try
        {
            ManagerFromFields().Save(false);
            Session.Notify(Lang.T("Настройки записаны в ByeDPI Manager"), Level.Ok);
            LoadManager(false);
        }
        catch (Exception ex) { Session.Notify(ex.Message, Level.Bad); }
    }

    /// <summary>
    /// Writes only Arguments and Port, on top of freshly loaded settings, using the same port
    /// fallback as the connection.
    /// </summary>
    void GiveToManager()
    {
        if (ManagerIsOpen()) return;
        try
        {
            var s = ByeManagerSettings.Load();
            s.Arguments = Args();
            s.Port = int.TryParse(_port.Text, out var p) && p is >= 1 and <= 65535 ? p : Session.Settings.ByePort;
            s.Save(true);
            Session.Notify(Lang.T("Параметры и порт записаны в ByeDPI Manager"), Level.Ok);
        }
        catch (Exception ex) { Session.Notify(ex.Message, Level.Bad); }
    }

    /// <summary>
    /// Returns true, after a warning, when the Manager process is running; callers then abort
    /// before writing.
    /// </summary>
    static bool ManagerIsOpen()
    {
        if (!ByeManagerSettings.ManagerRunning()) return false;
        Session.Notify("Окно ByeDPI Manager открыто: оно перезапишет файл при закрытии. Закройте его и повторите.", Level.Warn);
        return true;
    }

    /// <summary>
    /// A cancelled picker returns null or empty and changes nothing. Otherwise the path is appended
    /// to the current lines and the list goes through Normalize again before redisplay.
    /// </summary>
    async Task AddAppAsync(bool folder)
    {
        if (Session.Owner is not { } owner) return;
        string? path = folder ? await Dialogs.PickFolder(owner, Lang.T("Папка с программами для ByeDPI"))
            : await Dialogs.PickFile(owner, Lang.T("Программа для ByeDPI"), "Программы", ["*.exe"]);
        if (string.IsNullOrEmpty(path)) return;
        var list = ByeManagerSettings.Normalize((_apps.Text ?? "").Split('\n', '\r').Append(path));
        _apps.Text = string.Join("\n", list);
    }

    /// <summary>
    /// Reads the JSON directly and matches property names case-insensitively. It only fills the two
    /// fields; Session.Settings is not touched until something else saves them.
    /// </summary>
    void LoadFromManager()
    {
        var file = Path.Combine(ByeDpi.Dir, "config", "settings.json");
        try
        {
            if (!File.Exists(file)) { Session.Notify("У ByeDPI Manager пока нет сохранённых настроек: откройте его и настройте.", Level.Warn); return; }
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            {
                // GetString throws for a value that is neither string nor null, and unparsable
                // JSON throws too; the catch below reports both. A port that is not an Int32 is
                // skipped silently.
                if (p.Name.Equals("ByeDpiArguments", StringComparison.OrdinalIgnoreCase) && p.Value.GetString() is { } a)
                    _args.Text = a;
                if (p.Name.Equals("ByeDpiPort", StringComparison.OrdinalIgnoreCase) && p.Value.TryGetInt32(out var port))
                    _port.Text = port.ToString();
            }
            Session.Notify(Lang.T("Параметры взяты из ByeDPI Manager"), Level.Ok);
        }
        catch (Exception ex) { Session.Notify(ex.Message, Level.Bad); }
    }
}
