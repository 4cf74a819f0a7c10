/*
 * Builds the program's main window and keeps it in step with the state of the three applications
 * "zapret", "zapret2" and "byedpi". Two fields drive everything shown: _app, the selected
 * application, and _page, which is "app" or a tool id. ShowPage turns those two fields into page
 * visibility, toggle states, tool hints and the band colour. RefreshAsync fetches an EngineState
 * for each application off the UI thread into _states. ApplyLights and ApplyButtons then paint the
 * header dots, the UPDATE and START buttons and the tray menu from those states. A 4-second timer,
 * Session events and language changes call RefreshAsync. The header, the key handler and the tray
 * menu all navigate through GoApp, GoTool, Go and OpenTool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElteLin.Core;
using ElteLin.Views;

namespace ElteLin;

/// <summary>Status interface. The window acts on one application at a time — Zapret, ZAPRET 2 or
/// ByeDPI — chosen in the header; the tool pages and the UPDATE and START buttons follow that choice.</summary>
public sealed class MainWindow : Window
{
    //------------------------------------------------ pages
    private static readonly string[] AppIds = ["zapret", "zapret2", "byedpi"];
    /// <summary>
    /// The order of this array matters: the Ctrl+digit keys index AppIds followed by ToolIds. That
    /// gives ten ids, from zapret at 0 to about at 9.
    /// </summary>
    private static readonly string[] ToolIds = ["configs", "tune", "dns", "lists", "status", "diag", "about"];

    /// <summary>
    /// Title labels the buttons and Hint is the small line under a tool button. Tip becomes the
    /// tooltip, and View is the control placed in _body.
    /// </summary>
    private sealed record Page(string Id, string Title, string Hint, string Tip, Control View);
    /// <summary>app-bound tools: valid only while Zapret is the selected application</summary>
    private static readonly string[] ZapretOnly = ["configs", "diag"];
    /// <summary>
    /// Keyed by page id. Every AppIds and ToolIds entry must be added before the header and toolset
    /// are built, because they index this dictionary directly.
    /// </summary>
    private readonly Dictionary<string, Page> _pages = [];
    private readonly Dictionary<string, ToggleButton> _appSwitches = [];
    /// <summary>
    /// The trailing triangle of each application row. Its opacity, not its visibility, shows the
    /// running state, so the row never changes width.
    /// </summary>
    private readonly Dictionary<string, Control> _appRun = [];
    /// <summary>
    /// The status dot and version text under each application name, repainted by ApplyLights.
    /// </summary>
    private readonly Dictionary<string, (Ellipse Light, TextBlock Label)> _lights = [];
    /// <summary>
    /// Holds the bottom tool buttons and also the brand button under "about". ShowPage can then
    /// check and enable all of them in one loop.
    /// </summary>
    private readonly Dictionary<string, ToggleButton> _toolSwitches = [];
    /// <summary>
    /// Hint lines of the bottom tool buttons only; the brand button has none. ShowPage swaps each
    /// hint for "только Zapret" when the tool does not serve _app.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _toolHints = [];
    /// <summary>
    /// The header strip. ShowPage paints its border with the selected application's ink.
    /// </summary>
    private readonly Border _band = new();
    /// <summary>
    /// Every page view sits in the same cell of this grid, and ShowPage keeps exactly one visible.
    /// </summary>
    private readonly Grid _body = new();

    private readonly Border _journalBox = new();
    private readonly StackPanel _journal = new();
    private readonly ScrollViewer _journalScroll = new();
    private readonly TextBlock _notice = new();
    private readonly TextBlock _busyText = new();
    /// <summary>
    /// The 0 to 1 range means Session.Progress is shown as a fraction. A negative progress switches
    /// the bar to indeterminate instead.
    /// </summary>
    private readonly ProgressBar _busyBar = new() { Minimum = 0, Maximum = 1, Width = 170, Height = 6 };
    /// <summary>
    /// Hidden until Session.BusyChanged reports an operation in progress.
    /// </summary>
    private readonly StackPanel _busy = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
    private readonly ToggleButton _journalToggle = Ui.Chip("icon:scroll-text|JOURNAL");
    /// <summary>
    /// Clears the footer notice 14 seconds after the most recent notice. Each new notice restarts
    /// it.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(14) };
    /// <summary>
    /// Drives the periodic RefreshAsync, which is skipped while Session.Busy is set.
    /// </summary>
    private readonly DispatcherTimer _stateTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Runs the automatic list update once an hour after the window is built.
    /// </summary>
    private readonly DispatcherTimer _listsTimer = new() { Interval = TimeSpan.FromHours(1) };
    private readonly Button _update = new();
    private readonly Button _start = new();
    private readonly TextBlock _updateName = new() { Text = "UPDATE", HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _updateHint = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _startName = new() { Text = "START", HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _startHint = new() { HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Assigned in the constructor and used by ApplyLanguage to keep the chip selection in line
    /// when the language is set from elsewhere.
    /// </summary>
    private Ui.ChipGroup? _language;
    private Ui.ChipGroup? _theme;
    /// <summary>
    /// Play and stop glyphs beside START. ApplyButtons shows one of them at a time.
    /// </summary>
    private Control? _startPlay;
    private Control? _startStop;

    /// <summary>The selected application's accent ink, as an app.axaml resource name.</summary>
    private static string Ink(string app) => app switch
    {
        "zapret2" => "AppInkZapret2",
        "byedpi" => "AppInkByeDpi",
        _ => "AppInkZapret",
    };

    /// <summary>
    /// Always one of AppIds: restored from the settings at start-up and changed only through GoApp.
    /// </summary>
    private string _app = "zapret";
    /// <summary>
    /// "app" shows the selected application's own page; any other value is a tool id.
    /// </summary>
    private string _page = "app";
    /// <summary>
    /// Set while RefreshAsync runs. A second call in that time returns at once, so overlapping
    /// refreshes are dropped, not queued.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Empty until the first refresh completes. While the selected application has no entry,
    /// ApplyButtons disables both UPDATE and START.
    /// </summary>
    private Dictionary<string, EngineState> _states = [];

    public const string ProgramName = "ElteLin";

    /// <summary>True while DevShots takes shots or the BRITEREL_DEV_OFFSCREEN variable is set:
    /// the window is then kept off screen and out of the taskbar.</summary>
    private static bool Offscreen => DevShots.Dir is not null || Environment.GetEnvironmentVariable("BRITEREL_DEV_OFFSCREEN") == "1";

    //------------------------------------------------ tray
    private TrayIcon? _tray;
    /// <summary>
    /// Tray menu items, kept as fields so language, state and theme changes can rewrite their
    /// headers, enabled flags and icons.
    /// </summary>
    private NativeMenuItem? _trayShow;
    private NativeMenuItem? _trayStart;
    private NativeMenuItem? _trayStop;
    private NativeMenuItem? _trayExit;
    private readonly Dictionary<string, NativeMenuItem> _trayApps = [];

    /// <summary>
    /// Order matters in this constructor. Language, theme and font are applied before the views are
    /// built, and pages are registered before the header and toolset read _pages. Event handlers
    /// are attached before the first ShowPage and RefreshAsync.
    /// </summary>
    public MainWindow()
    {
        Title = ProgramName;
        Width = 1280;
        Height = 860;
        MinWidth = 1180;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Runs after the default size is set, so it only ever shrinks that size to the primary
        // screen's working area.
        FitToScreen();

        // The far negative position keeps the window off every monitor during shots and audits.
        if (Offscreen)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = false;
            ShowActivated = false;
            Position = new PixelPoint(-30000, -30000);
            // The position is set again once the window has opened, so the window ends up at the
            // off-screen spot after it is shown.
            Opened += (_, _) => Position = new PixelPoint(-30000, -30000);
        }

        //hairlines are snapped to whole device pixels for the current scaling, and again
        //whenever the window moves to a monitor with another scaling
        PixelGrid.Apply(RenderScaling);
        ScalingChanged += (_, _) => PixelGrid.Apply(RenderScaling);

        // Wraps one header section in a border with the "piece" style class.
        static Border Piece(Control child) => new Border { Child = child }.Classed("piece");

        #region window icon
        // A missing or unreadable icon asset is ignored and the window keeps its default icon.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new System.Uri("avares://ElteLin/Assets/app.ico"))); } catch { }
        #endregion

        #region pages
        // Language, theme and font step come from the saved settings before any view below is
        // constructed.
        Session.Owner = this;
        Lang.Set(Session.Settings.LanguageInUse);
        App.SetTheme(Session.Settings.Theme);
        App.SetFontStep(Session.Settings.FontStep);
        // The three application pages get an empty Hint, because their header rows show live
        // version text from ApplyLights instead.
        Add("zapret", "ZAPRET", "", "Zapret (Flowseal): установка и обновление, запуск стратегии, служба, фильтры игр и IPSet. Переключает всё окно на этот DPI-инструмент.", new ZapretView());
        Add("zapret2", "ZAPRET 2", "", "zapret2 (bol-van): установка, обновление, подключение. Переключает всё окно на этот DPI-инструмент.", new Zapret2View());
        Add("byedpi", "BYEDPI", "", "ByeDPI и ByeDPI Manager: установка, обновление, подключение. Переключает всё окно на этот DPI-инструмент.", new ByeDpiView());
        Add("configs", "CONFIGS", "поле и кэш", "Поле конфигурации и кэш до 200 конфигураций с закреплением и удалением.", new ConfigsView());
        Add("tune", "СТРАТЕГИИ", "подбор", "Подбор стратегий для DPI-инструмента, выбранного вверху: варианты по очереди проверяются на сайтах, лучшие — сверху.", new TuneView());
        Add("dns", "DNS", "режимы", "Режимы DNS: безопасный DNS (DoH) для всех программ — готовые провайдеры или свой сервер, — проверка серверов и возврат прежних настроек.", new DnsView());
        Add("lists", "LISTS", "списки, hosts", "Готовые списки для России с GitHub (обновляются каждый день), свои списки, импорт и экспорт, список IPSet, файл hosts.", new ListsView());
        Add("status", "ЖУРНАЛ", "DPI-инструменты", "Живой журнал DPI-инструментов: что печатают winws, winws2 и ciadpi, когда программа их запускает, и журнал окна ByeDPI Manager.", new StatusView());
        Add("diag", "DIAGNOSTICS", "проверки", "Проверка причин, по которым zapret не работает.", new DiagView());
        Add("about", "ABOUT", "о программе", "О программе, ссылки, клавиши, настройки.", new AboutView());
        #endregion

        #region header
        //the 26 px program icon beside the name and version
        var icon = new Image { Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Center };
        // If the bitmap cannot be loaded, the image simply stays empty beside the name.
        try { icon.Source = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(new System.Uri("avares://ElteLin/Assets/app.png"))); } catch { }
        var name = new TextBlock { Text = ProgramName.ToUpperInvariant(), FontSize = 15, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        var version = new TextBlock { Text = AboutView.Version, VerticalAlignment = VerticalAlignment.Center }.Classed("caption");
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 8, 0), Children = { icon, name, version } };
        //the brand button opens the ABOUT page
        var about = new ToggleButton { Content = brand }.Classed("brand");
        AutomationProperties.SetName(about, "ABOUT");
        ToolTip.SetTip(about, _pages["about"].Tip + "\nЕщё раз — вернуться к приложению.");
        about.Click += (_, _) => GoTool("about");
        // Registered like a tool button, so GoTool's second-click-returns behaviour and ShowPage's
        // checking apply to it too.
        _toolSwitches["about"] = about;
        var left = Piece(about);

        var caption = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // One switch per application. A separator column goes between neighbours, so the three
        // switches share the width equally.
        foreach (var id in AppIds)
        {
            var p = _pages[id];
            // Starts in the neutral ink until the first refresh gives ApplyLights a state to
            // colour it with.
            var light = Ui.Dot("CrumbInk", 8);
            var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch, TextTrimming = TextTrimming.CharacterEllipsis }.Classed("hint");
            var title = new TextBlock { Text = p.Title, FontSize = 13, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
            Ui.PixelWord(title);
            Ui.PixelWord(hint);
            /*one row: a hidden triangle, the icon, the name and the trailing triangle that lights up
             while the application runs; the hidden leading one keeps the name centred*/
            var glyph = Ui.Icon(id == "zapret2" ? "braces" : id == "byedpi" ? "waypoints" : "shield", 16, false);
            var run = Ui.Icon("play", 11, true, "Run");
            run.Opacity = 0;
            // An invisible copy of the trailing triangle on the left. It balances the row so the
            // name stays centred whichever triangle is lit.
            var lead = Ui.Icon("play", 11, true, "Run");
            lead.Opacity = 0;
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center, Children = { lead, glyph, title, run } };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Children = { light, hint } };
            var box = new Border { CornerRadius = new CornerRadius(7, 0, 0, 7) }.Classed("marker");
            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(11, 0, 14, 0), Spacing = 1, Children = { line, stack } };
            //two columns so the marker bar hugs the content instead of spanning the whole button
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { box, content } };
            Grid.SetColumn(box, 0);
            Grid.SetColumn(content, 1);
            // The id is added as a style class, so each switch can take its own application's
            // styling.
            var sw = new ToggleButton { Content = row }.Classed("app").Classed(id);
            AutomationProperties.SetName(sw, p.Title);
            ToolTip.SetTip(sw, p.Tip + "\n\n" + "Слева от версии: зелёная точка — версия последняя, оранжевая — не установлено или вышла новая, серая — GitHub не ответил. Зелёный треугольник у названия — приложение работает сейчас.");
            sw.Click += (_, _) => GoApp(id);
            _appSwitches[id] = sw;
            _lights[id] = (light, hint);
            _appRun[id] = run;
            // Worked example: the first switch finds no columns and takes column 0. The second
            // adds a separator at column 1 and takes column 2; the third uses columns 3 and 4. The
            // result is five columns: star, auto, star, auto, star.
            if (caption.ColumnDefinitions.Count > 0)
            {
                var slash = new Border().Classed("vsep2");
                Grid.SetColumn(slash, caption.ColumnDefinitions.Count);
                caption.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                caption.Children.Add(slash);
            }
            Grid.SetColumn(sw, caption.ColumnDefinitions.Count);
            caption.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            caption.Children.Add(sw);
        }
        var middle = Piece(caption);
        ToolTip.SetTip(middle, "Приложения — это не настройки, а полное переключение DPI-инструмента под окном: у каждого свои файлы, своё подключение и своё значение кнопок UPDATE и START внизу. Работать может любой из них; цвет линии под заголовком показывает, какой выбран.");

        #region языки, тема, мельче/А/крупнее, трей
        // Each tuple is id, label and tooltip. The current language id preselects a chip.
        var languages = new Ui.ChipGroup([("ru", "RU", "Русский"), ("en", "EN", "English")], Session.Settings.LanguageInUse);
        languages.Changed += id => ApplyLanguage(id);
        _language = languages;
        var themes = new Ui.ChipGroup(
        [
            ("dark", "icon:moon", "Тёмная тема"),
            ("light", "icon:sun", "Светлая тема"),
        ], Session.Settings.Theme);
        themes.Changed += id => ApplyTheme(id);
        _theme = themes;
        // The chip ids are the FontStep values as text, so int.Parse in the handler turns them
        // straight back into -1, 0 or 1.
        var zoom = new Ui.ChipGroup(
        [
            ("-1", "a", "Мельче"),
            ("0", "A", "Обычный размер шрифта"),
            ("1", "A+", "Крупнее"),
        ], Session.Settings.FontStep.ToString());
        zoom.Changed += id =>
        {
            // The step is saved before it is applied, so the choice survives a restart.
            Session.Settings.FontStep = int.Parse(id);
            Session.Settings.Save();
            App.SetFontStep(Session.Settings.FontStep);
        };
        foreach (var panel in new[] { languages.Panel, themes.Panel, zoom.Panel })
            panel.VerticalAlignment = VerticalAlignment.Center;
        var settings = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 2, 0), Children =
        {
            languages.Panel,
            new Border { Margin = new Thickness(2, 0, 6, 0) }.Classed("vsep2"),
            themes.Panel,
            zoom.Panel,
        } };
        // Gives the tray-hiding action a button in the header's settings area.
        var minimise = Ui.Btn("icon:arrow-down-to-line", HideToTray, "small", "Спрятать окно в трей. Программа и обход работают дальше. Вернуть окно — щелчком по значку в трее или его пунктом «Показать окно»; в том же меню запуск, остановка, выбор инструмента и выход.");
        minimise.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(minimise, "В ТРЕЙ");
        settings.Children.Add(new Border { Margin = new Thickness(2, 0, 6, 0) }.Classed("vsep2"));
        settings.Children.Add(minimise);
        var right = Piece(settings);
        #endregion

        //brand on the left, applications in the middle, settings on the right
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(10, 8), ColumnSpacing = 10 };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(middle, 1);
        Grid.SetColumn(right, 2);
        header.Children.Add(left);
        header.Children.Add(middle);
        header.Children.Add(right);
        _band.Classes.Add("band");
        _band.Child = header;
        #endregion

        #region body
        // All views are added hidden; the ShowPage call near the end of the constructor reveals
        // the first one.
        foreach (var p in _pages.Values)
        {
            p.View.IsVisible = false;
            _body.Children.Add(p.View);
        }
        #endregion

        #region journal
        _journalScroll.Content = _journal;
        _journalScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        #endregion

        #region footers
        // The copy task is started and discarded, so the click handler returns at once.
        var copyLog = Ui.Btn("КОПИРОВАТЬ", () => _ = CopyJournalAsync(), "small", "Копирует журнал в буфер обмена.");
        // Clears only the on-screen lines. The journal file is not touched here.
        var clearLog = Ui.Btn("ОЧИСТИТЬ", () => _journal.Children.Clear(), "small", "Очищает окно журнала. Файл журнала за день остаётся в ._runtime\\logs.");
        var folder = Ui.Btn("ПАПКА ЖУРНАЛОВ", () => Exec.Open(Paths.Logs), "small", "Открыть папку с файлами журнала: по одному на день.");
        var logTitle = Ui.Text("ЖУРНАЛ", "cardtitle");
        logTitle.VerticalAlignment = VerticalAlignment.Center;
        logTitle.Margin = new Thickness(0, 0, 10, 5);
        var logHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(10, 6, 10, 0), Children = { logTitle, copyLog, clearLog, folder } };
        var logGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(logHeader, 0);
        Grid.SetRow(_journalScroll, 1);
        _journalScroll.Margin = new Thickness(10, 0, 10, 8);
        logGrid.Children.Add(logHeader);
        logGrid.Children.Add(_journalScroll);
        _journalBox.Child = logGrid;
        // A fixed height, hidden at first. Its grid row is Auto, so the row takes no room while
        // the journal is hidden.
        _journalBox.Height = 210;
        _journalBox.IsVisible = false;
        _journalBox.Classes.Add("bar");

        var docs = Ui.Btn("F1 DOCS", () => OpenDocs(), "small", "Руководство пользователя (README и USER_GUIDE) на языке интерфейса.");
        _journalToggle.Click += (_, _) => ToggleJournal();
        ToolTip.SetTip(_journalToggle, "Показать или скрыть журнал: всё, что делает программа, и вывод winws.exe. Ctrl+J.");
        _notice.Classes.Add("caption");
        _notice.TextTrimming = TextTrimming.CharacterEllipsis;
        _notice.VerticalAlignment = VerticalAlignment.Center;
        _busyText.Classes.Add("caption");
        _busyText.VerticalAlignment = VerticalAlignment.Center;
        // Cancels through Session.CancelOperation; the busy panel hides when Session reports
        // BusyChanged.
        var cancel = Ui.Btn("СТОП", () => Session.CancelOperation(), "small warn", "Останавливает выполняемую операцию.");
        cancel.Margin = new Thickness(0);
        _busyBar.VerticalAlignment = VerticalAlignment.Center;
        _busy.Children.Add(_busyText);
        _busy.Children.Add(_busyBar);
        _busy.Children.Add(cancel);

        // Footer columns: docs button, notice text filling the middle, busy panel, then the
        // journal toggle.
        var bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(12, 6, 12, 0), ColumnSpacing = 12 };
        docs.Margin = new Thickness(0);
        _journalToggle.Margin = new Thickness(0);
        Grid.SetColumn(docs, 0);
        Grid.SetColumn(_notice, 1);
        Grid.SetColumn(_busy, 2);
        Grid.SetColumn(_journalToggle, 3);
        bottom.Children.Add(docs);
        bottom.Children.Add(_notice);
        bottom.Children.Add(_busy);
        bottom.Children.Add(_journalToggle);

        var toolset = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // "about" is left out here because the brand button in the header already opens it.
        foreach (var tid in ToolIds.Where(t => t != "about"))
        {
            var p = _pages[tid];
            // The hint is given to Lang.Follow and also stored, so that ShowPage can replace its
            // text per application.
            var hint = Hint(p.Hint);
            Lang.Follow(hint);
            _toolHints[tid] = hint;
            var label = new StackPanel { Children = { NameRow(ToolIcon(tid), p.Title), hint } };
            var button = new ToggleButton { Content = label, MinWidth = 96 }.Classed("nav");
            button.Margin = new Thickness(0, 0, 6, 6);
            AutomationProperties.SetName(button, p.Title);
            var zapretOnly = ZapretOnly.Contains(tid);
            ToolTip.SetTip(button, p.Tip + (zapretOnly ? "\nТолько для Zapret: на ZAPRET 2 и BYEDPI кнопка серая." : "") + "\nЕщё раз — вернуться к приложению.");
            // Lets a greyed Zapret-only button still show its tooltip explaining why it is grey.
            if (zapretOnly) ToolTip.SetShowOnDisabled(button, true);
            button.Click += (_, _) => GoTool(tid);
            _toolSwitches[tid] = button;
            toolset.Children.Add(button);
        }

        #region bottom
        /*the main actions UPDATE and START, each with a description below its label. They follow
        the selected application: UPDATE installs or updates it, START runs it (or stops it while
        it runs).*/
        _updateHint.Classes.Add("hint");
        _startHint.Classes.Add("hint");
        //play and stop glyphs beside START: one is shown at a time, the other takes no space
        _startPlay = Ui.Icon("play", 13, false);
        // Created alongside the play glyph; only one of the two is shown, starting with play.
        _startStop = Ui.Icon("square", 13, false);
        _startStop.IsVisible = false;
        var updateButton = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Children = { Ui.Icon("refresh-cw", 13, false), _updateName } };
        var startButton = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Children = { _startPlay, _startStop, _startName } };
        _updateName.VerticalAlignment = VerticalAlignment.Center;
        _startName.VerticalAlignment = VerticalAlignment.Center;
        Ui.PixelWord(_updateName);
        Ui.PixelWord(_startName);
        _update.Content = new StackPanel { Children = { updateButton, _updateHint } };
        _start.Content = new StackPanel { Children = { startButton, _startHint } };
        foreach (var act in new[] { _update, _start })
        {
            act.Classes.Add("act");
            act.Margin = new Thickness(0, 0, 0, 6);
        }
        _update.Classes.Add("update");
        _start.Classes.Add("run");
        AutomationProperties.SetName(_update, "UPDATE");
        AutomationProperties.SetName(_start, "START");
        // The lambda reads _app at click time, so UPDATE always acts on the application selected
        // at that moment.
        _update.Click += (_, _) => Actions.UpdateAsync(_app);
        // The start-or-stop task is discarded; the button state follows through RefreshAsync and
        // the busy events.
        _start.Click += (_, _) => StartOrStopAsync();
        ToolTip.SetTip(_update, "Ставит или обновляет приложение, выбранное вверху: Zapret (Flowseal), zapret2 или ByeDPI Manager. Серая — обновлять нечего.");
        ToolTip.SetTip(_start, "Запускает приложение, выбранное вверху: стратегию Zapret, zapret2 или подключение ByeDPI. Когда оно работает, кнопка останавливает его.");
        var separator = new Border().Classed("vsep");
        separator.Margin = new Thickness(8, 4, 8, 10);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Children = { _update, separator, _start } };
        actions.VerticalAlignment = VerticalAlignment.Center;

        // Tool buttons wrap in the star column; UPDATE and START keep their natural width on the
        // right.
        var dock = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(12, 8, 12, 2) };
        dock.ColumnSpacing = 16;
        Grid.SetColumn(toolset, 0);
        Grid.SetColumn(actions, 1);
        dock.Children.Add(toolset);
        dock.Children.Add(actions);
        var controlBar = new Border { Child = new StackPanel { Children = { bottom, dock } } }.Classed("bar");
        #endregion

        //band, pages, journal and the control bar, top to bottom
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto") };
        // Row order top to bottom: header band, page body, journal (Auto, so it collapses when
        // hidden), control bar.
        Grid.SetRow(_band, 0);
        Grid.SetRow(_body, 1);
        Grid.SetRow(_journalBox, 2);
        Grid.SetRow(controlBar, 3);
        root.Children.Add(_band);
        root.Children.Add(_body);
        root.Children.Add(_journalBox);
        root.Children.Add(controlBar);
        Content = root;
        #endregion

        #region events
        // Log lines are passed through Session.UI before they are added to the journal panel.
        Log.Line += (time, level, text) => Session.UI(() => AddJournal(time, level, text));
        // Shows the latest notice in a colour chosen by its level and restarts the clear timer. A
        // new notice therefore always gets the full 14 seconds.
        Session.Notice += (text, level) =>
        {
            _notice.Text = text;
            Ui.Ink(_notice, level switch
            {
                Level.Ok => "Run",
                Level.Warn => "AmberInk",
                Level.Bad => "BurnInk",
                _ => "TextMuted",
            });
            _noticeTimer.Stop();
            _noticeTimer.Start();
        };
        // A one-shot timer: it clears the text and stops until the next notice starts it again.
        _noticeTimer.Tick += (_, _) => { _notice.Text = ""; _noticeTimer.Stop(); };
        // Besides showing or hiding the busy panel, this reruns ApplyButtons, which disables
        // UPDATE, START and the tray start and stop items while busy.
        Session.BusyChanged += () =>
        {
            _busy.IsVisible = Session.Busy;
            _busyText.Text = Session.BusyText;
            // A negative Session.Progress means unknown progress. The value is only written when
            // it is 0 or more, so the bar keeps its last known value otherwise.
            _busyBar.IsIndeterminate = Session.Progress < 0;
            if (Session.Progress >= 0) _busyBar.Value = Session.Progress;
            ApplyButtons();
        };
        Session.ProgressChanged += () =>
        {
            _busyBar.IsIndeterminate = Session.Progress < 0;
            if (Session.Progress >= 0) _busyBar.Value = Session.Progress;
        };
        // Version and refresh events both re-read all application states.
        Session.VersionsChanged += () => _ = RefreshAsync();
        Session.Refresh += () => _ = RefreshAsync();
        // Goes straight to the configs page without OpenTool, so it skips the check that limits
        // that page to "zapret".
        Session.EditRequested += _ =>
        {
            _page = "configs";
            ShowPage();
        };
        Lang.Changed += () => _ = RefreshAsync();
        // Polling is skipped during an operation, so the poll does not query states while the
        // operation is running.
        _stateTimer.Tick += (_, _) => { if (!Session.Busy) _ = RefreshAsync(); };
        _stateTimer.Start();
        KeyDown += OnKey;
        Closing += (_, _) => OnClosing();
        // Hides the tray icon once the window has closed.
        Closed += (_, _) =>
        {
            //the tray icon goes with the window
            if (_tray is not null) _tray.IsVisible = false;
        };
        #endregion

        // Built after the events are attached, but before _app is restored from the settings
        // below.
        BuildTray();
        // The callback is posted to the UI thread before ShowFromTray touches the window.
        SingleInstance.Listen(() => Avalonia.Threading.Dispatcher.UIThread.Post(ShowFromTray));

        // A missing or unknown saved section falls back to "zapret", so _app is always a valid
        // AppIds entry.
        _app = Session.Settings.Section is string s && AppIds.Contains(s) ? s : "zapret";
        ShowPage();
        Lang.Walk(this);
        _ = RefreshAsync();
        // The hourly automatic list update; its task is discarded.
        _listsTimer.Tick += (_, _) => _ = Session.AutoUpdateListsAsync();
        _listsTimer.Start();
        // Work that needs the opened window: the delayed first list update, the optional version
        // check, the MY SITES start-up and the administrator warning.
        Opened += (_, _) =>
        {
            /*the first list update waits 25 seconds after the window opens; shots and audits
            leave the machine's lists alone.*/
            if (DevShots.Dir is null && DevAudit.Dir is null) DispatcherTimer.RunOnce(() => Session.AutoUpdateListsAsync(), TimeSpan.FromSeconds(25));
            // The version check runs only when CheckOnStart is enabled in the settings.
            if (Session.Settings.CheckOnStart) Session.CheckVersionsAsync(false);
            var sets = Session.Sets;
            if (DevShots.Dir is not null && sets.MySitesNew)
            {
                //a shot shows MY SITES filled with every known service
                sets.MySites.Services = ListLibrary.Services.Select(s => s.Id).ToList();
                // Count is recomputed from the lines the filled list now produces.
                sets.MySites.Count = sets.Lines(sets.MySites).Count;
            }
            else if (DevShots.Dir is null && DevAudit.Dir is null)
            {
                //a new MY SITES list gets its starter entries; the lists are written when needed
                var fresh = sets.MySitesNew;
                // Checked once and reused, because StartMySites is called on a fresh list before
                // it is applied.
                if (fresh) sets.StartMySites(Session.Package);
                // Lists are written when MY SITES was fresh or when any enabled item is one that
                // IsVpn accepts. Otherwise the existing lists are left as they are.
                if (fresh || sets.Items.Any(i => i.Enabled && sets.IsVpn(i))) Session.ApplyLists();
            }
            // A warning only; the window still opens and works without administrator rights.
            if (!Exec.IsAdmin) Session.Notify("Программа запущена без прав администратора: обход, служба и DNS работать не будут. Запустите её через Start.exe.", Level.Warn);
            if (DevShots.Dir is not null) DevShots.RunAsync(this);
            if (DevAudit.Dir is not null) DevAudit.RunAsync(this);
        };
    }

    #region window
    /// <summary>
    /// Worked example: a working area of 1920 × 1040 pixels at scaling 1.5 is 1280 × 693.3 units,
    /// so Height drops from 860 to 693.3 and MinHeight stays 620. Lowering the minimums with the
    /// size keeps the minimum from exceeding the size. A missing screen or any failure leaves the
    /// defaults.
    /// </summary>
    private void FitToScreen()
    {
        try
        {
            var screen = Screens.Primary;
            if (screen is null) return;
            var wa = screen.WorkingArea;
            var scale = screen.Scaling > 0 ? screen.Scaling : 1;
            Width = Math.Min(Width, wa.Width / scale);
            Height = Math.Min(Height, wa.Height / scale);
            MinWidth = Math.Min(MinWidth, Width);
            MinHeight = Math.Min(MinHeight, Height);
        }
        catch { }
    }
    #endregion

    /// <summary>
    /// A second Add with the same id would replace the earlier page.
    /// </summary>
    private void Add(string id, string title, string hint, string tip, Control view) => _pages[id] = new Page(id, title, hint, tip, view);

    #region navigation
    //icon and name of a tool button
    private static StackPanel NameRow(string icon, string text) => new() { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, Children = { Ui.Icon(icon, 13, false), Ui.Label(text) } };

    /// <summary>
    /// The small centred line under a tool button's name.
    /// </summary>
    private static TextBlock Hint(string text) => new TextBlock { Text = text, HorizontalAlignment = HorizontalAlignment.Center }.Classed("hint");

    /// <summary>one glyph per page selector</summary>
    private static string ToolIcon(string id) => id switch
    {
        "configs" => "sliders-horizontal",
        "tune" => "gauge",
        "dns" => "globe",
        "lists" => "file-text",
        "status" => "activity",
        "diag" => "stethoscope",
        _ => "info",
    };

    /// <summary>Select the application the status interface acts on: its version colours at the top
    /// and the UPDATE and START buttons at the bottom.</summary>
    private void GoApp(string id)
    {
        // The choice is saved to the settings right away and the view returns to the application
        // page. States are refreshed so the buttons describe the new application.
        _app = id;
        _page = "app";
        Session.Settings.Section = id;
        Session.Settings.Save();
        ShowPage();
        _ = RefreshAsync();
    }

    /// <summary>
    /// A second click on the tool that is already open returns to the application page. Any other
    /// tool goes through OpenTool and its Zapret-only check.
    /// </summary>
    private void GoTool(string id)
    {
        if (_page == id)
        {
            _page = "app";
            ShowPage();
            return;
        }
        OpenTool(id);
    }

    /// <summary>An application id switches the status interface, a tool id opens its pane
    /// (STATUS aims at the selected application).</summary>
    public void Go(string id)
    {
        // Unlike GoTool, asking for the tool already open keeps it open. Ids that are neither
        // applications nor tools are ignored.
        if (AppIds.Contains(id)) GoApp(id);
        else if (ToolIds.Contains(id)) OpenTool(id);
    }

    /// <summary>False for Zapret's pages on the other applications: their content is Zapret's files
    /// and commands only.</summary>
    private bool Serves(string tool) => !ZapretOnly.Contains(tool) || _app == "zapret";

    /// <summary>
    /// A tool that does not serve _app only raises a warning; _page and the visible page stay as
    /// they were. The STATUS, LISTS and TUNE views are told which application to show before the
    /// page appears.
    /// </summary>
    private void OpenTool(string id)
    {
        if (!Serves(id))
        {
            Session.Notify(Lang.F("{0} — только для Zapret: выберите ZAPRET вверху.", _pages[id].Title), Level.Warn);
            return;
        }
        _page = id;
        if (id == "status") ((StatusView)_pages[id].View).ShowEngine(_app);
        if (id == "lists") ((ListsView)_pages[id].View).ShowEngine(_app);
        if (id == "tune") ((TuneView)_pages[id].View).ShowEngine(_app);
        ShowPage();
    }

    /// <summary>
    /// IsChecked is set on every switch, not only the clicked one. A ToggleButton flips its own
    /// IsChecked when clicked, and this resets all of them from _app and _page. The brand button
    /// therefore unchecks when the same tool is clicked again.
    /// </summary>
    private void ShowPage()
    {
        var shown = _page == "app" ? _app : _page;
        foreach (var p in _pages.Values) p.View.IsVisible = p.Id == shown;
        foreach (var (app, sw) in _appSwitches)
            sw.IsChecked = app == _app;
        foreach (var (tool, sw) in _toolSwitches)
        {
            sw.IsChecked = tool == _page;
            // Zapret-only tools are disabled on the other applications. "about" and the other
            // tools stay enabled everywhere.
            sw.IsEnabled = Serves(tool);
        }
        foreach (var (tool, hint) in _toolHints)
        {
            hint.Text = Serves(tool) ? _pages[tool].Hint : "только Zapret";
        }
        // The header band's border takes the selected application's ink.
        Ui.Paint(_band, Border.BorderBrushProperty, Ink(_app));
        ApplyButtons();
    }

    /// <summary>
    /// The id of the page on screen: the application id on the application page, otherwise the tool
    /// id.
    /// </summary>
    public string Current => _page == "app" ? _app : _page;
    public IEnumerable<string> PageIds => AppIds.Concat(ToolIds);
    #endregion

    //------------------------------------------------ data
    #region data
    private async Task RefreshAsync()
    {
        // The guard is checked and set on the UI thread before the first await, so two calls
        // cannot both get past it.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            // StateOf runs on a worker thread for all three applications. The await resumes on the
            // UI thread before the results are painted.
            _states = await Task.Run(() => AppIds.ToDictionary(id => id, Actions.StateOf));
            ApplyLights();
            ApplyButtons();
        }
        finally
        {
            // Reset in finally, so a failed state query does not block later refreshes.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Skips applications missing from _states, so their dots and labels keep whatever they last
    /// showed.
    /// </summary>
    private void ApplyLights()
    {
        foreach (var id in AppIds)
        {
            if (!_states.TryGetValue(id, out var s)) continue;
            var (dot, label) = _lights[id];
            // Worked cases: installed with a newer release gives the update ink, installed and
            // current gives "Run", installed with unknown newness gives the neutral ink, and not
            // installed gives the update ink.
            var colour = s.Installed ? s.Newer == true ? "UpdateInk" : s.Newer == false ? "Run" : "CrumbInk" : "UpdateInk";
            Ui.SetDot(dot, colour);
            // Installed with an update shows "old → new". Installed with an empty version shows
            // "?". Not installed shows the translated "не установлен".
            label.Text = s.Installed
                ? s.Newer == true ? Lang.F("{0} → {1}", s.Version, s.Latest) : s.Version.Length > 0 ? s.Version : "?"
                : Lang.T("не установлен");
            _appRun[id].Opacity = s.Running ? 1 : 0;
        }
    }

    /// <summary>UPDATE and START always describe the selected application.</summary>
    private void ApplyButtons()
    {
        // Without a state for the selected application, both buttons stay disabled and the tray is
        // left unchanged.
        if (!_states.TryGetValue(_app, out var s)) { _update.IsEnabled = _start.IsEnabled = false; return; }
        var busy = Session.Busy;
        // UPDATE is useful only when the application is missing or a newer release is known. When
        // Newer is null it stays grey.
        var needsInstall = !s.Installed || s.Newer == true;
        _update.IsEnabled = !busy && needsInstall;
        // Hint cases in order: not installed, with or without a known latest version; an update
        // available, shown as "old → new"; an unknown latest version; already the latest.
        _updateHint.Text = !s.Installed
            ? s.Latest.Length > 0 ? Lang.F("{0}: поставить {1}", s.Name, s.Latest) : Lang.F("{0}: поставить", s.Name)
            : s.Newer == true ? Lang.F("{0}: {1} → {2}", s.Name, s.Version, s.Latest)
            : s.Latest.Length == 0 ? Lang.F("{0}: версия GitHub неизвестна", s.Name)
            : Lang.F("{0}: версия последняя", s.Name);

        // START also stays enabled for a running application, because it then acts as STOP.
        _start.IsEnabled = !busy && (s.Running || s.Installed);
        // The "run" and "warn" classes are swapped so a running application shows a STOP button in
        // warning style.
        Ui.SetClass(_start, "run", !s.Running);
        Ui.SetClass(_start, "warn", s.Running);
        _startName.Text = s.Running ? "STOP" : "START";
        _startPlay!.IsVisible = !s.Running;
        _startStop!.IsVisible = s.Running;
        UpdateTray(s, busy);
        // For an installed application that is not running, the hint adds What after the name only
        // when What is non-empty and differs from Name.
        _startHint.Text = s.Running ? Lang.F("{0}: остановить", s.Name)
            : s.Installed ? s.What.Length > 0 && s.What != s.Name ? s.Name + ": " + s.What : s.Name
            : Lang.F("{0}: не установлен", s.Name);
    }

    private async Task StartOrStopAsync()
    {
        // Reads the state fresh instead of using _states, which changes only on a refresh. The
        // button therefore acts on whether the application runs right now.
        var now = await Task.Run(() => Actions.StateOf(_app));
        if (now.Running) await Actions.StopEngineAsync(_app);
        else await Actions.StartAsync(_app, _page);
        // Refreshes afterwards so the buttons, lights and tray show the new running state.
        await RefreshAsync();
    }
    #endregion

    #region journal
    /// <summary>
    /// Public, so it can be called from outside the header. The chip group is updated to match, and
    /// the lights and buttons are repainted so their texts come out in the new language.
    /// </summary>
    public void ApplyLanguage(string id)
    {
        Session.Settings.Language = id;
        Session.Settings.Save();
        Lang.Set(id);
        Lang.Walk(this);
        _language?.Select(id, false);
        ApplyLights();
        ApplyButtons();
    }

    /// <summary>
    /// Saves the theme, applies it and moves the theme chip to match.
    /// </summary>
    public void ApplyTheme(string id)
    {
        Session.Settings.Theme = id;
        Session.Settings.Save();
        App.SetTheme(id);
        _theme?.Select(id, false);
    }

    /// <summary>journalBox is laid out only while shown: the window keeps its size and takes the
    /// journal's room from the pages</summary>
    public void ShowJournal(bool on) { if (_journalBox.IsVisible != on) ToggleJournal(); }

    /// <summary>
    /// Each line is a monospaced "HH:mm:ss  text" row coloured by level. Once there are more than
    /// 500 rows, the oldest are removed, so the 501st line pushes out the first.
    /// </summary>
    private void AddJournal(System.DateTime time, LogLevel level, string text)
    {
        var line = new TextBlock { Text = $"{time:HH:mm:ss}  {text}", TextWrapping = TextWrapping.Wrap, FontSize = 11 }.Classed("mono");
        Ui.Ink(line, level switch
        {
            LogLevel.Ok => "Run",
            LogLevel.Warn => "AmberInk",
            LogLevel.Error => "BurnInk",
            LogLevel.Raw => "TextMuted",
            _ => "TextMain",
        });
        _journal.Children.Add(line);
        while (_journal.Children.Count > 500) _journal.Children.RemoveAt(0);
        // Scrolling is posted at background priority, so it runs after the higher-priority layout
        // has measured the new line.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _journalScroll.ScrollToEnd(), Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Keeps the footer toggle's checked state equal to the journal's visibility. On showing, it
    /// scrolls to the newest line.
    /// </summary>
    private void ToggleJournal()
    {
        _journalBox.IsVisible = !_journalBox.IsVisible;
        _journalToggle.IsChecked = _journalBox.IsVisible;
        if (_journalBox.IsVisible)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _journalScroll.ScrollToEnd(), Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Copies the visible rows only, at most 500, one per line. The "copied" notice appears even
    /// when the window has no clipboard.
    /// </summary>
    private async Task CopyJournalAsync()
    {
        var text = string.Join(Environment.NewLine, _journal.Children.OfType<TextBlock>().Select(t => t.Text));
        var clipboard = Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
        Session.Notify(Lang.T("Журнал скопирован"), Level.Note);
    }
    #endregion

    //------------------------------------------------ keys and tray
    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Checks run in order. F1 opens the docs with any modifiers. A bare Esc leaves a tool
        // page. The remaining keys need exactly Ctrl, so Ctrl+Shift combinations are ignored.
        if (e.Key == Key.F1) { OpenDocs(); e.Handled = true; return; }
        //a bare Esc leaves a tool page for the selected application
        if (e.Key == Key.Escape && _page != "app" && e.KeyModifiers == KeyModifiers.None)
        {
            _page = "app";
            ShowPage();
            e.Handled = true;
            return;
        }
        if (e.KeyModifiers != KeyModifiers.Control) return;
        if (e.Key == Key.J) { ToggleJournal(); e.Handled = true; return; }
        // Ctrl with any digit key on the main row; keypad digits do not match.
        if (e.Key is >= Key.D1 and <= Key.D9 or Key.D0)
        {
            var ids = AppIds.Concat(ToolIds).ToArray();
            // Worked example: Ctrl+1 gives 0 (zapret), Ctrl+4 gives 3 (configs) and Ctrl+0 gives 9
            // (about).
            var n = e.Key == Key.D0 ? 9 : (int)e.Key - (int)Key.D1;
            // Goes through Go, so a tool opened this way stays open on a repeated press instead of
            // toggling back.
            if (n < ids.Length) Go(ids[n]);
            e.Handled = true;
        }
    }

    private void OpenDocs()
    {
        // The guide is chosen by the interface language. If it is missing, README.md in the root
        // is used; if neither file exists, the ABOUT page opens instead.
        var file = Lang.Code == "en" ? "USER_GUIDE_EN.md" : "USER_GUIDE_RU.md";
        var path = new[] { Path.Combine(Paths.Root, "Docs", file), Path.Combine(Paths.Root, "README.md") }.FirstOrDefault(File.Exists);
        if (path is not null) Exec.Open(path);
        else Go("about");
    }

    #region tray icons
    /// <summary>
    /// Without a current Application no tray is built and _tray stays null. HideToTray then
    /// minimises instead of hiding.
    /// </summary>
    private void BuildTray()
    {
        if (Avalonia.Application.Current is not { } app) return;
        _trayShow = new NativeMenuItem(Lang.T("Показать окно"));
        _trayShow.Click += (_, _) => ShowFromTray();
        _trayStart = new NativeMenuItem(Lang.T("Запустить"));
        // Both tray actions read the state fresh in TrayRunAsync, so a stale menu state cannot
        // start a running application twice.
        _trayStart.Click += (_, _) => _ = TrayRunAsync(true);
        _trayStop = new NativeMenuItem(Lang.T("Остановить"));
        _trayStop.Click += (_, _) => _ = TrayRunAsync(false);
        _trayExit = new NativeMenuItem(Lang.T("Выход"));
        _trayExit.Click += (_, _) => Close();

        var menu = new NativeMenu();
        menu.Items.Add(_trayShow);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(_trayStart);
        menu.Items.Add(_trayStop);
        menu.Items.Add(new NativeMenuItemSeparator());
        foreach (var id in AppIds)
        {
            // Radio items, one per application, with the selected one checked.
            var item = new NativeMenuItem(_pages[id].Title) { ToggleType = MenuItemToggleType.Radio, IsChecked = id == _app };
            // After GoApp, the radio checks are updated so the clicked item stays the only checked
            // one.
            item.Click += (_, _) => { GoApp(id); UpdateTrayApps(); };
            _trayApps[id] = item;
            menu.Items.Add(item);
        }
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(_trayExit);

        // Created visible in every run, but registered with the application only in a normal run,
        // in the block below.
        _tray = new TrayIcon { Icon = Icon, ToolTipText = ProgramName, Menu = menu, IsVisible = true };
        _tray.Clicked += (_, _) => ShowFromTray();
        TrayMenuIcons();
        // Menu bitmaps are drawn with theme colours at the current scaling, so both kinds of
        // change redraw them.
        ActualThemeVariantChanged += (_, _) => TrayMenuIcons();
        ScalingChanged += (_, _) => TrayMenuIcons();

        //the tray icon is registered only for a normal run, not for off-screen shots or audits
        if (!Offscreen && DevAudit.Dir is null)
        {
            var trayIcons = new TrayIcons();
            trayIcons.Add(_tray);
            TrayIcon.SetIcons(app, trayIcons);
        }

        // The Show and Exit headers have fixed text; the start and stop headers depend on the
        // state, so they are rebuilt through UpdateTray when a state is known.
        Lang.Changed += () =>
        {
            _trayShow!.Header = Lang.T("Показать окно");
            _trayExit!.Header = Lang.T("Выход");
            if (_states.TryGetValue(_app, out var s)) UpdateTray(s, Session.Busy);
        };
    }

    /// <summary>The tray menu as ordinary menu items, icon per row and greyed items kept greyed, for shots.</summary>
    public List<MenuItem> TrayMenuItemsForShot()
    {
        // Separators become items with the header "-"; the headers, enabled flags, checks and
        // icons are copied from the tray items.
        var items = new List<MenuItem>();
        if (_tray?.Menu is not { } menu) return items;
        foreach (var item in menu.Items)
        {
            if (item is NativeMenuItemSeparator) { items.Add(new MenuItem { Header = "-" }); continue; }
            if (item is NativeMenuItem n)
                items.Add(new MenuItem { Header = n.Header, IsEnabled = n.IsEnabled, ToggleType = n.ToggleType, IsChecked = n.IsChecked, Icon = n.Icon is { } b ? new Image { Source = b } : null });
        }
        return items;
    }

    //bitmaps for the tray menu rows, redrawn on theme and scaling changes
    private void TrayMenuIcons()
    {
        // Returns until all four fixed items exist, so it is safe to call before BuildTray has
        // created them.
        if (_trayShow is null || _trayStart is null || _trayStop is null || _trayExit is null) return;
        _trayShow.Icon = Ui.IconBitmap("app-window", "TextMain");
        _trayStart.Icon = Ui.IconBitmap("play", _trayStart.IsEnabled ? "Run" : "CrumbInk");
        _trayStop.Icon = Ui.IconBitmap("square", _trayStop.IsEnabled ? "BurnInk" : "CrumbInk");
        foreach (var (id, item) in _trayApps)
        {
            var icon = id == "zapret2" ? "braces" : id == "byedpi" ? "waypoints" : "shield";
            var colour = id == "zapret2" ? "AppInkZapret2" : id == "byedpi" ? "AppInkByeDpi" : "AppInkZapret";
            item.Icon = Ui.IconBitmap(icon, colour);
        }
        _trayExit.Icon = Ui.IconBitmap("power", "TextMain");
    }
    #endregion

    /// <summary>
    /// Exactly one tray radio item is checked: the one for _app.
    /// </summary>
    private void UpdateTrayApps()
    {
        foreach (var (id, item) in _trayApps) item.IsChecked = id == _app;
    }

    /// <summary>
    /// Worked example: Name "A" and What "B" give "Запустить: A (B)", while an empty What, or one
    /// equal to Name, gives just "A". The tooltip is cut to at most 120 characters.
    /// </summary>
    private void UpdateTray(EngineState s, bool busy)
    {
        if (_tray is null || _trayStart is null || _trayStop is null) return;
        //engine name plus the launch preset's name
        var what = s.What.Length > 0 && s.What != s.Name ? s.Name + " (" + s.What + ")" : s.Name;
        _trayStart.Header = Lang.F("Запустить: {0}", what);
        _trayStop.Header = Lang.F("Остановить: {0}", s.Name);
        _trayStart.IsEnabled = !busy && s.Installed && !s.Running;
        _trayStop.IsEnabled = !busy && s.Running;
        _trayStart.Icon = Ui.IconBitmap("play", _trayStart.IsEnabled ? "Run" : "CrumbInk");
        _trayStop.Icon = Ui.IconBitmap("square", _trayStop.IsEnabled ? "BurnInk" : "CrumbInk");
        UpdateTrayApps();
        var stateWord = s.Running ? Lang.T("работает") : s.Installed ? Lang.T("не работает") : Lang.T("не установлен");
        var tip = $"{ProgramName} — {s.Name}: {stateWord}";
        // Length cap applied to the tray tooltip.
        _tray.ToolTipText = tip.Length > 120 ? tip.Substring(0, 120) : tip;
    }

    /// <summary>
    /// Start runs only when the application is not running and stop only when it is. Otherwise
    /// nothing changes and the states are just refreshed.
    /// </summary>
    private async Task TrayRunAsync(bool start)
    {
        var s = await Task.Run(() => Actions.StateOf(_app));
        if (start && !s.Running) await Actions.StartAsync(_app, _app);
        else if (!start && s.Running) await Actions.StopEngineAsync(_app);
        await RefreshAsync();
    }

    /// <summary>The window goes completely to the tray instead of the taskbar — Hide, unlike
    /// Minimise, removes it from the taskbar; whatever bypass is running keeps working.</summary>
    private void HideToTray()
    {
        /*No tray icon: hiding the window would leave no way back to it, so the window is
        minimised instead.*/
        if (_tray is null) { WindowState = WindowState.Minimized; return; }
        // The window is hidden, not closed, so the running bypass keeps running.
        Hide();
    }

    /// <summary>
    /// Show, then restore from minimised, then activate, so the window comes back to the front in a
    /// usable size. Its states are refreshed at once.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        _ = RefreshAsync();
    }

    //------------------------------------------------ window close
    private void OnClosing()
    {
        // Settings are saved on every close. The bypass processes are stopped only when StopOnExit
        // is set; otherwise they keep running after the window is gone.
        Session.Settings.Save();
        if (!Session.Settings.StopOnExit) return;
        Bypass.Stop("winws");
        Bypass.Stop("winws2");
        ByeDpi.StopConnection();
    }
}
