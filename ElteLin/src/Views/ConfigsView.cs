/*
 * Builds a two-column page: a searchable list of cached configurations on the left and an editor
 * for one configuration on the right. Rebuild redraws the list whenever the library, the language
 * or the search text changes, and clicking a row passes its unit to Load, which fills the editor.
 * FromField turns the title, arguments and DNS choice into a ConfigUnit that the run, service,
 * save and check actions hand to Actions or the library. _currentId ties the editor to one library
 * entry: it highlights the matching row and lets Save rename that entry instead of adding a new
 * one. The strategy buttons fill the field from the package, and they are rebuilt only when the
 * strategy names change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElteLin.Core;

namespace ElteLin.Views;

public sealed class ConfigsView : UserControl
{
    public ConfigsView()
    {
        _search.PlaceholderText = "поиск: название, стратегия, параметр…";
        // Every keystroke rebuilds the whole row list from lib.View with the new search text.
        _search.TextChanged += (_, _) => Rebuild();

        // The task is discarded; ClearAsync handles its own confirmation and notification.
        var clear = Ui.Btn("ОЧИСТИТЬ НЕЗАКРЕПЛЁННЫЕ", () => _ = ClearAsync(), "danger small", tip:
            "Удаляет из кэша всё, что не закреплено звёздочкой. Закреплённое остаётся. Отменить нельзя.");
        var left = new Border { Classes = { "card" }, Child = new DockPanel { LastChildFill = true } };
        var head = new StackPanel { Spacing = 8 };
        head.Children.Add(Ui.Text("КЭШ КОНФИГУРАЦИЙ", "cardtitle"));
        Ui.Tip(head.Children[0], "Сюда попадает всё, что вы запускали, сохраняли или проверяли в разделе СТРАТЕГИИ: 200 записей. Когда место кончается, уходит та, которой не пользовались дольше всех. Закреплённая (звёздочка) не уходит никогда; если закреплены все 200, новая не поместится — открепите или удалите одну.");
        head.Children.Add(_counter);
        head.Children.Add(_search);
        head.Children.Add(clear);
        DockPanel.SetDock(head, Dock.Top);
        // _empty sits below _rows in the same panel, so the hint text appears under the list,
        // which may be empty.
        var scroll = new ScrollViewer { Content = new StackPanel { Children = { _rows, _empty }, Spacing = 8 },
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        ((DockPanel)left.Child).Children.Add(head);
        ((DockPanel)left.Child).Children.Add(scroll);

        _title.PlaceholderText = "название (можно оставить пустым)";
        _args.PlaceholderText = "--wf-tcp=80,443 --wf-udp=443 --filter-tcp=443 --dpi-desync=fake … --new …";
        Ui.Tip(_args, "Параметры winws.exe. Профиль — всё до --new — на своей строке. Переменные %BIN% (папка bin), %LISTS% (папка lists), %GameFilterTCP% и %GameFilterUDP% подставляются при запуске, поэтому конфигурация работает из любой папки и следует за игровым фильтром.");
        _preview.IsReadOnly = true;
        _preview.Height = 110;
        _preview.TextWrapping = TextWrapping.Wrap;
        _preview.IsVisible = false;
        // The chip ids are "keep", then each provider id, then "custom". FromField maps keep to an
        // empty Dns string and custom to Dns.CustomId of _customDns.
        _dns = new Ui.ChipGroup(
            new[] { ("keep", "НЕ ТРОГАТЬ", "Перед запуском DNS остаётся как есть.") }
            .Concat(Core.Dns.Providers.Select(p => (p.Id, "brand:" + p.Id + "|" + p.Title, "Перед запуском на адаптерах ставится DNS " + p.Title + ". " + p.Hint)))
            .Concat(new[] { ("custom", "icon:globe-lock|СВОЙ", "Перед запуском ставится ваш DNS, записанный в разделе DNS (серверы и, если есть, адрес DoH).") }),
            "keep", keys: true);
        _dns.Changed += id =>
        {
            if (id != "custom") return;
            // Choosing custom needs a non-empty normalized custom DNS in settings. Without one,
            // the chip falls back to keep with persist: false.
            if (Session.Settings.DnsCustomNormal.Length == 0)
            {
                Session.Notify("Свой DNS не задан или записан неверно: впишите его в разделе DNS.", Level.Warn);
                _dns.Select("keep", persist: false);
                return;
            }
            // The value is copied when custom is selected, so later edits in the DNS section don't
            // reach this field until custom is chosen again or a unit is loaded.
            _customDns = Session.Settings.DnsCustomNormal;
        };
        var run = Ui.Btn("ЗАПУСТИТЬ", () => _ = RunAsync(), "run", tip:
            "Запускает конфигурацию из поля и кладёт её в кэш. Работающий обход останавливается.");
        var service = Ui.Btn("СЛУЖБОЙ", () => _ = ServiceAsync(), "amber", tip:
            "Ставит конфигурацию из поля службой zapret: она стартует вместе с Windows.");
        // Run and service share the Busy gate. The next line sets the starting state, because this
        // handler runs only when BusyChanged is raised.
        Session.BusyChanged += () => run.IsEnabled = service.IsEnabled = !Session.Busy;
        run.IsEnabled = service.IsEnabled = !Session.Busy;
        var buttons = Ui.Wrap(run, service,
            Ui.Btn("СОХРАНИТЬ В КЭШ", Save, tip: "Кладёт конфигурацию в кэш, не запуская её. Если в поле те же параметры, что у выбранной записи, она просто переименуется."),
            Ui.Btn("ПРОВЕРИТЬ", Check, "link", tip: "Показывает командную строку, какой она будет запущена, и находит недостающие файлы — ничего не запуская."),
            Ui.Btn("НОВАЯ", Clear, tip: "Очищает поле."));

        _strategies.Orientation = Orientation.Horizontal;
        var fields = new Control[] { Ui.Text("ПОЛЕ КОНФИГУРАЦИИ", "cardtitle"),
            Ui.HStack(8, Ui.Text("Название:", "caption"), _title),
            _args, _source,
            Ui.HStack(10, Ui.Text("DNS перед запуском:", "caption"), _dns.Panel),
            buttons,
            _preview, Ui.Rule(),
            Ui.Text("Взять за основу стратегию:", "caption"), _strategies };
        Ui.Tip(fields[0], "Здесь конфигурацию можно написать или поправить руками: взять готовую стратегию, изменить число повторов, убрать профиль. Проверяйте изменения кнопкой ПРОВЕРИТЬ, а работающий вариант сохраняйте в кэш.");
        var grid = new Grid { RowSpacing = 8 };
        for (var i = 0; i < fields.Length; i++)
        {
            // Only the arguments box gets a star row, so it takes all the height left over by the
            // auto-sized rows.
            grid.RowDefinitions.Add(new RowDefinition(fields[i] == _args ? new GridLength(1, GridUnitType.Star) : GridLength.Auto));
            Grid.SetRow(fields[i], i);
            grid.Children.Add(fields[i]);
        }
        _args.MinHeight = 120;
        _args.VerticalAlignment = VerticalAlignment.Stretch;
        _title.Width = 420;
        var right = new Border { Classes = { "card" }, Child = grid };
        var split = new Grid { Margin = new Thickness(14, 12, 18, 14), ColumnSpacing = 12 };
        split.ColumnDefinitions.Add(new ColumnDefinition(470, GridUnitType.Pixel));
        split.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        split.Children.Add(left);
        split.Children.Add(right);
        var page = new ScrollViewer { Content = split, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        page.SizeChanged += (_, e) =>
        {
            // Subtracting the split's vertical margins makes the grid at least as tall as the
            // viewport, so the star row stretches. For example, a 700 px viewport gives 700 - 12 -
            // 14 = 674. Math.Max keeps the value at 0 when the viewport is smaller than the
            // margins.
            var height = e.NewSize.Height - split.Margin.Top - split.Margin.Bottom;
            split.MinHeight = Math.Max(0, height);
        };
        Content = page;

        // Lets other parts of Session read the field as a unit; a blank field yields null rather
        // than a unit with empty Args.
        Session.FieldUnit = () => string.IsNullOrWhiteSpace(_args.Text) ? null : FromField();
        // Library changes reach Rebuild through Session.UI.
        Session.Library.Changed += () => Session.UI(Rebuild);
        Session.EditRequested += Load;
        Session.Refresh += RefreshStrategies;
        Lang.Changed += () => { Rebuild(); RefreshStrategies(); };
        Rebuild();
        RefreshStrategies();
    }

    private readonly Ui.ChipGroup _dns;
    private readonly TextBlock _counter = Ui.Text("", "caption");
    private readonly TextBox _search = Ui.Field();
    private readonly StackPanel _rows = new() { Spacing = 0 };
    private readonly TextBlock _empty = Ui.Note("");

    private readonly TextBox _title = Ui.Field();
    private readonly TextBox _args = Ui.Field(mono: true);
    /// <summary>
    /// Custom DNS text used by FromField, taken from settings or from a loaded unit's custom:
    /// value.
    /// </summary>
    private string _customDns = "";
    private readonly TextBox _preview = Ui.Field(mono: true);
    private readonly TextBlock _source = Ui.Note("");
    /// <summary>
    /// Library id the field is tied to, or null for an unsaved configuration; FromField reuses it
    /// or makes a new GUID.
    /// </summary>
    private string? _currentId;
    /// <summary>
    /// Carried unchanged from the loaded unit into FromField.
    /// </summary>
    private string _sourceName = "", _change = "";

    private readonly WrapPanel _strategies = new();
    /// <summary>
    /// Names from the last strategy list joined with |, used to skip rebuilding identical buttons.
    /// </summary>
    private string _strategyKey = "";

    public static string Pretty(string args) => ConfigText.Pretty(args);

    public static string Flat(string text) => ConfigText.Flat(text);

    public void Load(ConfigUnit unit)
    {
        // Keeps the id only when the library finds an entry for it, so units it doesn't find leave
        // _currentId null and a later save adds a new entry.
        _currentId = Session.Library.Find(unit.Id)?.Id;
        _title.Text = unit.Title;
        _args.Text = Pretty(unit.Args);
        if (Core.Dns.IsCustom(unit.Dns))
        {
            // Strips the custom: prefix, so custom:X leaves X as _customDns.
            _customDns = unit.Dns["custom:".Length..];
            _dns.Select("custom", persist: false);
        }
        else
        {
            // An empty Dns means keep; any other value is passed as a chip id.
            _dns.Select(unit.Dns.Length == 0 ? "keep" : unit.Dns, persist: false);
        }
        _sourceName = unit.Source;
        _change = unit.Change;
        _source.Text = unit.Source.Length == 0 ? "" : Lang.F("Основа: {0}{1}", unit.Source, unit.Change.Length == 0 ? "" : " · " + unit.Change);
        _preview.IsVisible = false;
        // Rebuild marks the row that matches the new _currentId as picked.
        Rebuild();
    }

    private void Clear()
    {
        _currentId = null;
        _title.Text = "";
        _args.Text = "";
        _source.Text = "";
        _sourceName = "";
        _change = "";
        _dns.Select("keep", persist: false);
        _preview.IsVisible = false;
        Rebuild();
    }

    /// <summary>
    /// The title is trimmed, and Args is flattened with Flat from the multi-line text that Pretty
    /// produced.
    /// </summary>
    private ConfigUnit FromField() => new()
    {
        Id = _currentId ?? Guid.NewGuid().ToString("N"),
        Title = (_title.Text ?? "").Trim(),
        Args = Flat(_args.Text ?? ""),
        Source = _sourceName,
        Change = _change,
        Dns = _dns.Selected == "keep" ? "" :
            _dns.Selected == "custom" ? Core.Dns.CustomId(_customDns) : _dns.Selected
    };

    private bool HasArgs()
    {
        if (!string.IsNullOrWhiteSpace(_args.Text)) return true;
        Session.Notify("Поле пусто: впишите параметры winws.exe или возьмите стратегию.", Level.Warn);
        return false;
    }

    // ---------- Действия ----------
    private async Task RunAsync()
    {
        if (!HasArgs()) return;
        var unit = FromField();
        // Only a successful run is remembered. An empty title falls back to a localized default
        // for the run label.
        if (await Actions.RunAsync(unit.Args, unit.Title.Length > 0 ? unit.Title : Lang.T("конфигурация из поля"), unit.Dns))
        {
            Actions.Remember(unit, quiet: true);
            // Looked up by parameter key rather than unit.Id, so _currentId points to whichever
            // cached entry holds these arguments, or null if none does.
            _currentId = FindByKey(unit)?.Id;
        }
    }

    private async Task ServiceAsync()
    {
        if (!HasArgs()) return;
        var unit = FromField();
        if (await Actions.InstallServiceAsync(unit.Args, unit.Title.Length > 0 ? unit.Title : Lang.T("конфигурация из поля")))
        {
            Actions.Remember(unit, quiet: true);
            _currentId = FindByKey(unit)?.Id;
        }
    }

    private void Save()
    {
        if (!HasArgs()) return;
        var unit = FromField();
        if (_currentId != null)
        {
            var current = Session.Library.Find(_currentId);
            // Same key plus a non-empty title means only the name changed, so the entry is renamed
            // rather than duplicated. An empty title falls through to Remember.
            if (current != null && ConfigLibrary.Key(current) == ConfigLibrary.Key(unit) && unit.Title.Length > 0)
            {
                Session.Library.Rename(current.Id, unit.Title);
                Session.Notify(Lang.F("Сохранено в кэш: {0}", unit.Title), Level.Ok);
                return;
            }
        }
        // When the cache is full nothing was added, so _currentId keeps its old value.
        if (Actions.Remember(unit, quiet: false) != AddResult.Full) _currentId = FindByKey(unit)?.Id;
    }

    /// <summary>
    /// Returns the first cached unit whose Key equals the given unit's Key, or null.
    /// </summary>
    private static ConfigUnit? FindByKey(ConfigUnit unit) => Session.Library.Items.FirstOrDefault(i => ConfigLibrary.Key(i) == ConfigLibrary.Key(unit));

    private void Check()
    {
        if (!HasArgs()) return;
        // Prepare returns a missing-files message or null, and gives the command line through
        // line.
        var missing = Actions.Prepare(FromField().Args, out var line);
        // The preview shows the quoted executable path and command line, a blank line, then either
        // the problems or the all-clear text.
        _preview.Text = "\"" + Session.Package.Winws + "\" " + line + "\n\n"
            + (missing ?? Lang.T("Проблем не найдено: все файлы на месте."));
        _preview.IsVisible = true;
        if (missing != null) Session.Notify(missing, Level.Warn);
    }

    private void RefreshStrategies()
    {
        var pkg = Session.Package;
        var list = pkg.Strategies();
        // For strategies A and B the key is "A|B". Reordering them gives "B|A", which differs and
        // triggers a rebuild.
        var key = string.Join("|", list.Select(s => s.Name));
        if (key == _strategyKey) return;
        _strategyKey = key;
        _strategies.Children.Clear();
        foreach (var s in list)
        {
            var b = Ui.Btn(s.Name, () =>
            {
                // pkg is the package captured at this refresh. A read error is shown as a Bad
                // notification instead of escaping the click handler.
                try { Load(new ConfigUnit { Title = s.Name, Args = pkg.ReadArguments(s), Source = s.Name }); }
                catch (Exception e) { Session.Notify(e.Message, Level.Bad); }
            }, "small", Lang.F("Загрузить параметры стратегии «{0}» в поле.", s.Name));
            _strategies.Children.Add(b);
        }
        Lang.Walk(_strategies);
    }

    // ---------- Список ----------
    private void Rebuild()
    {
        var lib = Session.Library;
        // The cache capacity is also given in the header tooltip. Both must change together.
        _counter.Text = Lang.F("{0} из {1} · закреплено {2}", lib.Items.Count, ConfigLibrary.Capacity, lib.Pinned);
        _rows.Children.Clear();
        // View filters by the search text. The empty-state hint tells an empty cache apart from a
        // search with no matches.
        var view = lib.View(_search.Text ?? "");
        foreach (var unit in view) _rows.Children.Add(Row(unit));
        _empty.Text = lib.Items.Count == 0 ? Lang.T("Кэш пуст. Запустите или сохраните конфигурацию — она появится здесь.")
            : view.Count == 0 ? Lang.T("Ничего не найдено.") : "";
        Lang.Walk(_rows);
    }

    private Control Row(ConfigUnit unit)
    {
        // The pinned state is captured when the row is built. Rows are recreated on every Rebuild,
        // so the captured value comes from the last rebuild.
        var pin = Ui.IconBtn("star", () =>
            Session.Library.SetPinned(unit.Id, !unit.Pinned),
            unit.Pinned ? "pinned" : null, unit.Pinned ? "Закреплена: кэш её не удалит. Нажмите, чтобы открепить." : "Закрепить: кэш не удалит эту конфигурацию, когда место кончится.",
            unit.Pinned);

        var title = new TextBlock { Text = unit.Title, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var sub = new List<string>();
        if (unit.Source.Length > 0) sub.Add(unit.Source);
        if (unit.Change.Length > 0) sub.Add(unit.Change);
        // Tested units show ok/total, average milliseconds and test age; untested ones show how
        // long ago they were used.
        if (unit.Tested is { } t)
        {
            sub.Add(Lang.F("{0}/{1} · {2} мс · {3}", unit.Ok, unit.Total, unit.AvgMs, Ui.Ago(t)));
        }
        else sub.Add(Lang.F("использована {0}", Ui.Ago(unit.Used)));
        if (unit.Dns.Length > 0) sub.Add("DNS " + Core.Dns.TitleOf(unit.Dns));
        var meta = new TextBlock { Text = string.Join(" · ", sub), TextTrimming = TextTrimming.CharacterEllipsis };
        meta.Classes.Add("caption");

        var run = Ui.IconBtn("play", () => _ = RunUnitAsync(unit), null, "Запустить эту конфигурацию.");
        var drop = Ui.IconBtn("x", () => _ = DeleteAsync(unit), "del", "Удалить из кэша.");

        var text = new StackPanel { Children = { title, meta }, VerticalAlignment = VerticalAlignment.Center };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 2 };
        Grid.SetColumn(pin, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(run, 2);
        Grid.SetColumn(drop, 3);
        grid.Children.Add(pin);
        grid.Children.Add(text);
        grid.Children.Add(run);
        grid.Children.Add(drop);

        var row = new Border { Child = grid, Classes = { "row" } };
        // Highlights the row tied to the editor's _currentId.
        if (unit.Id == _currentId) row.Classes.Add("picked");
        ToolTip.SetTip(row, Pretty(unit.Args));
        row.PointerPressed += (_, e) =>
        {
            // Presses inside a row button (pin, run or delete) are ignored here, so they don't
            // also load the unit into the field.
            if (e.Source is Visual v && v.FindAncestorOfType<Button>() != null) { return; }
            Load(unit);
        };
        return row;
    }

    private async Task RunUnitAsync(ConfigUnit unit)
    {
        Load(unit);     // поле всегда показывает то, что сейчас запустится
        // Touch is called only after a successful start.
        if (await Actions.RunAsync(unit.Args, unit.Title, unit.Dns)) Session.Library.Touch(unit.Id);
    }

    private async Task DeleteAsync(ConfigUnit unit)
    {
        // Only pinned units ask for confirmation, and only when an owner window exists; without
        // one, the delete goes ahead.
        if (unit.Pinned && Session.Owner != null &&
            !await Dialogs.Confirm(Session.Owner, Lang.F("«{0}» закреплена. Удалить её всё равно?", unit.Title), "УДАЛИТЬ", danger: true))
        {
            return;
        }
        Session.Library.Remove(unit.Id);
        // Unlinks the field so a later save adds a new entry instead of renaming a removed one.
        if (_currentId == unit.Id) _currentId = null;
    }

    private async Task ClearAsync()
    {
        // Counted first, so an empty cache returns early with a note and the dialog can state the
        // number.
        var unpinned = Session.Library.Items.Count(i => !i.Pinned);
        if (unpinned == 0) { Session.Notify("Незакреплённых конфигураций нет.", Level.Note); return; }
        if (Session.Owner != null && !await Dialogs.Confirm(Session.Owner,
            Lang.F("Из кэша будет удалено конфигураций: {0}. Закреплённые останутся.", unpinned), "УДАЛИТЬ", danger: true)) return;
        // The notified count is the value RemoveUnpinned returns, not the number shown in the
        // dialog.
        var removed = Session.Library.RemoveUnpinned();
        Session.Notify(Lang.F("Удалено из кэша: {0}", removed), Level.Ok);
    }
}
