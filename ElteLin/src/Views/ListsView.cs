/*
 * Builds a screen with three jobs: editing the package's list files, refreshing the IP set list
 * from a remote source, and keeping a marked block in the system hosts file. A chip group picks
 * one entry of the file table, and LoadFile fills the editor from disk or from a default, locking
 * it when the entry is read-only. SaveFile writes the editor back with CRLF endings and then
 * reloads. The hosts actions share _remoteHosts: CheckHostsAsync fills it, ApplyHostsAsync writes
 * from it, and UpdateHostsButtons uses it to enable the apply button, so a check must succeed
 * before anything can be written.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ElteLin.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static ElteLin.Ui;

namespace ElteLin.Views;

public sealed class ListsView : UserControl
{
    /// <summary>Файлы списков (./lists пакета): что именно обходит и кому что исключить.</summary>
    private static readonly ListFile[] Files =
    [
        new("list-exclude-user.txt", "ИСКЛЮЧЕНИЯ", "list-exclude-user.txt: домены, которые обходить не надо (например, если адрес сети есть в ipset-all.txt, а этот домен фильтровать не нужно).", true),
        new("ipset-exclude-user.txt", "IP-ИСКЛЮЧЕНИЯ", "ipset-exclude-user.txt: адреса и подсети, которые обходить не надо.", true),
        new("list-general.txt", "ОБЩИЙ", "list-general.txt: общий список доменов Flowseal (Discord, YouTube и другие). Только чтение: обновление Zapret его заменяет.", false),
        new("list-google.txt", "GOOGLE", "list-google.txt: домены Google и YouTube. Только чтение.", false),
        new("list-exclude.txt", "ИСКЛЮЧЕНИЯ FLOWSEAL", "list-exclude.txt: домены, исключённые Flowseal. Только чтение.", false),
        new("ipset-exclude.txt", "IP FLOWSEAL", "ipset-exclude.txt: адреса, исключённые Flowseal. Только чтение.", false),
    ];

    sealed record ListFile(string Id, string Name, string Tip, bool Editable);

    private readonly ChipGroup _files;
    private readonly TextBox _editor;
    private readonly TextBlock _fileNote;
    private readonly Button _save, _revert;
    private readonly TextBlock _ipsetStatus, _hostsStatus;
    private readonly Button _hostsApply, _hostsRemove;
    /// <summary>
    /// Stays empty until a check downloads the reference text, and is emptied again when a download
    /// fails. Only a non-empty value enables the apply button.
    /// </summary>
    private string _remoteHosts = "";
    private string _loaded = "";
    private readonly ListSetsPanel _sets;

    public ListsView()
    {
        _editor = Field(true, 0);
        _fileNote = Note();
        _ipsetStatus = Note();
        _hostsStatus = Note();

        // Selecting a chip reloads the editor right away, so unsaved edits in the previous file
        // are dropped without a prompt.
        _files = new ChipGroup(Files.Select(f => (f.Id, f.Name, f.Tip)), Files[0].Id, wrap: true);
        _files.Changed += _ => LoadFile();

        _editor.Height = 340;
        _save = Btn("СОХРАНИТЬ", SaveFile, "run",
            "Записывает список в файл. Изменения подхватываются при следующем запуске обхода.");
        _revert = Btn("ОТМЕНИТЬ ПРАВКУ", LoadFile, "",
            "Возвращает текст из файла, как он был.");
        // Nothing happens for an editable list that has not been saved yet, because the file does
        // not exist.
        var openList = Btn("В БЛОКНОТЕ", () =>
        {
            var p = Path.Combine(Session.Package.Lists, _files.Selected);
            if (File.Exists(p)) Exec.Open(p);
        }, "small", "Открыть файл в Блокноте.");

        var listsCard = Card("ФАЙЛЫ ZAPRET", VStack(8,
            _files.Panel,
            _fileNote,
            _editor,
            Wrap(_save, _revert, openList)), "Файлы списков пакета Zapret (Flowseal). Исключения — ваши, остальные лежат в пакете и обновляются вместе с ним. Свои сайты — в карточке МОИ САЙТЫ.");

        // IPSet
        var upd = Btn("ОБНОВИТЬ СПИСОК IPSET", () => UpdateIpsetAsync(), "run",
            "Скачивает свежий ipset-all.txt из репозитория Flowseal и кладёт его на место (пункт Update IPSet List в service.bat). Режим фильтра при этом становится «СПИСОК».");
        var ipsetCard = Card("IPSET", VStack(8,
            _ipsetStatus,
            Wrap(upd)), "Список адресов, для которых нужен обход по IP, а не по имени сайта: игры, Discord и другие сервисы.");

        // Hosts
        var check = Btn("ПРОВЕРИТЬ", () => CheckHostsAsync(), "link",
            "Скачивает эталонный файл hosts Flowseal и сравнивает его с вашим (первая и последняя строки — так же, как service.bat).");
        _hostsApply = Btn("ЗАПИСАТЬ В HOSTS", () => ApplyHostsAsync(), "amber",
            "Дописывает блок Flowseal в системный файл hosts между двумя строками-метками этой программы. Перед этим делается копия в папку ._runtime.");
        _hostsRemove = Btn("УБРАТЬ БЛОК", () => RemoveHostsAsync(), "danger",
            "Убирает из hosts блок, который записала эта программа (по меткам). Остальное в файле не трогается.");
        var openH = Btn("ОТКРЫТЬ HOSTS", () => Exec.OpenText(Hosts.Path), "small",
            "Открыть системный файл hosts в Блокноте.");
        var hostsCard = Card("HOSTS", VStack(8,
            _hostsStatus,
            Wrap(check, _hostsApply, _hostsRemove, openH),
            Note("Нужен, чтобы заработали веб-версия Telegram и голосовой чат Discord.")),
            "Файл hosts связывает имена сайтов с адресами раньше, чем спросят DNS. Flowseal держит небольшой блок записей, которые чинят Telegram и голос Discord.");

        _sets = new ListSetsPanel();
        var left = new StackPanel { Spacing = 12 };
        left.Children.Add(_sets.Mine);
        left.Children.Add(_sets.Github);
        left.Children.Add(listsCard);
        var right = new StackPanel { Spacing = 12 };
        right.Children.Add(_sets.Own);
        right.Children.Add(ipsetCard);
        right.Children.Add(hostsCard);
        // The right column is fixed at 430 px and the left one takes the rest. Horizontal
        // scrolling is disabled, so narrowing the window shrinks the left column instead of
        // scrolling.
        var grid = new Grid { Margin = new Thickness(14, 12, 18, 14), ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(430, GridUnitType.Pixel));
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        Content = new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // A language change calls LoadFile, which also replaces any unsaved editor text with the
        // file contents.
        Session.Refresh += () => { UpdateIpsetStatus(); UpdateHostsButtons(); };
        Lang.Changed += () => { LoadFile(); UpdateIpsetStatus(); UpdateHostsButtons(); };
        LoadFile();
        UpdateIpsetStatus();
        UpdateHostsButtons();
        // Set after UpdateHostsButtons, so the view opens with the apply button disabled until a
        // check is run.
        _hostsStatus.Text = Lang.T("Не проверялся. Нажмите ПРОВЕРИТЬ.");
    }

    /// <summary>
    /// First throws if the selected key matches no Id. This relies on the chip group holding only
    /// ids from Files.
    /// </summary>
    private ListFile Current => Files.First(f => f.Id == _files.Selected);

    public void ShowEngine(string app) => _sets.Mark(app);

    private void LoadFile()
    {
        var pkg = Session.Package;
        var meta = Current;
        var path = Path.Combine(pkg.Lists, meta.Id);
        try
        {
            var exists = File.Exists(path);
            // A missing editable file shows its default content with LF line breaks, and the note
            // says it is not on disk yet. A missing read-only file shows empty text.
            _loaded = exists ? File.ReadAllText(path) : meta.Editable ? Package.DefaultUserList(meta.Id).Replace("\r\n", "\n") : "";
            _editor.Text = _loaded;
            // Counts non-blank lines. Trim also removes the '\r' left by splitting CRLF text on
            // '\n', so "a\r\n\r\nb\r\n" gives 2.
            var lines = _loaded.Split('\n').Count(l => l.Trim().Length > 0);
            _fileNote.Text = exists
                ? Lang.F("{0} · строк: {1}", path, lines)
                : meta.Editable ? Lang.F("Файла ещё нет: он появится при сохранении или при первом запуске обхода ({0})", path)
                                : Lang.F("Файла нет: {0}", path);
        }
        catch (Exception ex)
        {
            _editor.Text = ""; _fileNote.Text = ex.Message;
        }
        // Runs even after a read error, so the lock state and the buttons always match the
        // selected entry.
        _editor.IsReadOnly = !meta.Editable;
        _save.IsEnabled = _revert.IsEnabled = meta.Editable;
    }

    private void SaveFile()
    {
        var meta = Current;
        if (!meta.Editable) return;
        // в файле списков Zapret принято CRLF, без пустых строк в конце
        var text = (_editor.Text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
        try
        {
            var path = Path.Combine(Session.Package.Lists, meta.Id);
            // Every trailing line break is trimmed and exactly one CRLF is appended. An empty
            // editor therefore writes a file that holds just "\r\n".
            SafeFile.WriteAllText(path, text.TrimEnd('\r', '\n') + "\r\n");
            _loaded = text;
            Session.Notify(Lang.F("Список сохранён: {0}", meta.Id), Level.Ok);
            // Reloading from disk refreshes the path and line-count note to match what was
            // actually written.
            LoadFile();
        }
        catch (Exception ex) { Session.Notify(ex.Message, Level.Bad); }
    }

    private void UpdateIpsetStatus()
    {
        var pkg = Session.Package;
        if (!pkg.Exists) { _ipsetStatus.Text = Lang.T("Zapret не установлен."); return; }
        var mode = pkg.ReadIpset();
        var ipsetPath = Path.Combine(pkg.Lists, "ipset-all.txt");
        // Counts every line, blank ones included, unlike the non-blank count the editor note uses.
        var n = File.Exists(ipsetPath) ? File.ReadLines(ipsetPath).Count() : 0;
        // Any mode other than Loaded or Any is shown as the "none" label.
        _ipsetStatus.Text = Lang.F("Режим: {0} · строк в ipset-all.txt: {1}{2}",
            mode == IpsetMode.Loaded ? Lang.T("СПИСОК") : mode == IpsetMode.Any ? Lang.T("ВСЕ") : Lang.T("НЕТ"),
            n, pkg.HasIpsetBackup ? " · " + Lang.T("копия списка есть") : "");
    }

    private async Task UpdateIpsetAsync()
    {
        var pkg = Session.Package;
        if (!pkg.Exists) { Session.Notify("Zapret не установлен.", Level.Warn); return; }
        var lines = 0;
        if (await Session.RunAsync(Lang.T("Обновление списка IPSet"), async (_, cancel) =>
        {
            var text = await Net.GetTextAsync("https://raw.githubusercontent.com/Flowseal/zapret-discord-youtube/refs/heads/main/.service/ipset-service.txt", 60, cancel);
            // Empty text, or text that looks like an HTML page, throws before anything is written,
            // so the existing ipset-all.txt stays untouched.
            if (string.IsNullOrWhiteSpace(text) || text.Contains("<html", System.StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(Lang.T("GitHub вернул не список адресов. Старый список оставлен."));
            // Counts non-blank lines for the success message. The status line later counts all
            // lines, so the two numbers can differ.
            lines = text.Split('\n').Count(l => l.Trim().Length > 0);
            Directory.CreateDirectory(pkg.Lists);
            SafeFile.WriteAllText(Path.Combine(pkg.Lists, "ipset-all.txt"), text);
        }))
        {
            Session.Notify(Lang.F("Список IPSet обновлён: адресов {0}. Перезапустите обход.", lines), Level.Ok);
            // Lists are re-applied only when at least one enabled set is of the IP kind.
            if (Session.Sets.Items.Any(i => i.Enabled && i.Kind == ListKind.Ips))
                Session.ApplyLists();
        }
        // The status and Session.Changed run whether the update succeeded or not.
        UpdateIpsetStatus();
        Session.Changed();
    }

    private void UpdateHostsButtons()
    {
        // Removal depends on the current hosts file contents. Applying depends only on having a
        // fetched reference text.
        _hostsRemove.IsEnabled = Hosts.HasOurBlock();
        _hostsApply.IsEnabled = _remoteHosts.Length > 0;
    }

    private async Task CheckHostsAsync()
    {
        try
        {
            _hostsStatus.Text = Lang.T("Скачиваю эталонный hosts…");
            _remoteHosts = await Hosts.FetchAsync();
            // Only the state and details are used; the first out value is discarded.
            var state = Hosts.Compare(_remoteHosts, out _, out var details);
            _hostsStatus.Text = state switch
            {
                HostsState.UpToDate => Lang.T("Файл hosts актуален."),
                HostsState.Missing => Lang.T("В hosts нет блока Flowseal: Telegram и голос Discord могут не работать. Нажмите ЗАПИСАТЬ В HOSTS."),
                HostsState.Partial => Lang.T("В hosts есть похожий блок, скопированный вручную, но не такой же. Замените его сами: ОТКРЫТЬ HOSTS."),
                _ => Lang.T("Файл hosts не читается."),
            };
        }
        catch (Exception ex)
        {
            _hostsStatus.Text = Lang.F("Не удалось скачать: {0}", ex.Message);
            // Clearing the text disables the apply button, so a stale or partial download cannot
            // be written.
            _remoteHosts = "";
        }
        UpdateHostsButtons();
    }

    private async Task ApplyHostsAsync()
    {
        // Returns quietly if no reference text has been fetched, even when the method is reached
        // with the button disabled.
        if (_remoteHosts.Length == 0) return;
        if (!Exec.IsAdmin)
        {
            Session.Notify("Файл hosts меняет только администратор: запустите программу через Start.exe.", Level.Warn);
            return;
        }
        // With no owner window, no confirmation dialog is shown and the write goes ahead directly.
        if (Session.Owner != null && !await Dialogs.Confirm(Session.Owner, "Системный файл hosts будет изменён: в его конец добавится блок Flowseal между двумя строками-метками. Копия прежнего файла сохранится в ._runtime.\n\nЗаписать?", "ЗАПИСАТЬ"))
            return;
        var err = Hosts.Apply(_remoteHosts);
        Session.Notify(err == null ? Lang.T("Блок записан в hosts.") : Lang.T(err), err == null ? Level.Ok : Level.Warn);
        // Matches the raw, untranslated error text. It opens the hosts file so the user can
        // replace a hand-copied block that Apply would not overwrite.
        if (err != null && err.Contains("похожий блок"))
            Exec.OpenText(Hosts.Path);
        // Downloads the reference again and refreshes the status and both buttons after the write.
        await CheckHostsAsync();
    }

    private async Task RemoveHostsAsync()
    {
        if (Session.Owner != null && !await Dialogs.Confirm(Session.Owner, "Из файла hosts будет убран блок, который записала эта программа. Остальное не изменится.\n\nУбрать?", "УБРАТЬ БЛОК", danger: true))
            return;
        var err = Hosts.Remove();
        Session.Notify(err ?? Lang.T("Блок убран из hosts."), err == null ? Level.Ok : Level.Warn);
        // Re-checks after removal so the remove button turns off once the marked block is gone.
        await CheckHostsAsync();
    }
}
