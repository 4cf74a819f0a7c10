// Панель списков для DPI-инструментов. Три карточки: МОИ САЙТЫ (отмеченные
// сервисы и свои домены), СПИСКИ ИЗ GITHUB (готовые наборы, которые
// скачиваются из репозиториев) и СВОИ СПИСКИ (импорт из файла или буфера
// обмена). Всё включённое записывается в списки DPI-инструментов, отмеченных
// в блоке «Записывать в:», в каждый отдельно: Zapret (list-general-user.txt и
// список IPSet), zapret2 (lists\list-user.txt и lists\ipset-user.txt) и ByeDPI
// (hosts.txt и ipset.txt). Списки для VPN в DPI-инструменты не попадают: их
// отдают в другие программы кнопки ЭКСПОРТ IP… и ЭКСПОРТ ВСЕГО….
using ElteLin.Core;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ElteLin.Views;

/// <summary>
/// The panel builds its three cards (Mine, Github, Own) once in the constructor. Rebuild then
/// refills the repeated rows, the summary, the per-engine status lines and the My Sites field from
/// Sets and Session.Settings. User actions change state through Sets, write through
/// Session.ApplyLists or Session.UpdateListsAsync, and end in a Rebuild, either called directly or
/// reached through the subscriptions set up at the end of the constructor.
/// </summary>
public sealed class ListSetsPanel
{
    // ---------------------------------------------------------------- Состояние
    // Разметка трёх карточек создаётся один раз; повторяющиеся строки
    // (источники GitHub и наборы пользователя) заменяются при каждом Rebuild,
    // чтобы панель всегда показывала актуальные размеры и состояние наборов.

    private readonly Avalonia.Controls.StackPanel _githubRows = new() { Spacing = 4 };
    private readonly Avalonia.Controls.StackPanel _ownRows = new() { Spacing = 4 };
    private readonly Avalonia.Controls.TextBlock _summary = Ui.Note("");
    private readonly Avalonia.Controls.TextBlock _advice = Ui.Note("");
    private readonly Avalonia.Controls.StackPanel _engineLines = new() { Spacing = 2 };
    private readonly Avalonia.Controls.Primitives.ToggleButton _auto;
    private readonly Avalonia.Controls.Button _updateAll;
    private readonly Avalonia.Controls.Button _removeAll;
    /// <summary>
    /// Engine whose status line is highlighted. It starts as "zapret", is replaced only through
    /// Mark, and Rebuild compares each engine id against it to choose the bold text and the visible
    /// dot.
    /// </summary>
    private string _chosen = "zapret";
    private readonly Avalonia.Controls.WrapPanel _services = new() { Orientation = Avalonia.Layout.Orientation.Horizontal };
    /// <summary>
    /// Pairs each service id with its chip. Ticked collects the checked ids from it, and Rebuild
    /// restores the check states from Sets.MySites.Services.
    /// </summary>
    private readonly List<(string Id, Avalonia.Controls.Primitives.ToggleButton Toggle)> _serviceChips = new();
    private readonly Avalonia.Controls.TextBox _mine = Ui.Field(true, 130);
    private readonly Avalonia.Controls.TextBlock _mineNote = Ui.Note("");
    /// <summary>
    /// Text last put into _mine from the stored domains. MineEdited compares the field against it
    /// to decide whether Rebuild may overwrite what the user typed.
    /// </summary>
    private string _mineLoaded = "";
    /// <summary>
    /// 64 * 1024 * 1024 = 67,108,864 bytes; the L suffix keeps the product in long arithmetic. The
    /// warning in ImportFileAsync divides by 1024 twice to show the limit as 64.
    /// </summary>
    private const long MaxFile = 64L * 1024 * 1024;

    public Avalonia.Controls.Border Mine { get; }
    public Avalonia.Controls.Border Github { get; }
    public Avalonia.Controls.Border Own { get; }
    /// <summary>
    /// Shortcut to the shared list library held by Session; every read and change of list sets in
    /// this panel goes through it.
    /// </summary>
    private static ListLibrary Sets => Session.Sets;

