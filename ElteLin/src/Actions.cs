/*
 * Starts, stops, installs, updates and uninstalls three bypass engines and the zapret service and
 * WinDivert driver: zapret runs as winws processes, zapret2 as winws2 and ByeDPI as ciadpi. Most
 * public entry points go through Exclusive, which runs the work under a title via Session.RunAsync
 * and passes back the body's bool. Blocking process and service calls run inside Task.Run, and
 * most paths report through Session.Notify and then call Session.Changed so views refresh. Before
 * any engine starts, StopOthers halts the other engines so two bypasses never run at once. Views
 * can plug in delegates that StartCoreAsync prefers over saved settings.
 */
using ElteLin.Core;
using ElteLin.Views;
using Avalonia.Controls;

namespace ElteLin;

public static class Actions
{
    /// <summary>
    /// Returns null when the arguments can run, otherwise a user-facing reason; expanded is set to
    /// "" first so every early return leaves it assigned. The checks run in order: package and
    /// engine present, variables expanded from the game-filter-based set, no unknown variables, no
    /// missing files. With two unknown variables the message names both, but with two missing files
    /// only the first is reported.
    /// </summary>
    public static string? Prepare(string args, out string expanded)
    {
        var package = Session.Package;
        expanded = "";
        if (!package.Exists || !package.HasEngine) return Lang.F("Zapret не установлен: нет {0}. Установите его в разделе ZAPRET.", package.Winws);
        package.EnsureUserLists();
        expanded = Package.Expand(args, package.Variables(package.ReadGameFilter()), out var unknown);
        if (unknown.Count > 0) return Lang.F("Неизвестные переменные: {0}", string.Join(", ", unknown));
        var missing = Package.MissingFiles(expanded);
        if (missing.Count > 0) return Lang.F("Нет файла: {0}", missing[0]);
        return null;
    }

    /// <summary>
    /// The body's bool is caught in a closure because Session.RunAsync doesn't return it; if
    /// RunAsync returns without running the body, the caller gets false.
    /// </summary>
    private static async Task<bool> Exclusive(string title, Func<Task<bool>> body)
    {
        var result = false;
        await Session.RunAsync(title, async (_, _) => result = await body());
        return result;
    }

    public static Task<bool> RunAsync(string args, string label, string dns = "") =>
        Exclusive(Lang.F("Запуск: {0}", label), () => RunCoreAsync(args, label, dns));

    /// <summary>
    /// Order matters: argument checks, a refusal only when the service state is exactly "RUNNING"
    /// (START_PENDING doesn't block here), optional DNS change, then stopping and starting on a
    /// worker thread. Bypass.Start returns null on success or an error text.
    /// </summary>
    private static async Task<bool> RunCoreAsync(string args, string label, string dns)
    {
        var blocked = Prepare(args, out var expanded);
        if (blocked is not null) { Session.Notify(blocked, Level.Bad); return false; }
        if (ZapretService.State() == "RUNNING")
        {
            Session.Notify("Работает служба zapret. Остановите или снимите её, чтобы запустить другую конфигурацию.", Level.Warn);
            return false;
        }
        // An empty dns or "keep" leaves DNS untouched; a failed DNS change only warns and the
        // launch still goes ahead.
        if (dns.Length > 0 && dns != "keep")
        {
            var result = await Dns.ApplyAsync(dns);
            if (!result.Ok) Session.Notify(Lang.F("DNS не изменён: {0}", result.Error), Level.Warn);
            else if (result.Warning is not null) Session.Notify(result.Warning, Level.Warn);
        }
        var package = Session.Package;
        var error = await Task.Run(() =>
        {
            // An already running winws is stopped so the new arguments replace it instead of
            // running beside it.
            if (Bypass.IsRunning("winws")) { Log.Info(Lang.T("Останавливаю работающий обход")); Bypass.Stop("winws"); }
            // Passing "zapret" makes StopOthers skip zapret's own process and service, and stop
            // only zapret2 and ByeDPI.
            StopOthers("zapret");
            Diagnostics.EnableTcpTimestamps();
            return Bypass.Start("winws", package.Winws, expanded, package.Bin, label);
        });
        // Changed is raised on failure too, because the previous winws may already have been
        // stopped above.
        if (error is not null) { Session.Notify(error, Level.Bad); Session.Changed(); return false; }
        Session.Notify(Lang.F("Обход запущен: {0}", label), Level.Ok);
        Session.Changed();
        return true;
    }

