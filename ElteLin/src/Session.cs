/*
 * Holds the application-wide state that the views share: settings and the config and list
 * libraries loaded once, plus the events the views subscribe to. Every event is raised through UI,
 * so handlers run on the Avalonia UI thread whichever thread triggers them. RunAsync lets only one
 * background operation run at a time through Busy, publishes its progress and turns cancellation
 * or failure into notifications. UpdateListsAsync and AutoUpdateListsAsync build on RunAsync and
 * then write the lists into engine packages through ApplyLists. CheckVersionsAsync asks three
 * release sources in parallel and caches the answer in updates.json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ElteLin.Core;

namespace ElteLin;

/// <summary>Состояние сессии: движок, настройки и журнал строятся один раз на всё приложение.</summary>
public static class Session
{
    public static Settings Settings { get; } = Settings.Load();
    /// <summary>Пакет движка по пути из текущих настроек.</summary>
    public static Package Package => new(Paths.Zapret(Settings));
    public static ConfigLibrary Library { get; } = ConfigLibrary.Load();
    public static ListLibrary Sets { get; } = ListLibrary.Load();

    /// <summary>
    /// Состояние изменилось; подписчики вызываются в потоке интерфейса.
    /// </summary>
    public static event Action? Refresh;
    public static void Changed() => UI(() => Refresh?.Invoke());

    public static void UI(Action action)
    {
        // On the UI thread the action runs inline, so the caller sees the handlers finish before
        // it continues. From any other thread it is queued with Post and the call returns at once.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) action();
        else Avalonia.Threading.Dispatcher.UIThread.Post(action);
    }

    /// <summary>Просьба открыть конфиг в поле.</summary>
    public static event Action<ConfigUnit>? EditRequested;
    public static void EditInField(ConfigUnit unit) =>
        UI(() => EditRequested?.Invoke(unit));

    public static Func<ConfigUnit>? FieldUnit { get; set; }

    public static Avalonia.Controls.Window? Owner { get; set; }

    /// <summary>
    /// Фоновая операция идёт уже: второе действие поверх неё не запускается.
    /// </summary>
    public static bool Busy { get; private set; }
    public static event Action? BusyChanged;

    /// <summary>-1 — без наперёд заданной шкалы; <see cref="CancelOperation"/> останавливает.</summary>
    public static double Progress { get; private set; }
    public static event Action? ProgressChanged;
    /// <summary>
    /// The token source exists only while RunAsync runs, so CancelOperation at any other time does
    /// nothing.
    /// </summary>
    private static System.Threading.CancellationTokenSource? _cancel;
    public static void CancelOperation() => _cancel?.Cancel();

    public static async Task<bool> RunAsync(string title,
        Func<Action<string, long, long>, System.Threading.CancellationToken, Task> work)
    {
        // A call made while another operation runs is refused with a warning naming that
        // operation. It returns false without starting the work.
        if (Busy) { Notify(Lang.F("Занято: {0}", BusyText), Level.Warn); return false; }
        // Progress -1 shows an indeterminate scale until the work reports a positive total.
        Busy = true; BusyText = title; Progress = -1;
        _cancel = new System.Threading.CancellationTokenSource();
        UI(() => { BusyChanged?.Invoke(); ProgressChanged?.Invoke(); });
        try
        {
            await work((phase, done, total) =>
            {
                // For example, done 30 of total 120 gives 0.25. A done value past the total is
                // capped at 1, and a total of zero or less switches back to -1.
                Progress = total > 0 ? Math.Min(1, done / (double)total) : -1;
                // Only the "download" phase rewrites BusyText, giving a megabyte count such as
                // 5242880 of 10485760 bytes shown as 5.0 of 10.0.
                if (phase == "download" && total > 0)
                    BusyText = Lang.F("{0}: {1:N1} из {2:N1} МБ", title, done / 1048576.0, total / 1048576.0);
                UI(() => { ProgressChanged?.Invoke(); BusyChanged?.Invoke(); });
            }, _cancel.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the token only produces a warning. Other exceptions are also
            // logged as errors.
            Notify(Lang.F("Остановлено: {0}", title), Level.Warn);
            return false;
        }
        catch (Exception e)
        {
            Log.Error(Lang.F("{0}: {1}", title, e.Message));
            Notify(Lang.F("{0}: {1}", title, e.Message), Level.Bad);
            return false;
        }
        finally
        {
            // The state is reset whether the work succeeds, is cancelled or throws, so the next
            // RunAsync can start.
            Busy = false; BusyText = ""; Progress = 0;
            _cancel.Dispose(); _cancel = null;
            UI(() => { BusyChanged?.Invoke(); ProgressChanged?.Invoke(); Changed(); });
        }
    }

    public static event Action<string, Level>? Notice;
    public static void Notify(string text, Level level = Level.Note)
    {
        // Перевод по словарю здесь снимает это одним местом.
        text = Lang.T(text);
        switch (level)
        {
            case Level.Ok: Log.Ok(text); break;
            case Level.Warn: Log.Warn(text); break;
            case Level.Bad: Log.Error(text); break;
            default: Log.Info(text); break;
        }
        UI(() => Notice?.Invoke(text, level));
    }

    /// <summary>
    /// Запись списков в пакеты движков по целям и режиму из настроек.
    /// </summary>
    public static List<ListLibrary.EngineApplied> ApplyLists()
    {
        // Any exception from ApplyAll becomes a notification and an empty list, so ReportApplied
        // then reports nothing.
        try { return Sets.ApplyAll(Package, Settings.ListsTargets, Settings.ByeListMode); }
        catch (Exception e)
        {
            Notify(Lang.F("Списки не записаны: {0}", e.Message), Level.Bad);
            return new List<ListLibrary.EngineApplied>();
        }
    }

    /// <summary>
    /// Any engine name other than the two listed is shown as plain ZAPRET.
    /// </summary>
    public static string EngineName(string engine) => engine switch
    {
        "zapret2" => "ZAPRET 2",
        "byedpi" => "BYEDPI",
        _ => "ZAPRET",
    };

    public static void ReportApplied(IReadOnlyList<ListLibrary.EngineApplied> applied)
    {
        foreach (var a in applied)
        {
            if (a.Report is { } r)
            {
                Notify(Lang.F("{0}: записано доменов {1}, адресов {2}.",
                    EngineName(a.Engine), r.Domains.ToString("N0"), r.Ips.ToString("N0")), Level.Ok);
                if (r.IpNote != null) Notify(r.IpNote, Level.Warn);
            }
            else if (a.Skipped != null) Notify(a.Skipped, Level.Warn);
        }
        // The restart hint appears if at least one engine other than zapret2 received lists.
        if (applied.Any(a => a.Report != null && a.Engine != "zapret2"))
            Notify("Перезапустите работающий обход, чтобы списки вступили в силу.", Level.Note);
    }

    /// <summary>
    /// Обновление выбранных списков одной фоновой операцией с последующей записью
    /// в движки.
    /// </summary>
    public static async Task<bool> UpdateListsAsync(IReadOnlyList<ListSet> which)
    {
        // An empty selection counts as success and starts no background operation.
        if (which.Count == 0) return true;
        var messages = new List<(bool ok, string message)>();
        // If RunAsync is refused, fails or is cancelled, the method returns false before anything
        // is applied. Messages already collected are not shown.
        if (!await RunAsync(Lang.T("Обновление списков"), async (progress, cancel) =>
        {
            for (int i = 0; i < which.Count; i++)
            {
                // Progress counts list sets. With 4 sets it reports 0/4, 1/4, 2/4 and 3/4 before
                // each update, then 4/4 at the end.
                progress("lists", i, which.Count);
                messages.Add(await Sets.UpdateAsync(which[i], cancel));
            }
            progress("lists", which.Count, which.Count);
        })) return false;
        // Цели и режим записи берутся из настроек целиком.
        foreach (var (ok, message) in messages)
            Notify(message, ok ? Level.Ok : Level.Bad);
        ReportApplied(ApplyLists());
        Changed();
        // Returns true only when every set's update reported ok.
        return messages.All(m => m.ok);
    }

    /// <summary>Фоновое обновление из расписания: освежает засидевшиеся списки.</summary>
    public static async Task AutoUpdateListsAsync()
    {
        // Nothing happens if auto-update is off or another operation is running. Sets older than
        // 23 hours count as stale.
        if (!Settings.ListsAutoUpdate || Busy) return;
        var stale = Sets.Stale(TimeSpan.FromHours(23));
        if (stale.Count > 0)
            await UpdateListsAsync(stale);
    }

    /// <summary>
    /// Serialized as the updates.json cache. A version stays an empty string while it is unknown.
    /// </summary>
    public sealed class Latest
    {
        public string Zapret { get; set; } = "";
        public string Zapret2 { get; set; } = "";
        public string ByeDpi { get; set; } = "";
        public DateTime Checked { get; set; }
        /// <summary>
        /// Ответили все источники.
        /// </summary>
        public bool Answered { get; set; }
    }

    public static string BusyText { get; private set; } = "";

    /// <summary>Последние известные версии пакетов.</summary>
    public static Latest Versions { get; private set; } = new();
    private static string CacheFile => System.IO.Path.Combine(Paths.State, "updates.json");

    public static event Action? VersionsChanged;

    /// <summary>
    /// Установленная версия zapret.
    /// </summary>
    public static string InstalledZapret() => Package.Version();

    public static async Task CheckVersionsAsync(bool force)
    {
        try
        {
            // Unless force is set, the cache is reused. A fully answered check stays valid for 6
            // hours and a partial one for 15 minutes, so sources that failed are asked again
            // sooner. A missing, unreadable or malformed cache falls through to the network.
            if (!force && System.IO.File.Exists(CacheFile)
                && JsonSerializer.Deserialize<Latest>(System.IO.File.ReadAllText(CacheFile)) is { } c
                && DateTime.Now - c.Checked < (c.Answered ? TimeSpan.FromHours(6) : TimeSpan.FromMinutes(15)))
            {
                Versions = c; UI(() => VersionsChanged?.Invoke());
                return;
            }
        }
        catch { }
        // The three requests run at the same time, and reading Result after WhenAll does not
        // block.
        var zap = Net.LatestAsync(ZapretUpdater.Repo);
        var z2 = Net.LatestAsync(Zapret2.Repo);
        var bye = Net.LatestAsync(ByeDpi.Repo);
        await Task.WhenAll(zap, z2, bye);
        // A source that returned nothing keeps its previously known version instead of clearing
        // it.
        var fresh = new Latest
        {
            Zapret = zap.Result?.Version ?? Versions.Zapret,
            Zapret2 = z2.Result?.Version ?? Versions.Zapret2,
            ByeDpi = bye.Result?.Version ?? Versions.ByeDpi,
            Checked = DateTime.Now,
            Answered = zap.Result != null && z2.Result != null && bye.Result != null,
        };
        Versions = fresh;
        // Failing to write the cache is ignored; the in-memory Versions value is already updated.
        try { SafeFile.WriteAllText(CacheFile, JsonSerializer.Serialize(fresh)); } catch { }
        UI(() => VersionsChanged?.Invoke());
    }

    /// <summary>
    /// true — в каталоге новее, false — то же или старее, null — одна из версий
    /// неизвестна.
    /// </summary>
    public static bool? Newer(string installed, string latest) =>
        installed.Length == 0 || latest.Length == 0 ? null : Net.IsNewer(latest, installed);
}