    public ListSetsPanel()
    {
        _updateAll = Ui.Btn("ОБНОВИТЬ ВКЛЮЧЁННЫЕ", () => UpdateEnabledAsync(), "run",
            "Скачивает заново все включённые наборы с GitHub и записывает их в списки выбранных DPI-инструментов.");
        _auto = Ui.Chip("РАЗ В СУТКИ",
            "Пока окно открыто, включённые наборы сами скачиваются заново раз в сутки: авторы обновляют списки каждый день или чаще.",
            false);
        // The chip starts from the saved setting, and the click handler writes the new state back
        // and saves at once, so the choice is kept without a separate save step.
        _auto.IsChecked = Session.Settings.ListsAutoUpdate;
        _auto.Click += (_, _) =>
        {
            Session.Settings.ListsAutoUpdate = _auto.IsChecked == true;
            Session.Settings.Save();
        };
        _removeAll = Ui.Btn("УБРАТЬ ИЗ DPI-ИНСТРУМЕНТОВ", () => RemoveAllAsync(), "danger",
            "Убирает из списков всех DPI-инструментов то, что записала эта программа (блоки по меткам, файлы ByeDPI), и выключает наборы, мои сайты тоже. Ваши строки в этих файлах остаются.");

        var targets = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        // One target chip per engine id. Any id other than zapret2 or byedpi gets Zapret's shield
        // icon and Zapret's tooltip.
        foreach (var engine in ListLibrary.Engines)
        {
            var icon = engine switch
            {
                "zapret2" => "icon:braces|",
                "byedpi" => "icon:waypoints|",
                _ => "icon:shield|"
            };
            var note = engine switch
            {
                "zapret2" => "Записывать наборы в списки zapret2: домены — в lists\\list-user.txt, адреса — в lists\\ipset-user.txt (их читают профили пресета). winws2 перечитывает изменённые списки сам.",
                "byedpi" => "Записывать наборы в файлы ByeDPI (Tools\\ByeDPI\\lists): hosts.txt и ipset.txt. Соединение использует их, если в разделе BYEDPI включён режим «по спискам».",
                _ => "Записывать наборы в списки пакета Zapret (Flowseal): домены — в list-general-user.txt, адреса — в список IPSet."
            };
            var chip = Ui.Chip(icon + Session.EngineName(engine), note, false);
            // The chip's initial check comes from ListsTargets. The handler below reads IsChecked
            // after the click has toggled it, so it passes the new state.
            chip.IsChecked = Session.Settings.ListsTargets.Contains(engine);
            // The returned task is not awaited: the click handler only starts ToggleTargetAsync,
            // which saves the setting, writes the lists and may offer the IPSet dialog.
            chip.Click += (_, _) => ToggleTargetAsync(engine, chip.IsChecked == true);
            targets.Children.Add(chip);
        }
        var targetsRow = Ui.HStack(10, Ui.Text("Записывать в:", "caption"), targets);
        _mine.PlaceholderText = "rutracker.org\nkinozal.tv";
        foreach (var meta in ListLibrary.Services)
        {
            var chip = Ui.Chip(meta.Title, meta.Note, false);
            // The handler does not receive the service id. ToggleService reads every chip through
            // Ticked, so any click resaves the full set of checked services.
            chip.Click += (_, _) => ToggleService();
            _serviceChips.Add((meta.Id, chip));
            _services.Children.Add(chip);
        }
        var save = Ui.Btn("СОХРАНИТЬ", () => SaveMine(), "run",
            "Записывает мои сайты — отмеченные сервисы и домены из поля — в списки DPI-инструментов, отмеченных ниже.");
        var revert = Ui.Btn("ОТМЕНИТЬ ПРАВКУ", () => LoadMine(), "",
            "Возвращает поле, каким оно было сохранено.");
        Mine = Ui.Card("МОИ САЙТЫ", Ui.VStack(8,
            Ui.Note("Сайты, которые должны открываться через обход. Отметьте нужные сервисы и допишите свои — по домену в строке, поддомены учитываются сами. " +
                    "Всё это записывается в каждый DPI-инструмент, отмеченный ниже."),
            _services,
            _mine,
            _mineNote,
            Ui.Wrap(save, revert),
            targetsRow,
            _engineLines,
            _advice), "Одно место для своих сайтов: отметка сервиса или СОХРАНИТЬ — и они записаны в Zapret, zapret2 и ByeDPI, какие отмечены. Обход DPI помогает, когда сайт режут по имени; если провайдер режет сервис по адресам, нужен VPN.");

        Github = Ui.Card("СПИСКИ ИЗ GITHUB", Ui.VStack(8,
            Ui.Note("Zapret обходит блокировку только для сайтов и адресов из своих списков. Здесь подключаются готовые списки для России: " +
                    "их публикуют на GitHub и обновляют каждый день или чаще. Включённый набор заблокированного записывается в списки тех DPI-инструментов, " +
                    "которые отмечены в карточке МОИ САЙТЫ: у Zapret и zapret2 — блоком между двумя строками-метками этой программы, у ByeDPI — в его собственные файлы. " +
                    "Списки для VPN в DPI-инструменты не пишутся: их держат для VPN-клиента."),
            _githubRows,
            _summary,
            Ui.Wrap(_updateAll, _auto, _removeAll)),
            "Наборы скачиваются прямо из репозиториев GitHub. Большой набор делает список адресов длиннее: DPI-инструмент читает его при каждом запуске.");

        // ---- СВОИ СПИСКИ ---------------------------------------------------
        var importFile = Ui.Btn("ИМПОРТ ФАЙЛА…", () => ImportFileAsync(), "",
            "Файл со списком (.txt, .lst, .csv: по записи в строке, # — комментарий) или архив, сохранённый кнопкой ЭКСПОРТ ВСЕГО. " +
            "Что внутри — адреса или домены, программа определяет сама. Файл с тем же именем заменяет прежний список.");
        var importClip = Ui.Btn("ВСТАВИТЬ ИЗ БУФЕРА", () => ImportClipboardAsync(), "",
            "Берёт из буфера обмена текст со списком (по записи в строке) и сохраняет его как свой список «Из буфера».");
        var expIps = Ui.Btn("ЭКСПОРТ IP…", () => ExportTextAsync(ListKind.Ips), "",
            "Сохраняет в текстовый файл все адреса и подсети включённых наборов — и заблокированных, и для VPN, — по одному в строке: чтобы взять их в другую программу, например в VPN-клиент.");
        var expAll = Ui.Btn("ЭКСПОРТ ВСЕГО…", () => ExportZipAsync(), "",
            "Сохраняет архив: все наборы с их содержимым и три ваших списка из пакета Zapret. Его же можно вернуть кнопкой ИМПОРТ ФАЙЛА.");
        Own = Ui.Card("СВОИ СПИСКИ", Ui.VStack(8,
            _ownRows,
            Ui.Wrap(importFile, importClip),
            Ui.Wrap(expIps, expAll),
            Ui.Note("Загруженное можно вернуть обратно и переносить между компьютерами архивом.")),
            "Списки, которые вы принесли сами: из файла или из буфера обмена. Работают так же, как наборы с GitHub.");

        // ---- Связи -----------------------------------------------------------
        Sets.Changed += () => Session.UI(Rebuild);
        Session.Refresh += Rebuild;
        Session.BusyChanged += () => Session.UI(EnableButtons);
        Lang.Changed += Rebuild;
        // LoadMine runs before the first Rebuild, so the field and _mineLoaded start equal and
        // MineEdited reads false.
        LoadMine();
        Rebuild();
    }

