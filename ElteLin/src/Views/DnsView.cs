/*
 * Builds the DNS screen, where the user picks a DoH provider or enters custom servers, then
 * applies the choice to the network adapters or undoes it. The selected mode and the custom text
 * are saved to Session.Settings as soon as they change. The custom text is parsed off the UI
 * thread by Dns.ParseCustom, and ApplyAsync turns the saved normalized form into an id with
 * Dns.CustomId. Apply and restore run through Session.RunAsync and then reread the adapters with
 * ReadAsync, which fills _list for Show to draw. The restore button follows Dns.HasBackup after
 * every Session.Refresh and every redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElteLin.Core;
using Dns = ElteLin.Core.Dns;

namespace ElteLin.Views;

/// <summary>DNS: безопасный DoH-провайдер и возврат к исходным настройкам.</summary>
public sealed class DnsView : UserControl
{
    /// <summary>
    /// The selected id is either a provider Id or the literal "custom", and ApplyAsync branches on
    /// that exact string.
    /// </summary>
    readonly Ui.ChipGroup _mode;
    readonly StackPanel _adapters = new() { Spacing = 0 };
    readonly TextBlock _status = Ui.Note("");
    readonly TextBox _custom = Ui.Field(marginRight: 0);   // свой DNS: IP и, при желании, DoH
    readonly TextBlock _customNote = Ui.Note("");
    readonly Button _apply;
    readonly Button _restore;
    /// <summary>
    /// Holds the last adapter read and stays empty until the first ReadAsync completes, so the
    /// Loaded handler treats empty as "not read yet".
    /// </summary>
    List<AdapterDns> _list = new();

    public DnsView()
    {
        // Each chip is a tuple of id, a label in the form "brand:<id>|<title>" and a hint, and the
        // custom chip always comes last with its own icon label.
        _mode = new Ui.ChipGroup(Dns.Providers
            .Select(p => (p.Id, "brand:" + p.Id + "|" + p.Title, p.Hint))
            .Concat(new[] { ("custom", "icon:globe-lock|СВОЙ",
                "Ваши серверы: IP-адреса и, если нужно, адрес DoH — впишите их в поле ниже.") }),
            // Запомненный вариант ищем только среди тех, что есть сейчас: записанный раньше провайдер
            // выводят из списка, и иначе программа открылась бы с выбранным ничего.
            Session.Settings.DnsMode is var saved && (saved == "custom" || Dns.Providers.Any(p => p.Id == saved))
                ? saved : Dns.Providers[0].Id, true);
        // Saving on every change means the next launch starts on the same chip, provided that chip
        // still exists.
        _mode.Changed += id => { Session.Settings.DnsMode = id; Session.Settings.Save(); };

        _customNote.IsVisible = false;
        _custom.Text = Session.Settings.DnsCustom;
        _custom.PlaceholderText = "1.1.1.1, 1.0.0.1, https://cloudflare-dns.com/dns-query";
        // Подсказка по наведению поясняет, что заполнять в поле.
        Ui.Tip(_custom, "Свой DNS одной строкой: IP-адреса серверов (IPv4 и IPv6) и, если нужно, адрес DoH — "
            + "https://…, через пробел или запятую. Адрес DoH относится ко всем указанным серверам, так что "
            + "указывайте серверы одного провайдера. Если вписать один адрес DoH, серверы программа найдёт по "
            + "его имени. Другие виды (tls://, quic://, sdns://) Windows не понимает.");
        // Losing focus and pressing Enter both save, and the returned task is dropped because
        // nothing here waits for parsing.
        _custom.LostFocus += (_, _) => { _ = SaveCustomAsync(); };
        _custom.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = SaveCustomAsync(); };
        // The focus check means that only typing by the user switches the mode to custom, and text
        // set from code does not.
        _custom.TextChanged += (_, _) => { if (_custom.IsFocused && _mode.Selected != "custom") _mode.Select("custom"); };
        var probe = Ui.Btn("ПРОВЕРИТЬ", () => _ = ProbeAsync(), "link",
            "Спрашивает каждый указанный сервер и адрес DoH настоящим вопросом с этого компьютера: "
            + "отвечают ли они. Ничего не меняет.");

        var customRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
        var customLabel = Ui.Text("Свой DNS:", "caption");
        Grid.SetColumn(customLabel, 0); Grid.SetColumn(_custom, 1); Grid.SetColumn(probe, 2);
        customRow.Children.Add(customLabel); customRow.Children.Add(_custom); customRow.Children.Add(probe);

        _apply = Ui.Btn("ПРИМЕНИТЬ", () => _ = ApplyAsync(), "run",
            "Ставит выбранные серверы на всех подключённых адаптерах с выходом в интернет и включает шифрование "
            + "запросов (DoH), если Windows это умеет (Windows 11). Прежние настройки запоминаются, вернуть их "
            + "можно кнопкой ниже.");
        _restore = Ui.Btn("ВЕРНУТЬ КАК БЫЛО", () => _ = RestoreAsync(), "warn",
            "Возвращает DNS адаптеров к тому состоянию, которое было до первого изменения из этой программы: "
            + "заданные вручную серверы вернутся, автоматические снова станут автоматическими.");
        var read = Ui.Btn("ОБНОВИТЬ", () => _ = ReadAsync(), "small", "Прочитать адаптеры ещё раз.");

        var modeCard = Ui.Card("РЕЖИМ", Ui.VStack(8,
            Ui.HStack(10, Ui.Text("Провайдер DNS:", "caption"), _mode.Panel),
            customRow, _customNote,
            Ui.Wrap(_apply, _restore), _status,
            Ui.Note("Чем это отличается от настройки в браузере: браузер шифрует запросы только сам, а системный "
                + "DNS — для всех программ, включая Discord. Если у вас роутер Keenetic, включите в нём "
                + "«Транзит запросов»: иначе он может ломать защищённый DNS.")),
            "Обход трафика бессилен, пока провайдер подменяет ответы DNS для заблокированных сайтов. "
            + "Безопасный DNS (DoH) прячет запросы от провайдера.");

        var adaptersCard = Ui.Card("АДАПТЕРЫ", Ui.VStack(8, Ui.HStack(8, read), _adapters),
            "Сетевые адаптеры, у которых есть маршрут в интернет. Здесь видно, какие DNS-серверы "
            + "действуют сейчас и заданы ли они вручную.");

        Content = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content =
            new StackPanel { Margin = new Thickness(14, 12, 18, 14), Spacing = 12, Children = { modeCard, adaptersCard } } };

        // Refresh events may come from other screens, so the restore button is updated here as
        // well as in Show.
        Session.Refresh += () => _restore.IsEnabled = Dns.HasBackup;
        Lang.Changed += Show; // нужен и там, где карточка строится из С#: её перевести по дереву нельзя
        _restore.IsEnabled = Dns.HasBackup;
        // Reading happens only while _list is empty, so returning to the view does not query the
        // adapters again after a successful read.
        Loaded += (_, _) => { if (_list.Count == 0) _ = ReadAsync(); };
        // Parsing the stored text at startup fills DnsCustomNormal and the note before the user
        // touches the field.
        if (_custom.Text?.Length > 0) _ = SaveCustomAsync();
    }

    /// <summary>Переносит введённое в настройки.</summary>
    async Task<Dns.CustomResult> SaveCustomAsync()
    {
        var text = (_custom.Text ?? "").Trim();
        Session.Settings.DnsCustom = text;
        // Empty input clears the normalized form and returns null, which callers read as "no
        // provider".
        if (text.Length == 0)
        {
            Session.Settings.DnsCustomNormal = "";
            Session.Settings.Save();
            ShowCustom(Lang.T("Свой DNS не задан."), null);
            return null;
        }
        // Parsing runs in Task.Run, and the await brings execution back to the UI thread before
        // the settings and the note change.
        var result = await Task.Run(() => Dns.ParseCustom(text));
        // DnsCustomNormal is set only on a successful parse, and ApplyAsync uses an empty value to
        // reject the custom mode.
        Session.Settings.DnsCustomNormal = result.Provider is null ? "" : result.Normal;
        Session.Settings.Save();
        if (result.Provider is { } p)
            ShowCustom(Lang.F("Серверов: {0}{1}", p.V4.Length + p.V6.Length,
                p.DohTemplate is { } d ? " · " + Lang.F("DoH: {0}", new Uri(d).Host) : " · " + Lang.T("без шифрования")),
                Level.Ok);
        else
            ShowCustom(Lang.T(result.Error ?? ""), Level.Bad);
        return result;
    }

    /// <summary>
    /// Empty text hides the note, and a null level clears the foreground so the default color
    /// applies again.
    /// </summary>
    void ShowCustom(string text, Level? level)
    {
        _customNote.Text = text;
        _customNote.IsVisible = text.Length > 0;
        if (level is { } l) Ui.Ink(_customNote, Ui.LevelInk(l));
        else _customNote.ClearValue(TextBlock.ForegroundProperty);
    }

    async Task ProbeAsync()
    {
        // The field is saved first, so the probe always tests the current text. Invalid input
        // stops here because SaveCustomAsync has already shown its error.
        var saved = await SaveCustomAsync();
        if (saved?.Provider is null) return;
        var rows = new List<Dns.ProbeRow>();
        await Session.RunAsync(Lang.T("Проверка DNS"), async (_, cancel) =>
            rows = await Dns.ProbeAsync(saved.Provider, cancel));
        if (rows.Count == 0) return; // идёт другая операция, её результат показало Session.Notify
        // Each row becomes one line with a check or cross mark, the target and the detail.
        var lines = rows.Select(r => (r.Ok ? "✓ " : "✗ ") + r.Target + " — " + r.Detail);
        // Успех определяют нетранизитные цели: транзит сам ломает разбор ответа и завышает счёт.
        var decisive = rows.Where(r => !r.Optional).ToList();
        // All decisive rows passing gives Ok, any passing row otherwise gives Warn, and none gives
        // Bad. If every row is optional, decisive is empty, so the best possible result is Warn.
        ShowCustom(string.Join("\n", lines),
            decisive.Count > 0 && decisive.All(r => r.Ok) ? Level.Ok
                : rows.Any(r => r.Ok) ? Level.Warn : Level.Bad);
    }

    async Task ReadAsync()
    {
        // This text is only temporary, because Show replaces it when the read finishes.
        _status.Text = Lang.T("Читаю адаптеры…");
        _list = await Dns.ReadAsync();
        Show();
    }

    /// <summary>
    /// Show also handles Lang.Changed, and rebuilding every row from _list is what applies the new
    /// language to texts made in code.
    /// </summary>
    void Show()
    {
        _adapters.Children.Clear();
        foreach (var a in _list)
        {
            var alias = new TextBlock { Text = a.Alias, Width = 200, FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis };
            var servers = new TextBlock { Text = a.Servers.Count > 0
                ? string.Join(", ", a.Servers) : Lang.T("серверов нет"),
                TextTrimming = TextTrimming.CharacterEllipsis };
            // A Static value that is only whitespace counts as automatic.
            var kind = Ui.Text(a.Static.Trim().Length > 0 ? "заданы вручную" : "автоматически (от роутера или провайдера)",
                "caption");
            _adapters.Children.Add(new Border { Classes = { "row" }, Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 12,
                Children = { alias, servers, kind },
            } });
        }
        // An empty list shows a single note in place of the rows.
        if (_list.Count == 0)
            _adapters.Children.Add(Ui.Note("Подключённых адаптеров с выходом в интернет не найдено "
                + "(или Windows PowerShell не ответил)."));
        _status.Text = Dns.HasBackup
            ? Lang.T("Программа меняла DNS: прежнее состояние сохранено, его можно вернуть.")
            : Lang.T("DNS не менялся из этой программы.");
        _restore.IsEnabled = Dns.HasBackup;
        Lang.Walk(_adapters); // карточки адаптеров строим из С#: сперва панель пуста, потом заполняется
    }

    async Task ApplyAsync()
    {
        // Provider ids go straight to Dns.ApplyAsync, while custom first becomes an id derived
        // from the normalized text.
        var id = _mode.Selected;
        if (id == "custom")
        {
            // The field is saved again in case the user clicked Apply before it lost focus.
            await SaveCustomAsync();
            if (Session.Settings.DnsCustomNormal.Length == 0)
            {
                Session.Notify("Свой DNS не задан или записан неверно: впишите его в поле выше.", Level.Warn);
                return;
            }
            id = Dns.CustomId(Session.Settings.DnsCustomNormal);
        }
        // The user is asked to confirm only when Session.Owner is set, and without an owner the
        // change goes ahead without a prompt.
        if (Session.Owner != null && !await Dialogs.Confirm(Session.Owner,
            Lang.F("На всех подключённых адаптерах будет поставлен DNS {0}. Прежние настройки запомнятся.\n\nПрименить?",
                Dns.TitleOf(id)), "ПРИМЕНИТЬ", false))
            return;
        DnsChange change = null;
        if (!await Session.RunAsync(Lang.T("Смена DNS"), async (_, _) => change = await Dns.ApplyAsync(id))
            || change == null) return;               // идёт другая операция: её результат покажет Session.Notify
        // An error is checked first, then a warning, and only a clean result reports success.
        if (!change.Ok) Session.Notify(Lang.T(change.Error), Level.Bad);
        else if (change.Warning != null) Session.Notify(change.Warning, Level.Warn);
        else Session.Notify(Lang.T("DNS изменён"), Level.Ok);
        // Rereading shows the new servers and updates the status and restore button from
        // Dns.HasBackup.
        await ReadAsync();
    }

    async Task RestoreAsync()
    {
        DnsChange change = null;
        if (!await Session.RunAsync(Lang.T("Возврат DNS"), async (_, _) => change = await Dns.RestoreAsync())
            || change == null) return;               // идёт другая операция: её результат покажет Session.Notify
        // Restore has no warning branch, so any Ok result is reported as a full success.
        if (!change.Ok) Session.Notify(Lang.T(change.Error), Level.Bad);
        else Session.Notify(Lang.T("DNS возвращён как был"), Level.Ok);
        // The adapters are reread so the list shows the servers as they are after the restore.
        await ReadAsync();
    }
}