    public static Task<bool> InstallServiceAsync(string args, string name) =>
        Exclusive(Lang.T("Установка службы zapret"), () => InstallServiceCoreAsync(args, name));

    /// <summary>
    /// Uses the same Prepare gate as RunCoreAsync but applies no DNS and doesn't refuse when the
    /// service is already running; the winws process is stopped before the expanded arguments are
    /// handed to ZapretService.Install.
    /// </summary>
    private static async Task<bool> InstallServiceCoreAsync(string args, string name)
    {
        var blocked = Prepare(args, out var expanded);
        if (blocked is not null) { Session.Notify(blocked, Level.Bad); return false; }
        var package = Session.Package;
        var error = await Task.Run(() =>
        {
            if (Bypass.IsRunning("winws")) Bypass.Stop("winws");
            StopOthers("zapret");
            return ZapretService.Install(name, package.Winws, expanded);
        });
        if (error is not null) { Session.Notify(Lang.F("Служба не установлена: {0}", error), Level.Bad); Session.Changed(); return false; }
        Session.Notify(Lang.F("Служба zapret установлена и запущена: {0}", name), Level.Ok);
        Session.Changed();
        return true;
    }

    /// <summary>
    /// Stops every engine except the named one and sends one note listing what was stopped.
    /// Example: for "byedpi", with no winws processes but a RUNNING service that stops cleanly, n
    /// becomes 1 and "Zapret" is listed. An engine name outside the three known ones stops all of
    /// them.
    /// </summary>
    private static void StopOthers(string engine)
    {
        var stopped = new List<string>();
        if (engine != "zapret")
        {
            var n = Bypass.Stop("winws");
            // A service that fails to stop is only logged and not counted, so it adds nothing to
            // the note.
            if (ZapretService.State() is "RUNNING" or "START_PENDING")
            {
                var err = ZapretService.Stop();
                if (err is not null) Log.Warn(err);
                else n++;
            }
            if (n > 0) stopped.Add("Zapret");
        }
        if (engine != "zapret2" && Bypass.Stop("winws2") > 0) stopped.Add("zapret2");
        // ByeDPI is listed whenever ciadpi was running before StopConnection, without checking the
        // outcome.
        if (engine != "byedpi" && Bypass.IsRunning("ciadpi"))
        {
            ByeDpi.StopConnection();
            stopped.Add("ByeDPI");
        }
        if (stopped.Count > 0) Session.Notify(Lang.F("Перед запуском остановлено: {0}. Два обхода сразу мешают друг другу.", string.Join(", ", stopped)), Level.Note);
    }

    public static Task StopAsync() => Exclusive(Lang.T("Остановка обхода"), StopCoreAsync);

    /// <summary>
    /// Stops winws processes and, if RUNNING or START_PENDING, the service, which stays installed.
    /// It always reports success to Exclusive; the note only tells whether anything was actually
    /// stopped.
    /// </summary>
    private static async Task<bool> StopCoreAsync()
    {
        var n = await Task.Run(() =>
        {
            var stopped = Bypass.Stop("winws");
            if (ZapretService.State() is "RUNNING" or "START_PENDING")
            {
                var err = ZapretService.Stop();
                if (err is not null) Log.Warn(err);
                else { Log.Info(Lang.T("Служба zapret остановлена (она остаётся установленной)")); stopped++; }
            }
            return stopped;
        });
        Session.Notify(n > 0 ? Lang.T("Обход остановлен") : Lang.T("Обход не работал"), Level.Note);
        Session.Changed();
        return true;
    }

    public static Task RemoveServiceAsync() =>
        Exclusive(Lang.T("Снятие службы zapret"), async () =>
        {
            // The success note follows as soon as Remove returns.
            await Task.Run(ZapretService.Remove);
            Session.Notify(Lang.T("Служба zapret и драйвер WinDivert сняты"), Level.Ok);
            Session.Changed();
            return true;
        });

