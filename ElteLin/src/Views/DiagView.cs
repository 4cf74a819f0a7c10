/*
 * Builds the diagnostics card that runs the checks for Session.Package and shows one row per
 * result, with the worst first. The checks run on the first Loaded event, again after each
 * language change, from the re-run button, and after every fix. A row whose Check carries a Fix
 * key gets a button that passes the key to FixAsync. FixAsync runs the matching Diagnostics action
 * on the thread pool, signals Session.Changed and then checks again. The two card-wide buttons
 * that delete things ask for confirmation first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using ElteLin.Core;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ElteLin.Views;

/// <summary>Conditions for zapret to work and the things that actually break it.</summary>
public sealed class DiagView : UserControl
{
    /// <summary>
    /// Holds one bordered row per check, and is rebuilt from scratch on every run.
    /// </summary>
    private readonly StackPanel _rows = new() { Spacing = 0 };
    private readonly TextBlock _summary = Ui.Text("", "cardtitle");
    private readonly TextBlock _hint = Ui.Note("");
    /// <summary>
    /// Set by the first Loaded event. It keeps later Loaded events from re-running the checks and
    /// lets language changes trigger them.
    /// </summary>
    private bool _loadedOnce;

    public DiagView()
    {
        var rerun = Ui.Btn("ПРОВЕРИТЬ СНОВА", () => RunAsync(), "run",
            "Проверяет всё ещё раз. Ничего не меняет, кроме меток времени TCP: их программа включает сама, как и service.bat.");
        var conflicts = Ui.Btn("СНЯТЬ КОНФЛИКТУЮЩИЕ СЛУЖБЫ", () => RemoveConflictsAsync(), "danger",
            "Останавливает и удаляет службы других обходов (GoodbyeDPI, discordfix_zapret, winws1, winws2) и драйверы WinDivert, которыми они пользуются. Отменить нельзя.");
        var discordCache = Ui.Btn("ОЧИСТИТЬ КЭШ DISCORD", () => ClearDiscordAsync(), "danger",
            "Закрывает Discord (Stable, PTB, Canary, Development) и удаляет его папки Cache, Code Cache и GPUCache. Помогает, если Discord внезапно перестал работать. Входить заново не придётся.");

        var card = Ui.Card("ПРОВЕРКИ",
            Ui.VStack(8, _summary, _hint, _rows, Ui.Rule(), Ui.Wrap(rerun, conflicts, discordCache)),
            "Причины, по которым zapret чаще всего не работает: чужие службы, антивирус, прокси, VPN, лишний драйвер, путь с кириллицей.");

        Content = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(14, 12, 18, 14), Children = { card } } };

        // Checks run on the first visit only; the button re-runs them.
        Loaded += (_, _) => { if (!_loadedOnce) { _loadedOnce = true; RunAsync(); } };
        // Before the first load there are no rows to rebuild, and the Loaded handler will run the
        // checks anyway.
        Lang.Changed += () => { if (_loadedOnce) RunAsync(); };
    }

    private async Task RunAsync()
    {
        // The previous rows stay visible until Show replaces them, so only the summary shows that
        // a run is in progress.
        _summary.Text = Lang.T("Проверяю…");
        Show(await Diagnostics.RunAsync(Session.Package));
    }

    private void Show(System.Collections.Generic.List<Check> list)
    {
        // Without clearing, every re-run would add its rows below the old ones.
        _rows.Children.Clear();

        // Checks with a higher numeric Level come first. OrderByDescending is stable, so checks of
        // equal level keep the order Diagnostics returned.
        foreach (var c in list.OrderByDescending(c => (int)c.Level))
        {
            var dot = Ui.Dot(Ui.LevelInk(c.Level), 10);
            dot.Margin = new Thickness(0, 4, 0, 0);
            dot.VerticalAlignment = VerticalAlignment.Top;

            var text = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = c.Title,
                        FontWeight = c.Level == Level.Ok ? FontWeight.Normal : FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            };

            // An empty Detail adds no note, so the row shows only its title.
            if (c.Detail.Length > 0) text.Children.Add(Ui.Note(c.Detail));

            var line = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10,
                Children = { dot, text },
            };
            // Both children are placed explicitly, because a Grid child without a column setting
            // lands in column 0.
            Grid.SetColumn(dot, 0);
            Grid.SetColumn(text, 1);

            if (c.Fix is not null)
            {
                // Only "tcpts" and "windivert" have their own labels. Any other key, including
                // "bypasses", is labelled as removing services.
                var label = c.Fix switch { "tcpts" => "ВКЛЮЧИТЬ", "windivert" => "СНЯТЬ ДРАЙВЕР", _ => "СНЯТЬ СЛУЖБЫ" };
                // The lambda captures this iteration's check, so each button fixes its own row.
                var fix = Ui.Btn(label, () => FixAsync(c.Fix), c.Fix == "bypasses" ? "small danger" : "small amber");
                Grid.SetColumn(fix, 2);
                line.Children.Add(fix);
            }

            var row = new Border { Child = line };
            row.Classes.Add("row");
            _rows.Children.Add(row);
        }

        var bad = list.Count(c => c.Level == Level.Bad);
        var warn = list.Count(c => c.Level == Level.Warn);

        // With 2 Bad and 1 Warn this reads "Проблем: 2, замечаний: 1". With 0 Bad and 3 Warn it
        // takes the second branch, and with neither it reports that all is well.
        _summary.Text = bad > 0 ? Lang.F("Проблем: {0}, замечаний: {1}", bad, warn)
            : warn > 0 ? Lang.F("Замечаний: {0}. Явных проблем нет.", warn)
            : Lang.T("Всё в порядке.");

        _hint.Text = Exec.IsAdmin ? ""
            : Lang.T("Программа запущена без прав администратора: часть проверок и все исправления недоступны.");

        // The rows were created after the rest of the view, so they are passed to Lang.Walk here.
        Lang.Walk(_rows);
    }

    /// <summary>
    /// Runs the Diagnostics action off the UI thread. A key matching no case does nothing, yet the
    /// session is still signalled and the checks still re-run.
    /// </summary>
    private async Task FixAsync(string? fix)
    {
        await Task.Run(() =>
        {
            switch (fix)
            {
                case "tcpts": Diagnostics.EnableTcpTimestamps(); break;
                case "windivert": Diagnostics.ReleaseWinDivert(); break;
                case "bypasses": Diagnostics.RemoveConflicts(); break;
            }
        });

        Session.Changed();
        await RunAsync();
    }

    /// <summary>A separate entry point because the wording has to say what gets deleted.</summary>
    private async Task RemoveConflictsAsync()
    {
        // When Session.Owner is null there is nothing to anchor the dialog to, so the removal goes
        // ahead without asking.
        if (Session.Owner is not null && !await Dialogs.Confirm(Session.Owner,
            "Службы GoodbyeDPI, discordfix_zapret, winws1 и winws2 (если они есть) будут остановлены и удалены вместе с драйверами WinDivert.\n\nСнять?",
            "СНЯТЬ", danger: true)) return;

        await FixAsync("bypasses");
    }

    private async Task ClearDiscordAsync()
    {
        if (Session.Owner is not null && !await Dialogs.Confirm(Session.Owner,
            "Discord будет закрыт, а его папки Cache, Code Cache и GPUCache удалены. Входить заново не придётся.\n\nОчистить?",
            "ОЧИСТИТЬ", danger: true)) return;

        // ClearDiscordCache returns the number of folders removed. Zero is shown as a warning that
        // nothing was found.
        var n = await Task.Run(Diagnostics.ClearDiscordCache);
        Session.Notify(n > 0 ? Lang.F("Кэш Discord очищен: папок {0}", n) : Lang.T("Кэша Discord не нашлось."),
            n > 0 ? Level.Ok : Level.Warn);
    }
}