    /// <summary>
    /// Selects which engine line gets the dot and the "выбран вверху" suffix. The whole panel is
    /// rebuilt because the status lines are recreated only in Rebuild.
    /// </summary>
    public void Mark(string engine)
    {
        _chosen = engine;
        Rebuild();
    }

    // ---------------------------------------------------------------- Заполнение

    private void Rebuild()
    {
        // Both groups are cleared and recreated from Sets.Items on every call. A builtin set for
        // which Sets.SourceOf returns null gets no row.
        _githubRows.Children.Clear();

        // Заблокированное идёт первым, остальное — отдельной группой: разные цели.
        _githubRows.Children.Add(GroupHead("ЗАБЛОКИРОВАННЫЕ В РОССИИ — В DPI-ИНСТРУМЕНТЫ",
            "Реестр Роскомнадзора и сообщения пользователей: то, что режут по DPI. Включённый набор записывается в списки DPI-инструментов, отмеченных в карточке МОИ САЙТЫ, и обход начинает работать и для этих сайтов и адресов."));
        // The first group takes builtin sets that Sets.IsVpn rejects, and the second takes builtin
        // VPN sets. Within each group the order follows Sets.Items.
        foreach (var set in Sets.Items.Where(i => i.Builtin && !Sets.IsVpn(i)))
        {
            var source = Sets.SourceOf(set);
            if (source != null) _githubRows.Children.Add(GithubRow(set, source));
        }
        _githubRows.Children.Add(GroupHead("ДЛЯ VPN — В DPI-ИНСТРУМЕНТЫ НЕ ПИШУТСЯ",
            "Не списки блокировок: сайты, которые сами закрываются от России, и целые сети сервисов. Обход DPI их не откроет, их направляют через VPN. Включённый набор скачивается и обновляется, его берут кнопки ЭКСПОРТ IP… и ЭКСПОРТ ВСЕГО… — для VPN-клиента."));
        foreach (var set in Sets.Items.Where(i => i.Builtin && Sets.IsVpn(i)))
        {
            var source = Sets.SourceOf(set);
            if (source != null) _githubRows.Children.Add(GithubRow(set, source));
        }

        // ---- Свои списки -----------------------------------------------------
        _ownRows.Children.Clear();
        // Свой набор «Мои сайты» собран в карточку «МОИ САЙТЫ» выше.
        var own = Sets.Items.Where(i => !i.Builtin && i.Id != "my-sites").ToList();
        // The empty note appears only when no non-builtin set other than "my-sites" exists, since
        // that set is shown in the МОИ САЙТЫ card instead.
        if (own.Count == 0)
            _ownRows.Children.Add(Ui.Note(Lang.T("Своих списков пока нет.")));
        foreach (var set in own) _ownRows.Children.Add(OwnRow(set));

        // ---- Итог ------------------------------------------------------------
        var writing = Sets.Items.Where(i => Sets.Writes(i) && i.Id != "my-sites").ToList();
        var vpnOn = Sets.Items.Count(i => i.Enabled && Sets.IsVpn(i));
        _summary.Text = writing.Count == 0
            ? Lang.T("В DPI-инструменты не записывается ни один набор.")
            : Lang.F("В DPI-инструменты записывается наборов: {0} · доменов: {1} · адресов: {2}", writing.Count,
                Fmt(writing.Where(i => i.Kind == ListKind.Domains).Sum(i => i.Count)),
                Fmt(writing.Where(i => i.Kind == ListKind.Ips).Sum(i => i.Count)))
              + (vpnOn > 0 ? " · " + Lang.F("для VPN включено: {0}", vpnOn) : "");
        var package = Session.Package;
        var targets = Session.Settings.ListsTargets;
        _engineLines.Children.Clear();
        var advice = new List<string>();
        // Each engine gets one of three texts. An engine not among the targets reads "не
        // записывается". A target that is not installed reads "запишутся после установки". An
        // installed target shows the domain and address counts from ListLibrary.StatusOf, and
        // ByeDPI adds its list mode.
        foreach (var engine in ListLibrary.Engines)
        {
            var status = ListLibrary.StatusOf(engine, package);
            var name = Session.EngineName(engine);
            var text = targets.Contains(engine)
                ? !status.Installed
                    ? Lang.F("{0}: не установлен, наборы запишутся после установки", name)
                    : Lang.F("{0}: в списках доменов {1} · адресов {2}", name, Fmt(status.Domains), Fmt(status.Ips))
                      + (engine == "byedpi" ? " · " + Lang.F("режим «по спискам»: {0}", ByeModeName(Session.Settings.ByeListMode)) : "")
                : Lang.F("{0}: не записывается", name);
            var chosen = engine == _chosen;
            if (chosen) text += " · " + Lang.T("выбран вверху");
            var line = new Avalonia.Controls.TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis };
            line.Classes.Add("caption");
            var dot = Ui.Dot(engine switch { "zapret2" => "AppInkZapret2", "byedpi" => "AppInkByeDpi", _ => "AppInkZapret" }, 7);
            dot.VerticalAlignment = VerticalAlignment.Center;
            // Оставляем место в строке, чтобы текст не прыгал.
            dot.Opacity = chosen ? 1 : 0;
            if (chosen)
            {
                line.FontWeight = FontWeight.SemiBold;
                Ui.Ink(line, "TextMain");
            }
            var row = new Avalonia.Controls.Grid
            {
                ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*"),
                ColumnSpacing = 6
            };
            // The dot stays in the default column 0, and only the text is moved to column 1, the
            // star column that takes the remaining width.
            Avalonia.Controls.Grid.SetColumn(line, 1);
            row.Children.Add(dot);
            row.Children.Add(line);
            _engineLines.Children.Add(row);
            // Only zapret and zapret2 have an advisory source. A note is kept only when it is
            // non-null, the engine is a target and it is installed. The collected notes are
            // translated and joined by newlines, and _advice is hidden when none remain.
            var advisory = engine switch
            {
                "zapret" => Sets.IpNote(package),
                "zapret2" => Sets.Zapret2Note(),
                _ => null
            };
            if (advisory != null && targets.Contains(engine) && status.Installed) advice.Add(advisory);
        }
        _advice.Text = string.Join("\n", advice.Select(Lang.T));
        _advice.IsVisible = advice.Count > 0;
        Ui.Ink(_advice, "AmberInk");