    /// <summary>
    /// A full cache warns even when quiet; quiet hides only the Added or Updated note, and any
    /// result other than Added is reported as an update.
    /// </summary>
    public static AddResult Remember(ConfigUnit unit, bool quiet = true)
    {
        var result = Session.Library.Add(unit);
        if (result == AddResult.Full) Session.Notify(Lang.T("Кэш полон: все 200 конфигураций закреплены. Открепите или удалите одну."), Level.Warn);
        else if (!quiet) Session.Notify(result == AddResult.Added ? Lang.F("Сохранено в кэш: {0}", unit.Title) : Lang.F("Обновлено в кэше: {0}", unit.Title), Level.Ok);
        return result;
    }

    /// <summary>
    /// Maps a UI section to an engine; any other section, such as "configs", maps to zapret.
    /// </summary>
    public static string EngineOf(string section) => section switch { "zapret2" => "zapret2", "byedpi" => "byedpi", _ => "zapret" };
    /// <summary>
    /// Hooks set by views; when a getter is null, StartCoreAsync falls back to the saved preset or
    /// the ByeDPI settings.
    /// </summary>
    public static Func<string>? Zapret2Preset { get; set; }
    public static Func<(string Args, int Port)>? ByeStrategy { get; set; }
    public static Func<string, bool>? PutZapret2Preset { get; set; }
    public static Action<string>? PutByeArgs { get; set; }

    /// <summary>
    /// The last EngineState argument is read back as What by StartCoreAsync. For zapret, installed
    /// needs the package folder and ServiceBat; the ready flag also needs HasEngine and at least
    /// one strategy. Running is true if winws runs or the service is RUNNING or START_PENDING.
    /// </summary>
    public static EngineState StateOf(string engine)
    {
        switch (engine)
        {
            case "zapret2":
            {
                var running = Bypass.Running("winws2");
                var version = Zapret2.Version();
                return new EngineState("zapret2", "zapret2", Zapret2.Installed, version, Session.Versions.Zapret2, Session.Newer(version, Session.Versions.Zapret2), running.Count > 0, "zapret2");
            }
            case "byedpi":
            {
                var running = Bypass.Running("ciadpi").Count > 0;
                var version = ByeDpi.Version();
                return new EngineState("byedpi", "ByeDPI", ByeDpi.Installed, version, Session.Versions.ByeDpi, Session.Newer(version, Session.Versions.ByeDpi), running, "ByeDPI");
            }
            default:
            {
                var package = Session.Package;
                var installed = package.Exists && File.Exists(package.ServiceBat);
                var version = installed ? package.Version() : "";
                var running = Bypass.Running("winws").Count > 0 || ZapretService.State() is "RUNNING" or "START_PENDING";
                var strategies = installed ? package.Strategies() : [];
                return new EngineState("zapret", "Zapret", installed && package.HasEngine && strategies.Count > 0, version, Session.Versions.Zapret, Session.Newer(version, Session.Versions.Zapret), running,
                    Package.Default(strategies, Session.Settings.LastStrategy));
            }
        }
    }

    public static async Task UpdateAsync(string engine)
    {
        switch (engine)
        {
            case "zapret2":
                await UpdateSimpleAsync("zapret2", Zapret2.Installed, () => Zapret2.Installed && Session.Newer(Zapret2.Version(), Session.Versions.Zapret2) != true, Zapret2.InstallAsync);
                break;
            case "byedpi":
                await UpdateSimpleAsync("ByeDPI Manager", ByeDpi.Installed, () => ByeDpi.Installed && Session.Newer(ByeDpi.Version(), Session.Versions.ByeDpi) != true, ByeDpi.InstallAsync);
                break;
            default:
                await UpdateZapretAsync();
                break;
        }
    }

