/*
 * Downloads the newest release archive from the repository and swaps it into the package folder,
 * keeping the user's own lists and settings. RunAsync looks up the release, compares versions,
 * downloads into a freshly wiped stage folder and hands off to InstallArchive on a worker thread.
 * InstallArchive checks and unpacks the archive, finds its root, stops the process, service and
 * drivers, then carries user files and settings over. If a driver is still loaded, the new tree is
 * set aside and registered for replacement at the next boot. Otherwise the old folder is emptied
 * with retries, the new entries are moved in and the version is read back.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ElteLin.Core;

/// Обновление и переустановка Zapret.
public static class ZapretUpdater
{
    public const string Repo = "Flowseal/zapret-discord-youtube";

    /// Последний выпуск и его архив.
    public static async Task<(Release Release, ReleaseAsset Asset)?> FindLatestAsync(CancellationToken cancel)
    {
        var release = await Net.LatestAsync(Repo, cancel);
        // Takes the first asset whose name matches the archive pattern, ignoring case; a missing
        // release or no matching asset gives null.
        var asset = release?.Assets.FirstOrDefault(a => Regex.IsMatch(a.Name,
            @"^zapret-discord-youtube-.+\.zip$", RegexOptions.IgnoreCase));
        return release != null && asset != null ? (release, asset) : null;
    }

    /// Скачивает свежую версию и ставит её. force - ставить даже при том же номере.
    public static async Task<UpdateReport> RunAsync(Package package, bool force,
        Action<string, long, long>? progress, CancellationToken cancel)
    {
        var latest = await FindLatestAsync(cancel);
        if (latest == null)
            return new UpdateReport(false, "Не удалось узнать последнюю версию на GitHub.", "", false, false);
        var (release, asset) = latest.Value;
        // A folder without service.bat counts as a fresh install: no version compare, no user
        // files or settings carried over.
        var fresh = !package.Exists || !File.Exists(package.ServiceBat);
        var current = fresh ? "" : package.Version();
        Log.Info(fresh ? Lang.F("Поставлю версию: {0}", release.Version)
            : Lang.F("Установлено: {0}, на GitHub: {1}", current.Length > 0 ? current : "не разобрал", release.Version));
        // Only an existing install whose version string equals the release exactly is skipped; an
        // unreadable current version ("") never matches, so it proceeds.
        if (!fresh && !force && current == release.Version)
            return new UpdateReport(true, "Уже свежая версия, обновлять нечего.", current, false, true);
        // Checked before downloading, so a run without admin rights fails before any download when
        // there is a process, service or driver for Stop to remove.
        if (NeedsElevation() && !Exec.IsAdmin)
            return new UpdateReport(false,
                "Zapret сейчас работает, а снять драйвер WinDivert без прав администратора нельзя. Запустите программу через Start.exe.",
                "", false, false);

        var stage = Path.Combine(Paths.Downloads, "zapret-update");
        // The stage is wiped so leftovers from an earlier attempt cannot mix with the new archive.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);
        var archive = Path.Combine(stage, asset.Name);

        Log.Info(Lang.F("Скачиваю {0}", asset.Name));
        await Net.DownloadAsync(asset.Url, archive, (d, t) => progress?.Invoke("download", d, t), cancel);
        // InstallArchive blocks on Thread.Sleep in several places, so it runs on the thread pool.
        return await Task.Run(() => InstallArchive(package, archive, release.Version, stage, progress, cancel), cancel);
    }

    /// Общая часть: разбор архива, остановка, запоминание своего, установка, возврат своего.
    public static UpdateReport InstallArchive(Package package, string archive, string version,
        string stage, Action<string, long, long>? progress, CancellationToken cancel)
    {
        // Recomputed here because InstallArchive is public and can be called directly with any
        // archive and stage.
        var fresh = !package.Exists || !File.Exists(package.ServiceBat);
        var current = fresh ? "" : package.Version();
        var dir = package.Dir;

        Log.Info(Lang.F("Распаковываю"));
        progress?.Invoke("unpack", 0, 0);
        var unpacked = Path.Combine(stage, "unpack");
        Directory.CreateDirectory(unpacked);
        using (var zip = ZipFile.OpenRead(archive))
        {
            // до распаковки - чтобы плохой архив не положил лишний файл рядом с папкой
            var wrong = SafeZip.Check(zip);
            // Returning here leaves the installed version untouched, since nothing has been
            // stopped yet.
            if (wrong != null) return new UpdateReport(false, wrong, "", false, false);
        }
        ZipFile.ExtractToDirectory(archive, unpacked, true);

        // корень там, где лежит service.bat - папка может быть обёрткой
        var script = Directory.EnumerateFiles(unpacked, "service.bat", SearchOption.AllDirectories)
            .OrderBy(f => f.Length).FirstOrDefault();
        // If several service.bat files exist, the shortest full path wins, e.g.
        // unpack\x\service.bat over unpack\x\sub\service.bat.
        if (script == null)
            return new UpdateReport(false, "В архиве нет service.bat - прежняя версия осталась на месте.", "", false, false);
        var root = Path.GetDirectoryName(script)!;
        // Both archive checks run before Stop, so a bad archive never interrupts a running setup.
        if (!File.Exists(Path.Combine(root, "bin", "winws.exe")))
            return new UpdateReport(false, "В архиве нет bin\\winws.exe - прежняя версия осталась на месте.", "", false, false);

        Log.Info(Lang.F("Освобождаю файлы"));
        var removedService = Stop();
        // The token is not checked again after this point; from here the method either finishes or
        // throws.
        cancel.ThrowIfCancellationRequested();

        var installed = new Package(dir);
        // Settings must be captured from the old folder before it is emptied; user lists are
        // copied into root so they travel with the new tree on either path below.
        var kept = fresh ? null : new Kept(installed);
        if (!fresh) CopyUserFiles(dir, root);

        // драйвер ещё стоит в памяти - трогать рабочую папку нельзя
        if (Drivers.Any(d => { var s = Bypass.DriverState(d); return s == "RUNNING" || s == "STOP_PENDING"; }))
        {
            Log.Warn(Lang.F("Драйвер остался в памяти - Windows отпустит его только после перезагрузки. Готовлю замену к следующей загрузке."));
            // A sibling folder, e.g. C:\x\zapret becomes C:\x\zapret.new.
            var replacement = Path.Combine(Path.GetDirectoryName(dir)!, Path.GetFileName(dir) + ".new");
            if (Directory.Exists(replacement)) Directory.Delete(replacement, true);
            Directory.Move(root, replacement);
            // Settings are written into the replacement so they arrive with the boot-time rename.
            kept?.Restore(new Package(replacement));
            var planned = RegisterPendingReplace(dir, replacement);
            Log.Ok(Lang.F("Запланировано файлов: {0}", planned));
            return new UpdateReport(true, "Готово к перезагрузке. Перезагрузитесь, когда будет удобно.", version, true, false);
        }

        Log.Info(fresh ? Lang.F("Ставлю Zapret") : Lang.F("Ставлю новую версию"));
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        else
        {
            // Throws IOException if a file stays locked through every wait, before anything is
            // deleted.
            WaitUnlocked(dir);
            // Materialised to a list so deletions do not disturb the enumeration, and so the count
            // can be logged.
            var left = Directory.EnumerateFileSystemEntries(dir).ToList();
            foreach (var path in left) RemoveStubborn(path);
            if (left.Count > 0) Log.Info(Lang.F("Убрано прежнего: {0}", left.Count));
        }
        // Entries are moved one by one into dir, which already exists at this point.
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            var to = Path.Combine(dir, Path.GetFileName(entry));
            if (Directory.Exists(entry)) Directory.Move(entry, to);
            else File.Move(entry, to, true);
        }
        Log.Ok(Lang.F("Готово: {0}", dir));

        var now = new Package(dir);
        kept?.Restore(now);
        // A failed stage cleanup is ignored because the install is already in place.
        try { Directory.Delete(stage, true); } catch { }

        var got = now.Version();
        // On a mismatch the report carries the version actually read, not the expected one.
        if (got != version)
            return new UpdateReport(true, Lang.F("Файлы на месте, но версия читается как «{0}». Проверьте папку.", got), got, false, false);
        // An empty current version (fresh or unreadable) gives "installed", an equal one
        // "reinstalled", otherwise old → new, e.g. 1.8 → 1.9.
        var msg = fresh || current.Length == 0 ? Lang.F("Установлено: {0}", got) :
            current == got ? Lang.F("Переустановлено начисто: {0}", got) : Lang.F("Обновлено: {0} → {1}", current, got);
        if (removedService)
            msg += "\n" + Lang.T("Zapret был установлен службой — её пришлось снять. Поставьте заново, если пользуетесь автозапуском.");
        return new UpdateReport(true, msg, got, false, false);
    }

    static bool NeedsElevation()
    {
        // Any process, service or driver in any state (non-empty state string) means Stop will
        // have to act on it.
        if (Bypass.IsRunning("winws")) return true;
        if (Bypass.ServiceState("zapret") != "") return true;
        return Drivers.Any(d => Bypass.DriverState(d) != "");
    }

    /// Снимает службу, драйвера и самый winws. true - была служба, её пришлось удалить.
    static bool Stop()
    {
        var serviceRemoved = false;
        var stopped = 0;
        stopped += Bypass.Stop("winws");
        // Polls up to 10 × 300 ms = 3 s for the process to exit, then continues regardless.
        for (var i = 0; i < 10 && Bypass.IsRunning("winws"); i++) Thread.Sleep(300);
        if (Bypass.ServiceState("zapret") != "")
        {
            serviceRemoved = true;
            // The results of sc are not checked; the 700 ms pause separates stop from delete.
            Exec.Sc("stop zapret", 20000);
            Thread.Sleep(700);
            Exec.Sc("delete zapret", 20000);
            Log.Info(Lang.F("Служба {0} снята", "zapret"));
            stopped++;
        }
        foreach (var d in Drivers)
            if (Bypass.DriverState(d) != "")
            {
                Exec.Sc("stop " + d, 20000);
                Thread.Sleep(700);
                Exec.Sc("delete " + d, 20000);
                Log.Info(Lang.F("Драйвер {0} снят", d));
                stopped++;
            }
        if (stopped == 0) Log.Info(Lang.F("Zapret не запущен, снимать нечего"));
        // Waits up to 10 × 500 ms = 5 s for drivers to leave RUNNING or STOP_PENDING;
        // InstallArchive checks the same states afterwards to choose the reboot path.
        for (var i = 0; i < 10 && Drivers.Any(d => Bypass.DriverState(d) is "RUNNING" or "STOP_PENDING"); i++)
            Thread.Sleep(500);
        return serviceRemoved;
    }

    /// Свои файлы из старой папки, которые нельзя терять.
    static readonly string[] UserFileMasks = { "lists/*-user.txt", "utils/game_filter.enabled" };

    static readonly string[] Drivers = Bypass.Drivers;

    static void CopyUserFiles(string from, string to)
    {
        var count = 0;
        foreach (var mask in UserFileMasks)
        {
            var rel = Path.GetDirectoryName(mask) ?? "";
            var pattern = Path.GetFileName(mask);
            var dir = Path.Combine(from, rel);
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, pattern))
            {
                var target = Path.Combine(to, rel);
                Directory.CreateDirectory(target);
                // Overwrite lets the user's copy replace a same-named file shipped in the archive.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                Log.Info(Lang.F("Сохранено: {0}", Path.Combine(rel, Path.GetFileName(file))));
                count++;
            }
        }
        if (count == 0) Log.Info(Lang.F("Своих списков не было"));
    }

    /// Пока открыт проводник или антивирус, файл не поймать - ждём несколько раз.
    static void WaitUnlocked(string folder)
    {
        string locked = "";
        // Up to six rounds with 12.5 s of waiting in all.
        foreach (var wait in new[] { 0, 500, 1000, 2000, 4000, 5000 })
        {
            if (wait > 0) Thread.Sleep(wait);
            locked = "";
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                try
                {
                    // FileShare.None fails while any other handle is open; the first locked file
                    // ends the round.
                    using var _ = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch
                {
                    locked = file;
                    break;
                }
            if (locked.Length == 0) return;
        }
        throw new IOException(Lang.F("файл занят другой программой: {0}", locked));
    }

    /// Несколько попыток с нарастающим ожиданием + снятие read-only.
    static void RemoveStubborn(string path)
    {
        Exception? last = null;
        // Seven attempts with 15 s of waiting in all.
        foreach (var wait in new[] { 0, 300, 700, 1500, 3000, 4500, 5000 })
        {
            if (wait > 0) Thread.Sleep(wait);
            try
            {
                if (Directory.Exists(path))
                {
                    foreach (var file in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories))
                        try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                return;
            }
            catch (Exception e)
            {
                last = e;
                // If the path is gone despite the exception, the removal counts as done.
                if (!Directory.Exists(path) && !File.Exists(path)) return;
            }
        }
        throw new IOException(Lang.F("не удалось убрать «{0}»: {1}", Path.GetFileName(path), last?.Message ?? ""));
    }

    /// Замена папки при следующей загрузке Windows: старые файлы удаляются, новые встают на их место.
    static int RegisterPendingReplace(string current, string fresh)
    {
        var ops = new List<string>();
        foreach (var file in Directory.EnumerateFiles(current, "*", SearchOption.AllDirectories))
        {
            // Entries come in source/target pairs with NT \??\ paths; an empty target deletes the
            // source at boot. All current files are queued for deletion before any rename.
            ops.Add(@"\??\" + file);
            ops.Add("");
        }
        foreach (var sub in Directory.EnumerateDirectories(fresh, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(current, Path.GetRelativePath(fresh, sub)));
        foreach (var file in Directory.EnumerateFiles(fresh, "*", SearchOption.AllDirectories))
        {
            ops.Add(@"\??\" + file);
            // A target prefixed with "!" lets the rename replace an existing file; ops.Count / 2
            // is the number of pairs.
            ops.Add(@"!\??\" + Path.Combine(current, Path.GetRelativePath(fresh, file)));
        }
        // A dry run counts the pairs without touching the registry.
        if (Exec.DryRun) return ops.Count / 2;
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager", true)!;
        // Existing entries are kept and the new pairs appended after them.
        var pending = key.GetValue("PendingFileRenameOperations") as string[] ?? Array.Empty<string>();
        key.SetValue("PendingFileRenameOperations", pending.Concat(ops).ToArray(), RegistryValueKind.MultiString);
        return ops.Count / 2;
    }

    /// Свой список и настройка интернет-проверки - они не приходят с архивом.
    sealed class Kept
    {
        /// <summary>
        /// Snapshot of the old package's settings, taken before the old folder is removed.
        /// </summary>
        readonly bool _checksUpdates;
        readonly IpsetMode _ipset;
        readonly string? _ipsetText;

        /// <summary>
        /// The ipset text is read only in Loaded mode; if the read fails, the text stays null and
        /// Restore skips writing it.
        /// </summary>
        public Kept(Package old)
        {
            _checksUpdates = old.FlowsealChecksUpdates;
            _ipset = old.ReadIpset();
            try
            {
                if (_ipset == IpsetMode.Loaded)
                    _ipsetText = File.ReadAllText(Path.Combine(old.Lists, "ipset-all.txt"));
            }
            catch { }
        }

        /// <summary>
        /// Each setting is restored under its own guard; ipset modes other than Loaded and Any
        /// leave the new package's value as shipped.
        /// </summary>
        public void Restore(Package now)
        {
            try { now.FlowsealChecksUpdates = _checksUpdates; } catch { }
            try
            {
                if (_ipset == IpsetMode.Loaded && _ipsetText != null)
                    File.WriteAllText(Path.Combine(now.Lists, "ipset-all.txt"), _ipsetText);
                else if (_ipset == IpsetMode.Any)
                    now.SetIpset(IpsetMode.Any);
            }
            catch (Exception e) { Log.Warn(e.Message); }
        }
    }
}
