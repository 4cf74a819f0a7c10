/*
 * Builds a scrollable information page from four cards stacked in order: a program description
 * with outside links, two saved toggle settings, a list of keyboard shortcuts, and a license card
 * whose buttons open files in the program folder. Both toggles start from the values in
 * Session.Settings and write back and save on each click. The logo image follows the current theme
 * variant. It is reloaded when the view is attached to the visual tree and whenever the theme
 * changes, not in the constructor. Logo loading catches every failure and returns null, so the
 * image is simply left empty.
 */
using System;
using System.IO;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using ElteLin.Core;

namespace ElteLin.Views;

public sealed class AboutView : UserControl
{
    /// <summary>
    /// Created once in the constructor; after that only its Source is replaced, by UpdateLockup.
    /// </summary>
    private readonly Image _lockup;

    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public AboutView()
    {
        // Site and Link differ only in the icon argument. Both open the given url through
        // Exec.Open when clicked, and as static local functions they capture no instance state.
        static Control Site(string text, string url, string tip, string icon) =>
            Ui.Btn(text, () => Exec.Open(url), "small link", tip, icon);

        static Control Link(string text, string url, string tip) =>
            Ui.Btn(text, () => Exec.Open(url), "small link", tip);

        // The width is fixed and Stretch.Uniform keeps the bitmap's aspect ratio. Source is left
        // unset here and is filled by UpdateLockup once the view is attached or the theme changes.
        _lockup = new Image { Width = 189, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform };

        var version = Ui.Text($"ElteLin {Version}", "big");
        var links = Ui.Wrap(
            Site("РЕПОЗИТОРИЙ", "https://github.com/Privedor/dpi-manager",
                "Репозиторий ElteLin на GitHub: исходные тексты, релизы и обращения.", "brand:github"),
            Site("BRITEREL.DEV", "https://briterel.dev",
                "Сайт Briterel: приложения и загрузки.", "globe"),
            Site("PRIVEDOR.COM", "https://privedor.com", "Сайт Privedor — автора программы.", "globe"),
            Site("GITHUB", "https://github.com/Privedor", "Privedor на GitHub: исходные тексты и релизы.", "brand:github"));

        var thanks = Ui.VStack(6,
            Ui.Text("Сделано на основе:", "caption"),
            Ui.Wrap(
                Link("FLOWSEAL", "https://github.com/Flowseal/zapret-discord-youtube", "Пакет zapret-discord-youtube — основа этой программы (MIT)."),
                Link("ZAPRET (BOL-VAN)", "https://github.com/bol-van/zapret", "Оригинальный zapret и его документация."),
                Link("ZAPRET2", "https://github.com/bol-van/zapret2", "Второе поколение zapret на Lua."),
                Link("BYEDPI", "https://github.com/hufrea/byedpi", "ByeDPI: локальный прокси, режущий трафик."),
                Link("BYEDPI MANAGER", "https://github.com/romanvht/ByeDPIManager", "Окно управления ByeDPI."),
                Link("ZAPRET UPDATER", "https://github.com/Privedor/zapret-updater", "Прежний обновлятор Privedor: его правило «папка есть — обновить, нет — поставить» теперь внутри этой программы.")));

        var about = Ui.Card("О ПРОГРАММЕ",
            Ui.VStack(8,
                _lockup,
                version,
                Ui.Note("Одно окно для Zapret — обхода блокировок трафика. Главное в нём — пакет Flowseal/zapret-discord-youtube: установка и обновление одной кнопкой, запуск любой стратегии, автозапуск службой, фильтры игр и IPSet, свои списки и готовые списки для России с GitHub (обновляются каждый день), диагностика, подбор параметров, DNS — в том числе свой сервер и DoH — и кэш конфигураций на 200 записей. Дополнительно — zapret2 (bol-van) и ByeDPI (romanvht): установка, обновление, подключение."),
                Ui.Note("Программа ничего не собирает и никуда не отправляет. Она обращается только к GitHub — узнать версии, скачать релизы и списки, — и, по вашей кнопке ПРОВЕРИТЬ в разделе DNS, к серверам, которые вы сами указали; меняет только то, о чём вы попросили кнопкой. Всё, что она делает, записывается в журнал."),
                Ui.Note("Драйвер WinDivert, на котором работает обход, антивирусы иногда принимают за угрозу: это ложное срабатывание, но папку Zapret стоит добавить в исключения."),
                thanks),
            "ElteLin — окно над чужими программами: оно работает с теми же файлами, службами и записями реестра, что и bat-файлы Flowseal, поэтому меню service.bat и это окно можно использовать вперемешку.",
            links);

        // The on: true argument is only a starting value, because IsChecked is replaced on the
        // next line by the saved setting.
        var stopOnExit = Ui.Chip("СТОП ПРИ ВЫХОДЕ", "Останавливать обход (winws.exe, winws2.exe, ByeDPI), запущенный из этой программы, когда окно закрывается. По умолчанию выключено: обход живёт сам по себе, как окно bat-файла.",
            on: true);
        stopOnExit.IsChecked = Session.Settings.StopOnExit;
        // IsChecked is nullable, and a null state is stored as false. The setting is saved right
        // away on each click, so closing the program needs no extra save step.
        stopOnExit.Click += (_, _) =>
        {
            Session.Settings.StopOnExit = stopOnExit.IsChecked ?? false;
            Session.Settings.Save();
        };

        // Same pattern as the stop-on-exit chip: the saved value overrides on: true, and each
        // click stores and saves the new state.
        var checkOnStart = Ui.Chip("ПРОВЕРЯТЬ ОБНОВЛЕНИЯ ПРИ ЗАПУСКЕ", "При запуске узнавать на GitHub последние версии Zapret, zapret2 и ByeDPI Manager (три запроса раз в шесть часов). Выключите — и программа не обратится к сети, пока вы сами не нажмёте ПРОВЕРИТЬ.",
            on: true);
        checkOnStart.IsChecked = Session.Settings.CheckOnStart;
        checkOnStart.Click += (_, _) =>
        {
            Session.Settings.CheckOnStart = checkOnStart.IsChecked ?? false;
            Session.Settings.Save();
        };

        var settings = Ui.Card("НАСТРОЙКИ",
            Ui.Wrap(stopOnExit, checkOnStart),
            "Настройки хранятся в config\\settings.json рядом с программой.");

        // These rows are display-only labels. No key handling is registered in this view.
        var keys = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 28, LineSpacing = 6 };
        keys.Children.Add(Key("F1", "документация"));
        keys.Children.Add(Key("Ctrl+1 … 9, 0", "разделы по порядку"));
        keys.Children.Add(Key("Ctrl+J", "журнал"));
        keys.Children.Add(Key("Esc", "назад к приложению"));
        var keysCard = Ui.Card("КЛАВИШИ", keys);