    /// <summary>
    /// force is computed before the work runs, so it reflects the version on disk before the
    /// update. It is true when installed and Session.Newer doesn't return true, including when it
    /// returns null. report stays null if the body never ran, and then only Changed fires.
    /// </summary>
    private static async Task UpdateSimpleAsync(string name, bool installed, Func<bool> reinstall, Func<bool, Action<string, long, long>, CancellationToken, Task<UpdateReport>> work)
    {
        UpdateReport? report = null;
        var force = reinstall();
        await Session.RunAsync(installed ? Lang.F("Обновление {0}", name) : Lang.F("Установка {0}", name), async (progress, cancel) => report = await work(force, progress, cancel));
        if (report is not null)
        {
            Session.Notify(Lang.T(report.Message), report.Ok ? Level.Ok : Level.Bad);
            if (report.Ok && Session.Sets.Items.Any(i => i.Enabled)) Session.ApplyLists();
            // Versions are rechecked only when the update succeeded and actually changed files.
            if (report.Ok && !report.Unchanged) await Session.CheckVersionsAsync(false);
        }
        Session.Changed();
    }

    /// <summary>
    /// Unlike StateOf, running here counts any non-empty service state, so an installed but stopped
    /// service also triggers the confirmation. With no Owner window the update proceeds unasked;
    /// declining returns without raising Changed.
    /// </summary>
    public static async Task UpdateZapretAsync()
    {
        var package = Session.Package;
        var installed = package.Exists && File.Exists(package.ServiceBat);
        var running = await Task.Run(() => Bypass.Running("winws").Count > 0 || ZapretService.State() != "");
        if (installed && running && Session.Owner is not null)
        {
            if (!await Dialogs.Confirm(Session.Owner, "Обход и служба zapret будут сняты на время обновления, драйвер WinDivert тоже. Ваши списки, настройка игр и режим IPSet сохранятся.\n\nОбновлять?", "ОБНОВИТЬ")) return;
        }
        UpdateReport? report = null;
        // Same rule as UpdateSimpleAsync: reinstall unless the installed version is reported as
        // older than the latest known one.
        var reinstall = installed && Session.Newer(package.Version(), Session.Versions.Zapret) != true;
        await Session.RunAsync(installed ? Lang.T("Обновление Zapret") : Lang.T("Установка Zapret"), async (progress, cancel) =>
            report = await ZapretUpdater.RunAsync(package, reinstall, progress, cancel));
        if (report is not null)
        {
            Session.Notify(Lang.T(report.Message), report.Ok ? Level.Ok : Level.Bad);
            if (report.Ok && Session.Sets.Items.Any(i => i.Enabled)) Session.ApplyLists();
            if (report.Ok && !report.Unchanged) await Session.CheckVersionsAsync(false);
        }
        Session.Changed();
    }

    public static Task StartAsync(string engine, string section) =>
        Exclusive(Lang.F("Запуск: {0}", engine == "zapret2" ? "zapret2" : engine == "byedpi" ? "ByeDPI" : "Zapret"), () => StartCoreAsync(engine, section));

    /// <summary>
    /// zapret2 and ByeDPI read their settings from the view hooks or saved values and persist them
    /// before starting. ByeDPI arguments and port are saved even if Connect then fails. A
    /// SavePreset exception is swallowed so the start still goes ahead.
    /// </summary>
    private static async Task<bool> StartCoreAsync(string engine, string section)
    {
        switch (engine)
        {
            case "zapret2":
            {
                var preset = Zapret2Preset?.Invoke() ?? Zapret2.ReadPreset();
                try { Zapret2.SavePreset(preset); } catch { }
                var result = await Task.Run(() => { StopOthers("zapret2"); return Zapret2.Start(preset); });
                Session.Notify(result is null ? Lang.T("zapret2 запущен") : Lang.T(result), result is null ? Level.Ok : Level.Bad);
                Session.Changed();
                return result is null;
            }
            case "byedpi":
            {
                var strategy = ByeStrategy?.Invoke() ?? (Session.Settings.ByeArgs, Session.Settings.ByePort);
                var args = strategy.Args;
                var port = strategy.Port;
                Session.Settings.ByeArgs = args;
                Session.Settings.ByePort = port;
                Session.Settings.Save();
                var error = await Task.Run(() => { StopOthers("byedpi"); return ByeDpi.Connect(args, port, Session.Settings.ByeListMode); });
                Session.Notify(error is null ? Lang.T("ByeDPI подключён") : Lang.T(error), error is null ? Level.Ok : Level.Bad);
                Session.Changed();
                return error is null;
            }
            default:
            {
                // In the configs section the field's unit is run and remembered only on success;
                // with no unit, control falls through to the selected strategy.
                if (section == "configs")
                {
                    var unit = Session.FieldUnit?.Invoke();
                    if (unit is not null)
                    {
                        // An empty title is replaced by a generic label, so notes and the cache
                        // never show a blank name.
                        var title = unit.Title.Length > 0 ? unit.Title : Lang.T("конфигурация из поля");
                        var ok = await RunCoreAsync(unit.Args, title, unit.Dns);
                        if (ok) Remember(unit);
                        return ok;
                    }
                }
                var package = Session.Package;
                // What holds the default strategy picked from LastStrategy; if no strategy matches
                // that name, the user is told to install Zapret.
                var selected = StateOf("zapret").What;
                var strategy = package.Strategies().FirstOrDefault(s => s.Name == selected);
                if (strategy is null)
                {
                    Session.Notify("Стратегий нет: установите Zapret кнопкой UPDATE.", Level.Warn);
                    return false;
                }
                // A strategy runs with an empty dns, so the current DNS is left unchanged.
                return await RunCoreAsync(package.ReadArguments(strategy), strategy.Name, "");
            }
        }
    }

