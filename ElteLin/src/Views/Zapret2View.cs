/*
 * Builds a scrollable page of three cards for the zapret2 engine: install and run status, an
 * editable preset of winws2.exe parameters, and the user's domain list. The constructor wires
 * buttons to Actions and Maintenance calls, loads the preset and list from disk, and publishes the
 * preset to Actions through two delegates. Session and Lang events and a four-second timer all
 * lead into RefreshAsync. RefreshAsync probes install, version, process and driver state off the
 * UI thread and then sets labels, dots and which buttons are enabled. The domain list is shown
 * without its LISTS blocks, and SaveList writes those blocks back after the user's lines.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElteLin.Core;

namespace ElteLin.Views
{
    /// <summary>
    /// Вкладка zapret2 (bol-van): второй DPI-инструмент. Параметры в нём — программы на языке
    /// Lua, ни одной готовой стратегии поставка не содержит, поэтому здесь один пресет —
    /// образец из документации, который пользователь правит и пробует по списку доменов.
    /// </summary>
    public sealed class Zapret2View : UserControl
    {
        /// <summary>
        /// Text that the reset button puts into the field. Its lines are joined into one command
        /// line at launch, and --new separates the profiles. Three profiles select traffic with
        /// --hostlist on list-user.txt, and the chip's tooltip says these are the profiles that
        /// ToggleIpsetProfiles copies.
        /// </summary>
        private const string SamplePreset =
            "--wf-tcp-out=80,443 --wf-udp-out=443\n" +
            "--lua-init=@\"%Z2%lua\\zapret-lib.lua\" --lua-init=@\"%Z2%lua\\zapret-antidpi.lua\"\n" +
            "--lua-init=\"fake_default_tls = tls_mod(fake_default_tls,'rnd,rndsni')\"\n" +
            "--blob=quic_google:@\"%Z2%files\\fake\\quic_initial_www_google_com.bin\"\n" +
            "--wf-raw-part=@\"%Z2%windivert.filter\\windivert_part.discord_media.txt\"\n" +
            "--wf-raw-part=@\"%Z2%windivert.filter\\windivert_part.stun.txt\"\n" +
            "--wf-raw-part=@\"%Z2%windivert.filter\\windivert_part.quic_initial_ietf.txt\"\n" +
            "--filter-tcp=80 --filter-l7=http --hostlist=\"%Z2%lists\\list-user.txt\"\n" +
            "  --out-range=-d10 --payload=http_req\n" +
            "  --lua-desync=fake:blob=fake_default_http:ip_autottl=-2,3-20:ip6_autottl=-2,3-20:tcp_md5\n" +
            "  --lua-desync=fakedsplit:ip_autottl=-2,3-20:ip6_autottl=-2,3-20:tcp_md5\n" +
            "  --new\n" +
            "--filter-tcp=443 --filter-l7=tls --hostlist=\"%Z2%lists\\list-user.txt\"\n" +
            "  --out-range=-d10 --payload=tls_client_hello\n" +
            "  --lua-desync=fake:blob=fake_default_tls:tcp_md5:repeats=11:tls_mod=rnd,dupsid,sni=www.google.com\n" +
            "  --lua-desync=multidisorder:pos=1,midsld\n" +
            "  --new\n" +
            "--filter-udp=443 --filter-l7=quic --hostlist=\"%Z2%lists\\list-user.txt\"\n" +
            "  --payload=quic_initial\n" +
            "  --lua-desync=fake:blob=quic_google:repeats=11\n" +
            "  --new\n" +
            "--filter-l7=wireguard,stun,discord\n" +
            "  --payload=wireguard_initiation,wireguard_cookie,stun,discord_ip_discovery\n" +
            "  --lua-desync=fake:blob=0x00000000000000000000000000000000:repeats=2";

        private readonly TextBlock _path, _installed, _latest, _running;
        private readonly Ellipse _latestDot, _runDot;
        /// <summary>
        /// _disconnect and _disconnect2 run the same action from two rows of the card, and
        /// RefreshAsync always enables or disables them together.
        /// </summary>
        private readonly Button _install, _connect, _disconnect, _disconnect2, _stopDriver, _removeDriver, _uninstall;
        /// <summary>
        /// _preview stays hidden until Check fills it.
        /// </summary>
        private readonly TextBox _preset, _list, _preview;
        /// <summary>
        /// Follows Zapret2.UsesIpset on the current preset text, not the text of the saved file.
        /// </summary>
        private readonly ToggleButton _ipsetProfiles;
        private readonly TextBlock _listState;

        public Zapret2View()
        {
            _path = Ui.Text("", "mono");
            _installed = Ui.Text("", null);
            _latest = Ui.Text("", null);
            _running = Ui.Text("", null);
            _latestDot = Ui.Dot("CrumbInk", 9);
            _runDot = Ui.Dot("CrumbInk", 9);
            _disconnect2 = Ui.Btn("ОТКЛЮЧИТЬ", () => Actions.StopEngineAsync("zapret2"), "warn", "Останавливает winws2.exe.");
            _stopDriver = Maintenance.StopDriver();
            _removeDriver = Maintenance.RemoveDriver();
            _uninstall = Maintenance.Uninstall("zapret2");

            _preset = Ui.Field(mono: true);
            _list = Ui.Field(mono: true);
            _preview = Ui.Field(mono: true);
            _listState = Ui.Note("");

            _install = Ui.Btn("УСТАНОВИТЬ", () => Actions.UpdateAsync("zapret2"), "run",
                "Скачивает последний релиз bol-van/zapret2 и достаёт из него всё, что нужно для Windows: " +
                "winws2.exe, драйвер WinDivert, скрипты Lua, файлы-«обманки» и образцы фильтров. " +
                "Ваш список доменов и пресет не затрагиваются.");
            // RefreshAsync enables this only when zapret2 is installed and no winws2 process is
            // found.
            _connect = Ui.Btn("ПОДКЛЮЧИТЬ", () => Actions.StartAsync("zapret2", ""), "run",
                "Запускает winws2.exe с пресетом из поля ниже. Обход Zapret (winws.exe) должен быть " +
                "остановлен: два обхода сразу мешают друг другу.");
            _disconnect = Ui.Btn("ОТКЛЮЧИТЬ", () => Actions.StopEngineAsync("zapret2"), "warn", "Останавливает winws2.exe.");

            // Состояние. zapret2 — второе поколение обходов: параметры в нём — программы на языке
            // Lua, а winws2.exe лишь перехватывает трафик. В поставке нет ни одной готовой
            // стратегии, поэтому ниже — один пресет-образец, который вы правите под себя.
            var card = Ui.Card("СОСТОЯНИЕ",
                Ui.VStack(8,
                    Ui.HStack(8, Ui.Text("Папка:", "caption"), _path,
                        Ui.Btn("ОТКРЫТЬ", () =>
                        {
                            // Does nothing while the folder is absent, for example before the
                            // first install.
                            if (Directory.Exists(Zapret2.Dir)) Exec.Open(Zapret2.Dir);
                        }, "small")),
                    Ui.HStack(10, Ui.Text("Версия:", "caption"), _installed, _latestDot, _latest, _install,
                        Ui.Btn("ПРОВЕРИТЬ", () => Session.CheckVersionsAsync(true), "small")),
                    Ui.Wrap(_disconnect2, _stopDriver, _removeDriver, _uninstall),
                    Ui.HStack(10, Ui.Text("Обход:", "caption"), _runDot, _running, _connect, _disconnect)),
                "zapret2 — второе поколение DPI-инструмента: стратегии в нём — программы на языке " +
                "Lua, а winws2.exe лишь перехватывает трафик. В релизе нет готовых стратегий для " +
                "Windows, поэтому здесь один пресет — образец из документации, — который вы правите " +
                "под себя.",
                Ui.Wrap(
                    Ui.Btn("ДОКУМЕНТАЦИЯ", () => Exec.Open(
                        "https://github.com/bol-van/zapret2/blob/master/docs/manual.en.md"), "small link",
                        "Руководство zapret2 на GitHub (английский)."),
                    Ui.Btn("РЕЛИЗЫ", () => Exec.Open("https://github.com/bol-van/zapret2/releases/latest"),
                        "small link", "Страница последнего релиза.")));

            _preset.Height = 330;
            var save = Ui.Btn("СОХРАНИТЬ", () => SavePreset(), "run", "Записывает пресет в config\\zapret2\\preset.txt.");
            // Only replaces the field text. The TextChanged handler below then updates the chip,
            // and nothing is written until SavePreset runs.
            var def = Ui.Btn("СБРОСИТЬ К ОБРАЗЦУ", () => _preset.Text = SamplePreset, "warn",
                "Возвращает в поле пример из документации zapret2. Файл пресета изменится, " +
                "только когда вы нажмёте СОХРАНИТЬ.");
            // Check only expands and inspects the text in the field, so it also covers unsaved
            // edits.
            var check = Ui.Btn("ПРОВЕРИТЬ", () => Check(), "link",
                "Показывает командную строку и находит недостающие файлы — ничего не запуская.");

            _preview.IsReadOnly = true;
            _preview.Height = 110;
            _preview.IsVisible = false;
            _preview.TextWrapping = TextWrapping.Wrap;

            _ipsetProfiles = Ui.Chip("ПРОФИЛИ ДЛЯ АДРЕСОВ",
                "К каждому профилю пресета, который отбирает трафик по списку доменов (list-user.txt), " +
                "добавляется такой же, но по списку адресов (lists\\ipset-user.txt): туда LISTS кладёт " +
                "адреса наборов с GitHub. Профиль по домену стоит раньше, так что имя из списка доменов " +
                "сильнее; адрес ловит то, у чего имени нет (QUIC, звонки). Пресет сохраняется сразу. " +
                "Выключите — профили для адресов уберутся.");
            // Avalonia's ToggleButton flips IsChecked before it raises Click, so
            // ToggleIpsetProfiles reads the state the user has just asked for.
            _ipsetProfiles.Click += (_, _) => ToggleIpsetProfiles();
            // Any change to the text recomputes the chip: typing, the reset button, or
            // ToggleIpsetProfiles writing its result. The chip therefore shows what the text
            // contains rather than the last click.
            _preset.TextChanged += (_, _) => _ipsetProfiles.IsChecked = Zapret2.UsesIpset(_preset.Text ?? "");

            var presetCard = Ui.Card("ПРЕСЕТ",
                Ui.VStack(8, _preset, Ui.Wrap(save, check, def, _ipsetProfiles), _preview,
                    Ui.Note("%Z2% в тексте — папка Tools\\zapret2. Строки склеиваются в одну командную " +
                        "строку при запуске. Образец — пример «http, https, quic» из docs\\readme.md " +
                        "zapret2, обход идёт по списку доменов ниже.")),
                "Параметры winws2.exe. Разбор их — в документации zapret2 (кнопка выше). Если образец " +
                "не подходит вашему провайдеру, подбирать стратегию для zapret2 придётся вручную: " +
                "blockcheck2 в релизе для Windows не поставляется, он есть в сборке zapret-win-bundle.");

            _list.Height = 150;
            var saveList = Ui.Btn("СОХРАНИТЬ", () => SaveList(), "run",
                "Записывает список в Tools\\zapret2\\lists\\list-user.txt. Изменения подхватываются " +
                "при следующем подключении.");
            var listCard = Ui.Card("ДОМЕНЫ",
                Ui.VStack(8, _list, Ui.Wrap(saveList), _listState),
                "Список доменов, для которых работает пресет (поддомены учитываются сами). Изначально " +
                "— YouTube и Discord. Мои сайты и наборы из раздела LISTS дописываются в этот файл " +
                "блоками между строками-метками; здесь вы видите и правите только свои строки. Сайты " +
                "сразу для всех DPI-инструментов — в LISTS, карточка МОИ САЙТЫ.");

            // With horizontal scrolling disabled, content is held to the viewport width, so the
            // Wrap rows wrap instead of scrolling sideways.
            var scroller = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            scroller.Content = new StackPanel
            {
                Margin = new Thickness(14, 12, 18, 14),
                Spacing = 12,
                Children = { card, presetCard, listCard }
            };
            Content = scroller;

            _preset.Text = Zapret2.ReadPreset();
            _ipsetProfiles.IsChecked = Zapret2.UsesIpset(_preset.Text ?? "");
            // Hands Actions the live field text, unsaved edits included.
            Actions.Zapret2Preset = () => _preset.Text ?? "";
            // Lets other code replace the preset. The field is set, the file is saved quietly, and
            // the lists are ensured only when that save succeeded. False means SavePreset has
            // already shown the error.
            Actions.PutZapret2Preset = text =>
            {
                _preset.Text = text;
                if (!SavePreset(quiet: true)) return false;
                Zapret2.EnsureLists(text);
                return true;
            };
            LoadList();
            // The list is reloaded only when the field is blank, so unsaved edits to the domains
            // survive a session refresh. The LISTS counter is recomputed every time.
            Session.Refresh += () =>
            {
                if (string.IsNullOrWhiteSpace(_list.Text)) LoadList();
                UpdateListState();
                RefreshAsync();
            };
            Session.BusyChanged += () => RefreshAsync();
            Session.VersionsChanged += () => RefreshAsync();
            Lang.Changed += () => RefreshAsync();

            // Polling keeps the run status current when winws2 starts or stops outside this view.
            // Ticks are skipped while the view is hidden or a session operation is busy.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            timer.Tick += (_, _) => { if (IsEffectivelyVisible && !Session.Busy) RefreshAsync(); };
            timer.Start();
            RefreshAsync();
        }

        /// <summary>
        /// True while a refresh is in flight. Calls made during that time return at once instead of
        /// queueing, so a burst of events costs one refresh.
        /// </summary>
        private bool _busyRefresh;

        private async Task RefreshAsync()
        {
            if (_busyRefresh) return;
            _busyRefresh = true;
            try
            {
                // The file, process and driver probes run on a thread-pool thread so the UI does
                // not stall. Everything after the await sets control properties and so runs back
                // in the UI context.
                var (installed, version, runs, driver, dirExists) = await Task.Run(() => (
                    Zapret2.Installed, Zapret2.Version(), Bypass.Running("winws2"),
                    Driver.State(), Directory.Exists(Zapret2.Dir)));

                _path.Text = Zapret2.Dir;
                // An install whose version string is empty shows "?" instead of a blank.
                _installed.Text = installed ? (version.Length > 0 ? version : "?") : Lang.T("не установлен");
                string latest = Session.Versions.Zapret2;
                // newer is three-valued: true when GitHub has a later version, false when it does
                // not, and null when no comparison was possible.
                var newer = Session.Newer(version, latest);
                _latest.Text = latest.Length == 0 ? Lang.T("на GitHub: неизвестно") : Lang.F("на GitHub: {0}", latest);
                // Trace: installed and newer false gives "Run". Installed and newer null gives
                // "CrumbInk". Not installed, or newer true, gives "UpdateInk".
                Ui.SetDot(_latestDot, installed && newer != true ? (newer == false ? "Run" : "CrumbInk") : "UpdateInk");
                // Not installed gives the install label, an available update gives the update
                // label, and any other case gives the reinstall label.
                Ui.SetLabel(_install, Lang.T(!installed ? "УСТАНОВИТЬ" : newer == true ? "ОБНОВИТЬ" : "ПЕРЕУСТАНОВИТЬ"));
                // The two class toggles are exact opposites, so the button always carries exactly
                // one of "run" and "warn".
                Ui.SetClass(_install, "run", !installed || newer == true);
                Ui.SetClass(_install, "warn", installed && newer != true);

                // Only the first matching process is named, even when several are found.
                _running.Text = runs.Count > 0 ? Lang.F("работает (PID {0})", runs[0].Pid) : Lang.T("не работает");
                Ui.SetDot(_runDot, runs.Count > 0 ? "Run" : "CrumbInk");

                // While Session.Busy is set, every action button in this card is disabled,
                // whatever the other state is.
                bool free = !Session.Busy;
                _install.IsEnabled = free;
                _connect.IsEnabled = free && installed && runs.Count == 0;
                _disconnect.IsEnabled = _disconnect2.IsEnabled = free && runs.Count > 0;
                // Stop needs the driver to report "RUNNING". Remove needs only a non-empty state
                // string.
                _stopDriver.IsEnabled = free && driver == "RUNNING";
                _removeDriver.IsEnabled = free && driver != "";
                _uninstall.IsEnabled = free && dirExists;
            }
            finally
            {
                // Reset in finally, because a probe that throws would otherwise block every later
                // refresh.
                _busyRefresh = false;
            }
        }

        /// <summary>Сохраняет пресет в config\zapret2\preset.txt. quiet — без сообщения (как при подключении).</summary>
        private bool SavePreset(bool quiet = false)
        {
            try
            {
                // A null field is saved as an empty preset.
                Zapret2.SavePreset(_preset.Text ?? "");
                if (!quiet) Session.Notify(Lang.T("Пресет сохранён"), Level.Ok);
                return true;
            }
            catch (Exception ex)
            {
                // Errors go to a notification rather than up the stack. Returning false lets
                // callers skip the steps that depend on the file.
                Session.Notify(ex.Message, Level.Bad);
                return false;
            }
        }

        private void Check()
        {
            string resolved = Zapret2.Expand(_preset.Text ?? "");
            var problems = Zapret2.Problems(resolved);
            // The preview holds the quoted exe path and the expanded parameters, then a blank
            // line, then either one problem per line or the all-clear message.
            _preview.Text = "\"" + Zapret2.Exe + "\" " + resolved + "\n\n" +
                            (problems.Count > 0 ? string.Join("\n", problems)
                                                : Lang.T("Проблем не найдено: все файлы на месте."));
            // Stays visible after the first check; later checks only replace its text.
            _preview.IsVisible = true;
        }

        /// <summary>Включает или выключает дубли профилей по спискам адресов в пресете zapret2.</summary>
        private void ToggleIpsetProfiles()
        {
            string current = _preset.Text ?? "";
            // Checked means add the copies and unchecked means remove them; either call returns
            // new text and leaves the field alone.
            string updated = _ipsetProfiles.IsChecked == true
                ? Zapret2.AddIpsetProfiles(current)
                : Zapret2.RemoveIpsetProfiles(current);
            // Unchanged text means there was nothing to add or remove. The chip is put back to
            // what the text really holds, and a warning explains why.
            if (updated == current)
            {
                _ipsetProfiles.IsChecked = Zapret2.UsesIpset(current);
                Session.Notify(_ipsetProfiles.IsChecked == true
                        ? "Профили для адресов уже есть в пресете."
                        : "В пресете нет ни одного профиля со списком доменов list-user.txt: копировать нечего.",
                    Level.Warn);
                return;
            }
            // Setting the text raises TextChanged, which recomputes the chip from the new text.
            _preset.Text = updated;
            // If the save fails, the field keeps the new text, but the lists are not ensured and
            // no success is reported.
            if (!SavePreset(quiet: true)) return;
            Zapret2.EnsureLists(updated);
            Session.Notify(Zapret2.UsesIpset(updated)
                    ? "Профили для адресов добавлены в пресет и сохранены." : "Профили для адресов убраны из пресета.",
                Level.Ok);
            // Reached only after the preset was changed and saved.
            Session.Changed();
        }

        private void LoadList()
        {
            try
            {
                // LISTS blocks are stripped so the field shows only the user's own lines. A
                // missing file gives an empty field.
                _list.Text = File.Exists(Zapret2.ListFile)
                    ? ListLibrary.StripBlocks(File.ReadAllText(Zapret2.ListFile))
                    : "";
            }
            catch
            {
                // Any read error leaves the field empty instead of failing the view's
                // construction.
                _list.Text = "";
            }
            UpdateListState();
        }

        /// <summary>Под полем доменов — счётчик записанного из LISTS: он ниже правке не подлежит.</summary>
        private void UpdateListState()
        {
            // Counts come from Session.Package and cover what LISTS wrote for zapret2.
            var state = ListLibrary.StatusOf("zapret2", Session.Package);
            // Example: 1234 domains and 0 addresses are formatted with "N0" as "1,234" and "0" in
            // a culture that uses a comma separator. When both counts are zero the note is empty
            // and hidden.
            string text = state.Domains > 0 || state.Ips > 0
                ? Lang.F("записанного из LISTS не показано: доменов {0}, адресов {1}",
                    state.Domains.ToString("N0"), state.Ips.ToString("N0"))
                : "";
            _listState.Text = text;
            _listState.IsVisible = text.Length > 0;
        }

        private void SaveList()
        {
            try
            {
                // Свой блок LISTS не входит в поле, но остаётся при записи — иначе следующее
            // включение набора дублировало бы его в перечитанном файле.
            string kept = File.Exists(Zapret2.ListFile) ? ListLibrary.Blocks(File.ReadAllText(Zapret2.ListFile)) : "";
            // Line endings are first folded to LF, so existing CRLF pairs are not doubled, and
            // then turned into CRLF. Trailing line breaks are trimmed. Example: "a\r\nb\n\n"
            // becomes "a\r\nb", and exactly one CRLF is added before the kept blocks.
            string body = (_list.Text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd('\r', '\n');
            // The user's lines come first and the preserved LISTS blocks follow; a read or write
            // error falls through to the catch below.
            SafeFile.WriteAllText(Zapret2.ListFile, body + "\r\n" + kept);
                Session.Notify(Lang.T("Список доменов сохранён"), Level.Ok);
            }
            catch (Exception ex)
            {
                Session.Notify(ex.Message, Level.Bad);
            }
        }
    }
}