        // ---- МОИ САЙТЫ: отметки сервисов и поле доменов -----------------------
        var mine = Sets.MySites;
        // A chip is checked only when MySites.Services contains its id. A null Services list makes
        // "?.Contains == true" false, so every chip is unchecked.
        foreach (var (serviceId, chip) in _serviceChips)
            chip.IsChecked = mine.Services?.Contains(serviceId) == true;
        // The field is reloaded only when the user has not edited it, so a Rebuild triggered by
        // another event does not discard unsaved typing.
        if (!MineEdited) LoadMine();
        // stored counts only the domains typed by the user, while mine.Count is the total with
        // services included. The note shows both, plus a hint when the set is disabled.
        var stored = Sets.Stored(mine).Count;
        _mineNote.Text = Lang.F("Своих доменов: {0} · с сервисами всего: {1}", Fmt(stored), Fmt(mine.Count))
                         + (mine.Enabled ? ""
                            : " · " + Lang.T("сейчас не записываются: их убрала кнопка УБРАТЬ ИЗ DPI-ИНСТРУМЕНТОВ; отметка или СОХРАНИТЬ запишет их снова"));
        EnableButtons();
        // Lang.Walk is applied to each card after the rows have been recreated, so the freshly
        // built controls are included in the walk.
        Lang.Walk(Mine); Lang.Walk(Github); Lang.Walk(Own);
    }

    /// <summary>
    /// Static helper: a card-title text with an 8-unit top margin above a note, stacked with 2
    /// units of spacing.
    /// </summary>
    private static Avalonia.Controls.Control GroupHead(string title, string note)
    {
        var head = Ui.Text(title, "cardtitle");
        head.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        return Ui.VStack(2, head, Ui.Note(note));
    }

    /// <summary>
    /// The toggle tooltip differs for VPN sources. The caption says "ещё не загружен" while Count
    /// is zero or less; otherwise it shows the count and the relative update time, or "—" when
    /// Updated is null.
    /// </summary>
    private Avalonia.Controls.Control GithubRow(ListSet set, ListSource source)
    {
        var on = source.Vpn
            ? Ui.Chip("ВКЛ", "Включить: набор скачивается и обновляется для VPN-клиента (кнопки ЭКСПОРТ IP… и ЭКСПОРТ ВСЕГО…). В списки DPI-инструментов он не пишется.", false)
            : Ui.Chip("ВКЛ", "Включить: набор запишется в списки выбранных DPI-инструментов. Выключить: он будет убран из них.", false);
        on.IsChecked = set.Enabled;
        on.Click += (_, _) => ToggleAsync(set, on.IsChecked == true);
        var title = new Avalonia.Controls.TextBlock
        {
            Text = source.Title,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var kind = (source.Kind == ListKind.Ips ? Lang.T("адреса") : Lang.T("домены"))
                   + (source.Vpn ? " · " + Lang.T("для VPN") : "");
        var state = set.Count <= 0
            ? Lang.F("{0} · ещё не загружен", kind)
            : Lang.F("{0} · записей: {1} · обновлён {2}", kind, Fmt(set.Count),
                set.Updated is { } updated ? Ui.Ago(updated) : "—");
        var caption = new Avalonia.Controls.TextBlock { Text = state, TextTrimming = TextTrimming.CharacterEllipsis };
        caption.Classes.Add("caption");
        var texts = new Avalonia.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(title);
        texts.Children.Add(caption);
        // Refresh passes a one-element array to UpdateListsAsync whether or not the set is
        // enabled.
        var refresh = Ui.IconBtn("refresh-cw", () => Session.UpdateListsAsync(new[] { set }), null,
            "Скачать этот набор заново с GitHub.", false, 15);
        var open = Ui.IconBtn("external-link", () => Exec.Open(source.Site), null,
            "Открыть репозиторий на GitHub.", false, 15);
        // The four columns are toggle, texts (stretching), refresh and open. The tooltip from
        // source.Note is placed on the whole row.
        var grid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 6
        };
        Avalonia.Controls.Grid.SetColumn(on, 0);
        Avalonia.Controls.Grid.SetColumn(texts, 1);
        Avalonia.Controls.Grid.SetColumn(refresh, 2);
        Avalonia.Controls.Grid.SetColumn(open, 3);
        grid.Children.Add(on);
        grid.Children.Add(texts);
        grid.Children.Add(refresh);
        grid.Children.Add(open);
        var row = new Avalonia.Controls.Border { Child = grid };
        row.Classes.Add("row");
        Avalonia.Controls.ToolTip.SetTip(row, Lang.T(source.Note));
        return row;
    }

    /// <summary>
    /// Row for a user's own set. It uses the same toggle handler as GithubRow but has no refresh or
    /// repository link; its only extra action is delete, which goes through DeleteAsync and its
    /// confirmation.
    /// </summary>
    private Avalonia.Controls.Control OwnRow(ListSet set)
    {
        var on = Ui.Chip("ВКЛ", "Включить: список запишется в списки выбранных DPI-инструментов. Выключить: он будет убран из них.", false);
        on.IsChecked = set.Enabled;
        on.Click += (_, _) => ToggleAsync(set, on.IsChecked == true);
        var title = new Avalonia.Controls.TextBlock
        {
            Text = Lang.T(set.Title),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var caption = new Avalonia.Controls.TextBlock
        {
            Text = Lang.F("{0} · записей: {1}", set.Kind == ListKind.Ips ? Lang.T("адреса") : Lang.T("домены"), Fmt(set.Count)),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caption.Classes.Add("caption");
        var texts = new Avalonia.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(title);
        texts.Children.Add(caption);
        var delete = Ui.IconBtn("x", () => DeleteAsync(set), "del", "Удалить этот список.", false, 15);
        var grid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 6
        };
        Avalonia.Controls.Grid.SetColumn(on, 0);
        Avalonia.Controls.Grid.SetColumn(texts, 1);
        Avalonia.Controls.Grid.SetColumn(delete, 2);
        grid.Children.Add(on);
        grid.Children.Add(texts);
        grid.Children.Add(delete);
        var row = new Avalonia.Controls.Border { Child = grid };
        row.Classes.Add("row");
        return row;
    }

    /// <summary>
    /// ToList fixes the checked ids at call time, so SetMySites receives a stable snapshot of the
    /// chips.
    /// </summary>
    private IEnumerable<string> Ticked() =>
        _serviceChips.Where(c => c.Toggle.IsChecked == true).Select(c => c.Id).ToList();

    // Поле считается правленым, пока его текст расходится с сохранённым: тогда
    // Rebuild его не перезаписывает.
    private bool MineEdited => (_mine.Text ?? "").Replace("\r\n", "\n").Trim() != _mineLoaded.Trim();

    /// <summary>
    /// Joins the stored domains with "\n" and puts the same string into both the field and
    /// _mineLoaded, which makes MineEdited false right afterwards.
    /// </summary>
    private void LoadMine()
    {
        _mineLoaded = string.Join("\n", Sets.Stored(Sets.MySites));
        _mine.Text = _mineLoaded;
    }

    // Отметка сервиса сразу сохраняет мои сайты с прежними доменами и
    // записывает списки DPI-инструментов.
    private void ToggleService()
    {
        // Domains come from the stored set, not from the field, so unsaved edits stay only in the
        // field. MineEdited stays true for them, and Rebuild leaves them in place.
        Sets.SetMySites(Ticked(), string.Join("\n", Sets.Stored(Sets.MySites)));
        Session.ReportApplied(Session.ApplyLists());
    }

    private void SaveMine()
    {
        // SetMySites returns the number of accepted domains and of dropped lines. LoadMine then
        // refills the field from the stored result, so dropped lines vanish from it, and the
        // notice becomes Warn when anything was dropped.
        var (domains, dropped) = Sets.SetMySites(Ticked(), _mine.Text ?? "");
        LoadMine();
        Session.Notify(Lang.F("Мои сайты сохранены: своих доменов {0}, с сервисами всего {1}{2}.",
            Fmt(domains), Fmt(Sets.MySites.Count),
            dropped > 0 ? Lang.F(", отброшено строк: {0}", dropped) : ""),
            dropped > 0 ? Level.Warn : Level.Ok);
        Session.ReportApplied(Session.ApplyLists());
        Rebuild();
    }

    private void EnableButtons()
    {
        // Both buttons are off while Session.Busy is set. Update needs an enabled builtin set.
        // Remove looks at enabled sets and at the blocks ListLibrary.BlocksIn finds in the domain
        // target of the current package.
        _updateAll.IsEnabled = !Session.Busy && Sets.Items.Any(i => i.Builtin && i.Enabled);
        _removeAll.IsEnabled = !Session.Busy && Sets.Items.Any(i => i.Enabled
                               || ListLibrary.BlocksIn(ListLibrary.DomainTarget(Session.Package)).Count > 0);
    }

    /// <summary>
    /// "N0" uses the current culture's group separators and no decimals; for example, 12345 becomes
    /// "12,345" under an English culture.
    /// </summary>
    private static string Fmt(int n) => n.ToString("N0");

    /// <summary>
    /// Any mode other than "hosts" or "ipset", including an empty string, shows as "выключен".
    /// </summary>
    private static string ByeModeName(string mode) => mode switch
    {
        "hosts" => Lang.T("по доменам"),
        "ipset" => Lang.T("по адресам"),
        _ => Lang.T("выключен")
    };

    /// <summary>
    /// The enabled flag is changed first. A builtin set switched on while still empty (Count 0) is
    /// downloaded through UpdateListsAsync. Every other case, including switching off, writes the
    /// lists through ApplyLists. Only switching on may lead to the IPSet mode offer.
    /// </summary>
    private async Task ToggleAsync(ListSet set, bool on)
    {
        Sets.SetEnabled(set, on);
        if (on && set.Builtin && set.Count == 0)
            await Session.UpdateListsAsync(new[] { set });
        else
            Session.ReportApplied(Session.ApplyLists());
        if (on) await OfferListModeAsync();
    }

    /// <summary>
    /// RemoveAll followed by Add keeps the engine at most once in the list. Settings are saved
    /// before ApplyLists, so the write uses the new targets.
    /// </summary>
    private async Task ToggleTargetAsync(string engine, bool on)
    {
        var targets = Session.Settings.ListsTargets;
        targets.RemoveAll(t => t == engine);
        if (on) targets.Add(engine);
        Session.Settings.Save();
        Session.ReportApplied(Session.ApplyLists());
        Rebuild();
        // The offer is made only when Zapret itself was just switched on; OfferListModeAsync
        // checks again that zapret is a target.
        if (on && engine == "zapret") await OfferListModeAsync();
    }

    /// <summary>
    /// Returns quietly unless zapret is a target, an owner window exists, the package exists,
    /// RealIpsetFile is not null and Sets.IpNote reports a note. After the user confirms, SetIpset
    /// returns an error text or null, which chooses the notice level; Session.Changed runs in both
    /// cases.
    /// </summary>
    private async Task OfferListModeAsync()
    {
        var package = Session.Package;
        if (!Session.Settings.ListsTargets.Contains("zapret")) return;
        if (Session.Owner == null || !package.Exists || package.RealIpsetFile() == null || Sets.IpNote(package) == null) return;
        if (!await Dialogs.Confirm(Session.Owner,
            "Режим IPSet сейчас не «СПИСОК», поэтому адреса из включённых наборов пока не работают: winws читает список адресов только в этом режиме. " +
            "Домены из наборов работают в любом.\n\nПереключить режим на «СПИСОК»? Работающий обход после этого стоит перезапустить.", "ПЕРЕКЛЮЧИТЬ"))
            return;
        var error = package.SetIpset(IpsetMode.Loaded);
        Session.Notify(error ?? "Режим IPSet: СПИСОК.", error == null ? Level.Ok : Level.Bad);
        Session.Changed();
    }

    // ---------------------------------------------------------------- Действия

    private async Task UpdateEnabledAsync() =>
        await Session.UpdateListsAsync(Sets.Items.Where(i => i.Builtin && i.Enabled).ToList());

    /// <summary>
    /// The confirmation appears only when an owner window exists; without one the removal proceeds
    /// directly.
    /// </summary>
    private async Task RemoveAllAsync()
    {
        if (Session.Owner != null &&
            !await Dialogs.Confirm(Session.Owner,
                "Из списков всех DPI-инструментов будет убрано то, что записала эта программа (блоки по меткам у Zapret и zapret2, файлы ByeDPI), " +
                "и все наборы выключатся, мои сайты тоже. Ваши собственные строки в этих файлах останутся. " +
                "Сами наборы и мои сайты сохранятся: их можно включить снова.\n\nУбрать?", "УБРАТЬ", true))
            return;
        try
        {
            // Переключаем в памяти и записываем списки одним проходом: включённый
            // набор при каждом выключении перезаписал бы файлы опять.
            foreach (var set in Sets.Items.Where(i => i.Enabled).ToList()) Sets.SetEnabled(set, false);
            // ApplyAll writes with the current targets and ByeDPI mode after every set is off. Any
            // exception becomes a Bad notice, and Rebuild runs either way.
            Sets.ApplyAll(Session.Package, Session.Settings.ListsTargets, Session.Settings.ByeListMode);
            Session.Notify("Записанное убрано из списков DPI-инструментов, наборы выключены.", Level.Ok);
        }
        catch (Exception ex) { Session.Notify(ex.Message, Level.Bad); }
        Rebuild();
    }

    /// <summary>
    /// After confirmation the set is removed from the library, and ApplyLists rewrites the target
    /// files without it.
    /// </summary>
    private async Task DeleteAsync(ListSet set)
    {
        if (Session.Owner != null &&
            !await Dialogs.Confirm(Session.Owner,
                Lang.F("Список «{0}» будет удалён вместе с содержимым. Из списков DPI-инструментов он тоже уйдёт.\n\nУдалить?", set.Title), "УДАЛИТЬ", true))
            return;
        Sets.Remove(set);
        Session.ReportApplied(Session.ApplyLists());
    }

    // ---------------------------------------------------------------- Импорт и экспорт

    private async Task ImportFileAsync()
    {
        // The picker needs the owner window; without one the import ends silently. The size check
        // below runs before anything is read.
        var owner = Session.Owner;
        if (owner == null) return;
        var file = await Dialogs.PickFile(owner, Lang.T("Импорт списка"), "Списки и архивы", "*.txt", "*.lst", "*.list", "*.csv", "*.zip");
        if (file == null) return;
        try
        {
            if (new FileInfo(file).Length > MaxFile)
            {
                Session.Notify(Lang.F("Файл больше {0} МБ: такой список программа не берёт.", MaxFile / 1024 / 1024), Level.Warn);
                return;
            }
            // A .zip extension, in any letter case, goes to ImportZip, which receives the package
            // only when it exists. Any other file is read as text and imported under its name
            // without the extension. ApplyLists runs after either branch.
            if (Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                var package = Session.Package;
                var count = Sets.ImportZip(file, package.Exists ? package : null);
                Session.Notify(Lang.F("Из архива восстановлено наборов: {0}.", count), Level.Ok);
            }
            else
                Finish(Sets.Import(Path.GetFileNameWithoutExtension(file), await File.ReadAllTextAsync(file)));
            Session.ReportApplied(Session.ApplyLists());
        }
        catch (Exception ex) { Session.Notify(ex.Message, Level.Bad); return; }
        // The offer is reached only on success, because the catch block returns.
        await OfferListModeAsync();
    }

    private async Task ImportClipboardAsync()
    {
        try
        {
            // A missing owner or clipboard gives null text and the same warning as an empty
            // clipboard; whitespace-only text counts as empty.
            var clipboard = Session.Owner?.Clipboard;
            var text = clipboard == null ? null : await clipboard.TryGetTextAsync();
            if (string.IsNullOrWhiteSpace(text))
            {
                Session.Notify("В буфере обмена нет текста.", Level.Warn);
                return;
            }
            // The imported list always gets the title "Из буфера".
            Finish(Sets.Import("Из буфера", text));
            Session.ReportApplied(Session.ApplyLists());
        }
        catch (Exception ex) { Session.Notify(ex.Message, Level.Bad); return; }
        await OfferListModeAsync();
    }

    /// <summary>Итог разбора: список сохранён или в тексте не нашлось ни одной записи.</summary>
    private static void Finish(ImportResult result)
    {
        // When nothing was accepted, a Warn notice reports the rejected count. Otherwise an OK
        // notice reports the count. Example: Accepted 120 and Rejected 3 produce "Список сохранён:
        // доменов 120, отброшено строк: 3."
        var kind = result.Kind == ListKind.Ips ? Lang.T("адресов") : Lang.T("доменов");
        if (result.Accepted == 0)
        {
            Session.Notify(Lang.F("В тексте не нашлось ни одного {0}: список не создан или очищен. Отброшено строк: {1}.", kind, result.Rejected), Level.Warn);
            return;
        }
        Session.Notify(Lang.F("Список сохранён: {0} {1}{2}.", kind, Fmt(result.Accepted),
            result.Rejected > 0 ? Lang.F(", отброшено строк: {0}", result.Rejected) : ""), Level.Ok);
    }

    /// <summary>
    /// The text is built before any dialog opens, so an empty export only warns. In this panel the
    /// method is called only with ListKind.Ips.
    /// </summary>
    private async Task ExportTextAsync(ListKind kind)
    {
        var owner = Session.Owner;
        if (owner == null) return;
        var text = Sets.ExportText(kind);
        if (text.Length == 0) { Session.Notify("Нет включённых наборов с адресами: экспортировать нечего.", Level.Warn); return; }
        var file = await Dialogs.SaveFile(owner, Lang.T("Экспорт адресов"), "ip-list.txt", "txt", "Текстовый файл");
        if (file == null) return;
        try
        {
            await File.WriteAllTextAsync(file, text);
            Session.Notify(Lang.F("Сохранено: {0}", file), Level.Ok);
        }
        catch (Exception ex) { Session.Notify(ex.Message, Level.Bad); }
    }

    /// <summary>
    /// The package is passed to Export only when it exists, and the count Export returns is shown
    /// in the notice.
    /// </summary>
    private async Task ExportZipAsync()
    {
        var owner = Session.Owner;
        if (owner == null) return;
        var file = await Dialogs.SaveFile(owner, Lang.T("Экспорт списков"), "dpi-lists.zip", "zip", "Архив ZIP");
        if (file == null) return;
        try
        {
            var package = Session.Package;
            var count = Sets.Export(file, package.Exists ? package : null);
            Session.Notify(Lang.F("Сохранено: {0} (наборов: {1})", file, count), Level.Ok);
        }
        catch (Exception ex) { Session.Notify(ex.Message, Level.Bad); }
    }
}