    /// <summary>
    /// Zapret falls through to StopAsync, which also stops the service; the other two engines stop
    /// only their own process or connection.
    /// </summary>
    public static Task StopEngineAsync(string engine)
    {
        switch (engine)
        {
            case "zapret2":
                return Exclusive(Lang.T("Остановка zapret2"), async () =>
                {
                    await Task.Run(() => Bypass.Stop("winws2"));
                    Session.Notify(Lang.T("zapret2 остановлен"), Level.Note);
                    Session.Changed();
                    return true;
                });
            case "byedpi":
                return Exclusive(Lang.T("Отключение ByeDPI"), async () =>
                {
                    await Task.Run(ByeDpi.StopConnection);
                    Session.Notify(Lang.T("ByeDPI отключён"), Level.Note);
                    Session.Changed();
                    return true;
                });
            default:
                return StopAsync();
        }
    }

    /// <summary>
    /// Stops only the service; running winws processes are left alone.
    /// </summary>
    public static Task StopServiceAsync() =>
        Exclusive(Lang.T("Остановка службы zapret"), async () =>
        {
            var error = await Task.Run(ZapretService.Stop);
            Session.Notify(error is null ? Lang.T("Служба zapret остановлена (она остаётся установленной)") : Lang.F("Служба не остановлена: {0}", Lang.T(error)), error is null ? Level.Ok : Level.Bad);
            Session.Changed();
            return error is null;
        });

    /// <summary>
    /// Stops the WinDivert driver through Driver.Stop; an error text from it is shown as a failure
    /// note.
    /// </summary>
    public static Task StopDriverAsync() =>
        Exclusive(Lang.T("Остановка драйвера WinDivert"), async () =>
        {
            var error = await Task.Run(Driver.Stop);
            Session.Notify(error is null ? Lang.T("Драйвер WinDivert остановлен") : Lang.T(error), error is null ? Level.Ok : Level.Bad);
            Session.Changed();
            return error is null;
        });

    public static Task RemoveDriverAsync() =>
        Exclusive(Lang.T("Удаление драйвера WinDivert"), async () =>
        {
            var error = await Task.Run(Driver.Remove);
            Session.Notify(error is null ? Lang.T("Драйвер WinDivert удалён") : Lang.T(error), error is null ? Level.Ok : Level.Bad);
            Session.Changed();
            return error is null;
        });

    /// <summary>
    /// The uninstaller is chosen from the engine name on a worker thread, and its message is shown
    /// unchanged, while update reports go through Lang.T.
    /// </summary>
    public static Task UninstallAsync(string engine) =>
        Exclusive(Lang.F("Удаление: {0}", engine == "zapret2" ? "zapret2" : engine == "byedpi" ? "ByeDPI" : "Zapret"), async () =>
        {
            var report = await Task.Run(() => engine switch
            {
                "zapret2" => Uninstaller.Zapret2(),
                "byedpi" => Uninstaller.ByeDpi(),
                _ => Uninstaller.Zapret(Session.Package)
            });
            Session.Notify(report.Message, report.Ok ? Level.Ok : Level.Bad);
            Session.Changed();
            return report.Ok;
        });
}
