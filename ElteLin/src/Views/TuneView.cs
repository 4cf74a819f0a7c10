/*
 * Runs each candidate setting of the chosen DPI tool in turn, sends a request to each test site
 * through it, and lists the results with an apply button on each working row. TuneAsync takes a
 * snapshot of the candidates and sites. It calls TryAsync for one candidate at a time on the
 * thread pool and adds each returned Row to _results on the UI side. ShowRows rebuilds the whole
 * list from _results on every change. Apply hands the chosen row to the current tool's setter, so
 * _results and _app must always describe the same tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElteLin.Core;

namespace ElteLin.Views;

/// <summary>
/// STRATEGIES: the candidates of the tool chosen at the top are run one by one and tried on the
/// test sites (Settings.TuneSites); the rows come best first and one of them can be applied.
/// </summary>
public sealed class TuneView : UserControl
{
    /// <summary>A tried candidate: sites that answered of those asked, their average time, or why the tool did not work.</summary>
    private sealed record Row(Candidate Candidate, int Ok, int Total, int AvgMs, string Error, DateTime Tested);

    private readonly TextBlock _caption = Ui.Text("", "caption");
    private readonly TextBlock _count = Ui.Note("");
    private readonly StackPanel _rows = new() { Spacing = 0 };
    private readonly Button _start;
    /// <summary>
    /// Kept in the order the candidates were tried; ShowRows sorts only what it shows, never this
    /// list.
    /// </summary>
    private readonly List<Row> _results = [];
    /// <summary>
    /// Starts at zapret until ShowEngine changes it; it picks the candidates, the caption and the
    /// Apply branch.
    /// </summary>
    private string _app = "zapret";

    public TuneView()
    {
        _start = Ui.Btn("ПОДОБРАТЬ", () => _ = TuneAsync(), "run",
            "Запускает DPI-инструмент с каждым вариантом по очереди и открывает с ним тестовые сайты. Его работающий обход останавливается и после подбора остаётся выключенным; СТОП внизу прерывает подбор.");
        var card = Ui.Card("ПОДБОР", Ui.VStack(8, _caption, _count, Ui.Wrap(_start), _rows),
            "Лучшие — сверху: больше ответивших сайтов, затем меньше среднее время. ПРИМЕНИТЬ переносит вариант в DPI-инструмент: для Zapret — в кэш и поле CONFIGS, для zapret2 — в пресет, для ByeDPI — в параметры подключения.");
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(14, 12, 18, 14), Spacing = 12, Children = { card } },
        };
        // Posted to this page's own dispatcher: both events may be raised from another thread.
        Session.BusyChanged += () => Dispatcher.Post(() => _start.IsEnabled = !Session.Busy);
        // Both the count line and the rows hold translated text, so a language change rebuilds
        // both.
        Lang.Changed += () => Dispatcher.Post(() => { ShowCount(); ShowRows(); });
        ShowCount();
    }

    /// <summary>Aims the page at "zapret", "zapret2" or "byedpi"; results of another tool are dropped.</summary>
    public void ShowEngine(string app)
    {
        // Picking the same tool again keeps the results. Only a switch clears them, so every row
        // always belongs to _app, which Apply relies on.
        if (app != _app) _results.Clear();
        _app = app;
        ShowCount();
        ShowRows();
    }

    private void ShowCount()
    {
        var sites = Session.Settings.TuneSites;
        _caption.Text = Lang.F("DPI-инструмент: {0}", Session.EngineName(_app));
        _count.Text = Lang.F("Вариантов: {0} · сайтов: {1} ({2})", Tune.Candidates(_app, Session.Package).Count, sites.Count, string.Join(", ", sites));
    }

    private async Task TuneAsync()
    {
        // Captured here so that rows from this run are dropped if the page is switched to another
        // tool before the run ends.
        var app = _app;
        var candidates = Tune.Candidates(app, Session.Package);
        if (candidates.Count == 0) { Session.Notify("Пробовать нечего: установите DPI-инструмент кнопкой UPDATE.", Level.Warn); return; }
        // Copied, so editing the site list during a run doesn't change what later candidates are
        // tried on; each row's Total is this copy's count.
        var sites = Session.Settings.TuneSites.ToList();
        var engine = Tune.Engine(app, Session.Package);
        // Cleared before the run starts, so a new run never mixes with rows from an earlier one.
        _results.Clear();
        ShowRows();
        await Session.RunAsync(Lang.T("Подбор стратегий"), async (progress, cancel) =>
        {
            for (var i = 0; i < candidates.Count; i++)
            {
                // Reports candidate i before it is tried; the last call, with Count and Count,
                // marks the run as finished.
                progress("tune", i, candidates.Count);
                // Each candidate is awaited to its end, with its engine stopped, before the next
                // one starts, so only one tuned instance runs at a time.
                var row = await Task.Run(() => TryAsync(engine, candidates[i], sites, cancel));
                Session.UI(() => { if (_app == app) { _results.Add(row); ShowRows(); } });
            }
            progress("tune", candidates.Count, candidates.Count);
        });
    }

    private static async Task<Row> TryAsync(ITuneEngine engine, Candidate candidate, List<string> sites, CancellationToken cancel)
    {
        // A refused start stops nothing: the running engine (the zapret service's winws) is not this tuning's.
        var (error, proxy) = await engine.StartAsync(candidate, cancel);
        if (error.Length > 0) return new Row(candidate, 0, sites.Count, 0, error, DateTime.Now);
        try
        {
            // Gives the engine SettleMs to come up, then asks whether it has already failed. A
            // tool that died on start is then reported with its own message instead of as zero
            // sites answered.
            await Task.Delay(engine.SettleMs, cancel);
            if (engine.Failure() is { Length: > 0 } failure) return new Row(candidate, 0, sites.Count, 0, failure, DateTime.Now);
            // A new client for each candidate, through the engine's proxy when StartAsync returned
            // one and directly otherwise; the 8-second timeout applies to each request.
            using var http = new HttpClient(new SocketsHttpHandler { Proxy = proxy, UseProxy = proxy is not null }) { Timeout = TimeSpan.FromSeconds(8) };
            var times = new List<double>();
            foreach (var site in sites)
            {
                var clock = Stopwatch.StartNew();
                try
                {
                    // With ResponseHeadersRead the request completes once the headers arrive, so
                    // the measured time leaves out the body download.
                    using var answer = await http.GetAsync(site, HttpCompletionOption.ResponseHeadersRead, cancel);
                    // A block page or a server error is no working site; a redirect is.
                    if ((int)answer.StatusCode < 400) times.Add(clock.Elapsed.TotalMilliseconds);
                }
                // No answer in time, or the connection was cut: the site failed, the next goes on.
                catch (Exception) when (!cancel.IsCancellationRequested) { }
            }
            // Only sites that answered count in the average: 120 and 281 ms give (int)200.5 = 200.
            // With none answered it is 0. A cancellation isn't caught above, so it leaves through
            // finally.
            return new Row(candidate, times.Count, sites.Count, times.Count > 0 ? (int)times.Average() : 0, "", DateTime.Now);
        }
        finally { engine.Stop(); }
    }

    private void ShowRows()
    {
        _rows.Children.Clear();
        // Most sites answered first; at equal counts, error rows go last (false sorts before
        // true), then the faster rows. For example, 3/150 ms, 3/200 ms, 0 answered, then 0 with an
        // error.
        foreach (var r in _results.OrderByDescending(r => r.Ok).ThenBy(r => r.Error.Length > 0).ThenBy(r => r.AvgMs))
        {
            var detail = r.Error.Length > 0 ? Ui.Note(r.Error)
                : Ui.Note(r.Ok > 0 ? Lang.F("ответили {0} из {1} · {2} мс", r.Ok, r.Total, r.AvgMs) : Lang.F("ответили {0} из {1}", r.Ok, r.Total));
            if (r.Error.Length > 0) Ui.Ink(detail, "BurnInk");
            var text = new StackPanel { Children = { new TextBlock { Text = r.Candidate.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }, detail } };
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10, Children = { text } };
            // Rows with an error get no apply button; each button's lambda keeps its own row r.
            if (r.Error.Length == 0)
            {
                var apply = Ui.Btn("ПРИМЕНИТЬ", () => Apply(r), "small run", "Переносит этот вариант в DPI-инструмент.");
                apply.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(apply, 1);
                line.Children.Add(apply);
            }
            _rows.Children.Add(new Border { Child = line }.Classed("row"));
        }
        Lang.Walk(_rows);
    }

    private void Apply(Row r)
    {
        // Branches on _app, not on the row; ShowEngine keeps the two the same.
        switch (_app)
        {
            case "zapret2":
                if (Actions.PutZapret2Preset is null) return;
                // The success notice is shown only when the setter returns true.
                if (!Actions.PutZapret2Preset(r.Candidate.Args)) return;
                Session.Notify(Lang.F("Пресет zapret2 сохранён со стратегией «{0}»", r.Candidate.Title), Level.Ok);
                break;
            case "byedpi":
                if (Actions.PutByeArgs is null) return;
                Actions.PutByeArgs(r.Candidate.Args);
                Session.Notify(Lang.F("Параметры ByeDPI: {0}", r.Candidate.Args), Level.Ok);
                break;
            default:
                // For zapret the test figures go with the strategy into the library; the unit is
                // then opened in the CONFIGS field.
                var unit = new ConfigUnit { Title = r.Candidate.Title, Args = r.Candidate.Args, Source = r.Candidate.Title, Tested = r.Tested, Ok = r.Ok, Total = r.Total, AvgMs = r.AvgMs };
                Actions.Remember(unit, false);
                Session.EditInField(unit);
                break;
        }
    }
}