        var license = Ui.Card("ЛИЦЕНЗИЯ И ТОВАРНЫЙ ЗНАК",
            Ui.VStack(8,
                Ui.HStack(10,
                    Ui.Text("ElteLin © 2026 Privedor", "big"),
                    Ui.Text("Apache License 2.0", "caption")),
                Ui.Note("Программа распространяется по лицензии Apache 2.0: её можно использовать, изменять и распространять на условиях лицензии; полный текст — в файле LICENSE рядом с программой."),
                Ui.Note("«Briterel» и знак Briterel — товарные знаки автора (Privedor). Лицензия Apache 2.0 (раздел 6) не даёт права использовать это название и знак: копия или изменённая версия программы не должна выдаваться за Briterel."),
                Ui.Wrap(
                    Ui.Btn("ЛИЦЕНЗИЯ", () => OpenRootFile("LICENSE"), "small link",
                        "Открыть текст лицензии Apache 2.0 (файл LICENSE).", "file-text"),
                    Ui.Btn("NOTICE", () => OpenRootFile("NOTICE"), "small link",
                        "Открыть уведомление об авторстве, товарном знаке и чужих программах (файл NOTICE).", "file-text"))),
            "Чужие программы (Flowseal, zapret2, ByeDPI и другие) скачиваются с GitHub по вашей кнопке и лежат в своих папках со своими лицензиями; программа лишь запускает их и управляет ими.");

        // Horizontal scrolling is turned off, so content is measured to the viewer's width. This
        // lets the wrap panels and notes wrap instead of growing sideways.
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var body = new StackPanel { Margin = new Thickness(14, 12, 18, 14), Spacing = 12 };
        body.Children.Add(about);
        body.Children.Add(settings);
        body.Children.Add(keysCard);
        body.Children.Add(license);
        scroll.Content = body;
        Content = scroll;

        // Attaching gives the view its inherited theme, and the theme event covers light/dark
        // switches while it is shown. The handlers are never detached and live as long as the
        // view.
        ActualThemeVariantChanged += (_, _) => UpdateLockup();
        AttachedToVisualTree += (_, _) => UpdateLockup();
    }

    /// <summary>
    /// Builds one shortcut row: a bordered key cap styled by the "kbd" and "pxbox" classes, then
    /// the plain description 10 units to its right.
    /// </summary>
    private static Control Key(string key, string what)
    {
        var k = new Border { Child = new TextBlock { Text = key, FontWeight = FontWeight.SemiBold }, VerticalAlignment = VerticalAlignment.Center };
        k.Classes.Add("kbd");
        k.Classes.Add("pxbox");
        // This match always succeeds because Child was just set to a TextBlock. It only provides a
        // typed reference for centring and for PixelGrid.Word.
        if (k.Child is TextBlock kt)
        {
            kt.VerticalAlignment = VerticalAlignment.Center;
            PixelGrid.Word(kt);
        }
        return Ui.HStack(10, k, Ui.Text(what));
    }

    /// <summary>
    /// Resolves name against Paths.Root. A missing file does not throw; it posts a warning
    /// notification that includes the full path, so the LICENSE and NOTICE buttons fail softly.
    /// </summary>
    private static void OpenRootFile(string name)
    {
        var p = Path.Combine(Paths.Root, name);
        if (File.Exists(p))
            Exec.OpenText(p);
        else
            Session.Notify(Lang.F("Файла нет: {0}", p), Level.Warn);
    }

    /// <summary>
    /// Only ThemeVariant.Light picks the light logo. Dark and any other variant fall to the dark
    /// logo. A null result from Load clears the image.
    /// </summary>
    private void UpdateLockup() => _lockup.Source = Load(ActualThemeVariant == ThemeVariant.Light
        ? "Briterel_Logo_Light_1600.png"
        : "Briterel_Logo_Dark_1600.png");

    /// <summary>
    /// Opens a file from the program's embedded brand assets and decodes it into a bitmap. Any
    /// exception, such as a missing asset or an unreadable image, returns null so the view still
    /// builds without a logo.
    /// </summary>
    private static Avalonia.Media.Imaging.Bitmap? Load(string name)
    {
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://ElteLin/Assets/brand/" + name));
            return new Avalonia.Media.Imaging.Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }
}
