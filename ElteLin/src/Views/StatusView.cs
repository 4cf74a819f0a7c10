/*
 * Shows DPI-tool output and start/stop events in a scrollable read-only text block, choosing the
 * source with a filter chip group. A 700 ms dispatcher timer, plus filter and language changes,
 * attachment and the clear button, all call Refresh, which rebuilds the text and writes it only
 * when it differs or a refresh is forced. For the manager filter, lines come from a FileTail on
 * the ByeDPI Manager log and build up in a capped buffer; other filters read the app's recent log
 * entries through StatusLog. The clear time and that buffer are the state shared by the clear
 * button and Refresh.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Threading;
using ElteLin.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ElteLin.Views;

/// <summary>
/// A live read-out of what the DPI tools this app has started are saying, plus the start and stop events from this app's own log.
/// One filter picks the tool: Zapret, Zapret 2, ByeDPI, all of them, or the ByeDPI Manager window's log, which is read as the file grows.
/// The view refreshes on its own while it is visible.
/// </summary>
public sealed class StatusView : UserControl
{
    private readonly SelectableTextBlock _log = new() { TextWrapping = Avalonia.Media.TextWrapping.NoWrap };
    private readonly ScrollViewer _scroll;
    private readonly ToggleButton _follow;
    private readonly TextBlock _hint;
    /// <summary>
    /// Given the StatusLog.ManagerLogFile method itself rather than a path, since that method can
    /// return null when no manager log exists yet.
    /// </summary>
    private readonly FileTail _managerTail = new(StatusLog.ManagerLogFile);
    /// <summary>
    /// Lines gathered from the manager tail across refreshes, capped at 1500 in Refresh and emptied
    /// by the clear button.
    /// </summary>
    private readonly List<string> _managerLines = new();
    private Ui.ChipGroup _filter;
    /// <summary>
    /// Entries before this moment are dropped by StatusLog.Select; MinValue keeps everything until
    /// the clear button is pressed.
    /// </summary>
    private DateTime _clearedAt = DateTime.MinValue;
    private string _shown = "\u0001"; // sentinel so the first render always lands

    public StatusView()
    {
        _follow = Ui.Chip("СЛЕДИТЬ", "Журнал сам прокручивается к новым строкам. Выключите, чтобы читать спокойно.");
        _hint = Ui.Note("");
        _filter = new Ui.ChipGroup(new[]
        {
            (Data: "all", Label: "ВСЕ", Tip: "Строки всех DPI-инструментов вместе."),
            (Data: "winws", Label: "ZAPRET", Tip: "winws.exe (Flowseal) и служба zapret."),
            (Data: "winws2", Label: "ZAPRET 2", Tip: "winws2.exe."),
            (Data: "ciadpi", Label: "BYEDPI", Tip: "ciadpi.exe и подключение ByeDPI."),
            (Data: "manager", Label: "MANAGER", Tip: "Журнал окна ByeDPI Manager: файл Tools\\ByeDPI\\logs\\bdmanager_дата.log, он читается по мере роста."),
        }, "all");
        // Forced so switching filters redraws even if the new text happens to match the old.
        _filter.Changed += _ => Refresh(force: true);
        _follow.IsChecked = true;

        _scroll = new ScrollViewer
        {
            Content = _log,
            Height = 420,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var terminal = new Border { Child = _scroll, Padding = new Thickness(8, 6) };
        terminal.Classes.Add("field");

        var copy = Ui.Btn("КОПИРОВАТЬ", () => CopyAsync(), "small", "Копирует показанные строки в буфер обмена.");
        // Clearing only moves the cut-off time and empties the manager buffer; no log file is
        // touched.
        var clear = Ui.Btn("ОЧИСТИТЬ ЭКРАН", () => { _clearedAt = DateTime.Now; _managerLines.Clear(); Refresh(force: true); },
            "small", "Убирает показанное с экрана: новые строки пойдут дальше. Файлы журналов остаются.");
        var open = Ui.Btn("ФАЙЛ ЖУРНАЛА", () => OpenLogFile(), "small link",
            "Открывает в Блокноте журнал программы за сегодня (._runtime\\logs) или, в разделе MANAGER, журнал Manager.");

        var card = Ui.Card("ЖУРНАЛ", Ui.VStack(8,
            Ui.HStack(10, Ui.Text("Показать:", "caption"), _filter.Panel),
            terminal,
            _hint,
            Ui.Wrap(_follow, copy, clear, open)),
            "Строки, которые печатают DPI-инструменты, когда их запускает эта программа, и события запуска и остановки. "
            + "Тот же журнал, что внизу окна (Ctrl+J), только по DPI-инструментам и с самого запуска программы.");

        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(14, 12, 18, 14), Spacing = 12, Children = { card } },
        };

        Lang.Changed += () => Refresh(force: true);
        var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        // Skipped while hidden, so the manager tail is not polled and no text is rebuilt off
        // screen.
        poll.Tick += (_, _) => { if (IsEffectivelyVisible) Refresh(false); };
        poll.Start();
        AttachedToVisualTree += (_, _) => Refresh(force: true);
    }

    /// <summary>Switch the filter to the tool that runs the given engine.</summary>
    public void ShowEngine(string app) => _filter.Select(app == "zapret2" ? "winws2" : app == "byedpi" ? "ciadpi" : "winws");

    private void Refresh(bool force)
    {
        string filter = _filter.Selected;
        List<string> rows;
        if (filter == "manager")
        {
            // Poll runs only while the manager filter is selected, so its output is added to the
            // buffer only then.
            _managerLines.AddRange(_managerTail.Poll());
            // Trims from the front to keep the newest lines: with 1600 buffered, the first 100 are
            // removed.
            if (_managerLines.Count > 1500) _managerLines.RemoveRange(0, _managerLines.Count - 1500);
            rows = [.. _managerLines];
            _hint.Text = StatusLog.ManagerLogFile() is null ? Lang.T("У ByeDPI Manager пока нет журнала: он появится, когда окно Manager запустят.") : "";
        }
        else
        {
            // Log entries are filtered by tool name and clear time, then each is formatted into
            // one display line.
            rows = StatusLog.Select(Log.Recent(), filter, _clearedAt).Select(StatusLog.Format).ToList();
            _hint.Text = rows.Count == 0 ? Lang.T("Пока тихо: DPI-инструменты, запущенные из этой программы, печатают сюда.") : "";
        }
        // A null hint text compares as not greater than zero, so the hint stays hidden.
        _hint.IsVisible = _hint.Text?.Length > 0;
        string text = string.Join("\n", rows);
        // Comparing the joined text avoids resetting the text block, and losing the reader's
        // selection, on every timer tick.
        if (!force && text == _shown) return;
        _shown = text;
        _log.Text = text;
        // Posted at Background priority so the scroll runs after the new text has been laid out
        // and the end is its real end.
        if (_follow.IsChecked == true) Dispatcher.UIThread.Post(_scroll.ScrollToEnd, DispatcherPriority.Background);
    }

    private async Task CopyAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null) await clipboard.SetTextAsync(_log.Text ?? "");
        Session.Notify(Lang.T("Показанное скопировано"), Level.Note);
    }

    private void OpenLogFile()
    {
        // The manager filter opens the manager log, which may be null; every other filter opens
        // this app's log named after today's date as yyyy-MM-dd.log in Paths.Logs.
        string? file = _filter.Selected == "manager"
            ? StatusLog.ManagerLogFile()
            : Path.Combine(Paths.Logs, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        if (file is not null && File.Exists(file)) Exec.OpenText(file);
        else Session.Notify(Lang.T("Файла журнала ещё нет."), Level.Warn);
    }
}
