/*
 * Drives ConfigsView, Zapret2View and StatusView in a headless window. It checks what their clicks
 * do to the shared Session.Library, to the preset file, to the processes that Bypass starts and
 * stops, and to the lines that Log.Recent keeps. Each test starts with a Stands, so the engines
 * run as the stub executables, and the arguments those stubs log are what the tests compare.
 * Titles and markers carry random suffixes, because the library and the log are shared with the
 * other tests.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ElteLin.Core;
using ElteLin.Views;

namespace ElteLin.Tests;

/// <summary>CONFIGS, ZAPRET 2 and JOURNAL as the program builds them, clicked through with the stand-ins running.</summary>
public class PageTestsZapret
{
    [AvaloniaFact]
    public async Task ConfigsRunsTheFieldCachesItPinsDeletesAndClears()
    {
        using var stands = new Stands();
        // This installs into Session.Package, whose Lists folder the expanded hostlist path below
        // is built from.
        var report = await ZapretUpdater.RunAsync(Session.Package, false, null, CancellationToken.None);
        Assert.True(report.Ok, report.Message);
        using var page = new PageHost(new ConfigsView());

        page.Click("ЗАПУСТИТЬ");
        // Running with an empty field only warns.
        Assert.Contains(page.Notices, n => n.Text.StartsWith("Поле пусто") && n.Level == Level.Warn);

        // The field runs as winws with its variables filled in, and lands in the cache.
        var title = "pga " + Guid.NewGuid().ToString("N")[..8];
        Field(page, "название").Text = title;
        // The text uses the %LISTS% variable inside quotes, and a line break after --new. The log
        // line must then show --hostlist= followed by the lists folder path without quotes, and
        // --new as its own quoted argument.
        Field(page, "--wf-tcp").Text = "--wf-tcp=443 --filter-tcp=443 --hostlist=\"%LISTS%list-general.txt\" --dpi-desync=fake --new\n--filter-udp=443 --dpi-desync=fake";
        page.Click("ЗАПУСТИТЬ");
        await PageHost.Until(() => Cached(title) is not null);
        var hostlist = "--hostlist=" + Path.Combine(Session.Package.Lists, "list-general.txt");
        // Log.Recent is shared, so the entry is matched by the expanded hostlist path rather than
        // by position.
        Assert.Contains(Log.Recent(), e => e.Source == "winws" && e.Text.Contains("arguments:") && e.Text.Contains(hostlist) && e.Text.Contains("\"--new\""));
        Assert.Contains(page.Notices, n => n.Text == "Обход запущен: " + title && n.Level == Level.Ok);

        // Pinned, it outlives clearing the unpinned, while another saved one goes.
        PageHost.Click(RowButton(page, title, "star"));
        Assert.True(Cached(title)!.Pinned);
        var other = title + " b";
        page.Click("НОВАЯ");
        Field(page, "название").Text = other;
        Field(page, "--wf-tcp").Text = "--wf-udp=443 --filter-udp=443 --dpi-desync=fake";
        page.Click("СОХРАНИТЬ В КЭШ");
        Assert.NotNull(Cached(other));
        // The count is taken just before clearing, because the notice reports every unpinned
        // entry, including any left by earlier tests.
        var unpinned = Session.Library.Items.Count(i => !i.Pinned);
        page.Click("ОЧИСТИТЬ НЕЗАКРЕПЛЁННЫЕ");
        await page.Answer("УДАЛИТЬ");
        // Clearing happens after the dialog is answered, so the test polls until the unpinned
        // entry is gone.
        await PageHost.Until(() => Cached(other) is null);
        Assert.NotNull(Cached(title));
        Assert.Contains(page.Notices, n => n.Text == $"Удалено из кэша: {unpinned}");

        // Deleting a pinned one asks first: cancelled it stays, confirmed it goes.
        PageHost.Click(RowButton(page, title, "x"));
        // A cancelled deletion closes the dialog; the test waits for no owned windows before
        // checking that the entry is still there.
        await page.Answer("ОТМЕНА");
        await PageHost.Until(() => page.Window.OwnedWindows.Count == 0);
        Assert.NotNull(Cached(title));
        PageHost.Click(RowButton(page, title, "x"));
        await page.Answer("УДАЛИТЬ");
        // A confirmed deletion of a pinned entry removes it.
        await PageHost.Until(() => Cached(title) is null);
    }

    [AvaloniaFact]
    public async Task Zapret2SavesItsPresetConnectsWithItAndTogglesAddressProfiles()
    {
        using var stands = new Stands();
        // This installs zapret2 from the local GitHub server into the fresh program folder.
        var report = await Zapret2.InstallAsync(false, null, CancellationToken.None);
        Assert.True(report.Ok, report.Message);
        using var page = new PageHost(new Zapret2View());
        // The preset box is found by its text. This works only while the page opens with the
        // default preset, which holds in a fresh root.
        var preset = page.Window.GetLogicalDescendants().OfType<TextBox>().First(t => t.Text == Zapret2.DefaultPreset);
        // The box's parent serves as the card, to scope the save click below to it.
        var card = (Control)preset.Parent!;

        preset.Text = Zapret2.DefaultPreset.Replace("repeats=2", "repeats=7");
        page.Click("СОХРАНИТЬ", card);
        // Saving writes the box text to PresetFile unchanged.
        Assert.Equal(preset.Text, File.ReadAllText(Zapret2.PresetFile));
        Assert.Contains(page.Notices, n => n.Text == "Пресет сохранён");

        var connect = page.Find<Button>("ПОДКЛЮЧИТЬ");
        // Connect may not be enabled right after the page opens, so the test waits for it first.
        await PageHost.Until(() => connect.IsEnabled);
        PageHost.Click(connect);
        // The changed repeats value must reach the started winws2 as an argument, which shows that
        // the saved preset was used.
        await PageHost.Until(() => Log.Recent().Any(e => e.Source == "winws2" && e.Text.Contains("arguments:") && e.Text.Contains("repeats=7")));
        Assert.True(Bypass.IsRunning("winws2"));
        var disconnect = page.Find<Button>("ОТКЛЮЧИТЬ");
        // Session.Busy must clear before disconnecting, or the click may be ignored while the
        // connect finishes.
        await PageHost.Until(() => !Session.Busy && disconnect.IsEnabled);
        PageHost.Click(disconnect);
        await PageHost.Until(() => page.Notices.Any(n => n.Text == "zapret2 остановлен"));
        Assert.False(Bypass.IsRunning("winws2"));

        // The chip adds address twins of the list profiles, saves them and makes the address list;
        // off again, the preset is as it was.
        var saved = preset.Text;
        var chip = page.Find<ToggleButton>("ПРОФИЛИ ДЛЯ АДРЕСОВ");
        PageHost.Click(chip);
        Assert.True(chip.IsChecked);
        // Toggling the chip also saves the preset file; the check reads the file, not the box.
        Assert.True(Zapret2.UsesIpset(File.ReadAllText(Zapret2.PresetFile)));
        // The added profiles point at ipset-user.txt through the %Z2% variable, and IpsetFile is
        // created for them.
        Assert.Contains("--ipset=\"%Z2%lists\\ipset-user.txt\"", preset.Text);
        Assert.True(File.Exists(Zapret2.IpsetFile));
        PageHost.Click(chip);
        Assert.False(chip.IsChecked);
        Assert.False(Zapret2.UsesIpset(File.ReadAllText(Zapret2.PresetFile)));
        // Turning the chip off removes exactly what it added, so the box matches the text from
        // before the toggle.
        Assert.Equal(saved, preset.Text);

        // A typed last list profile without a line break is kept apart from the added ones, and kept.
        var typed = saved.TrimEnd() + "\n--new --hostlist=\"%Z2%lists\\list-user.txt\" --lua-desync=multisplit:pos=2";
        preset.Text = typed;
        PageHost.Click(chip);
        Assert.DoesNotContain("pos=2--new", preset.Text);
        PageHost.Click(chip);
        // After off, the typed profile is still there at its place.
        Assert.StartsWith(typed, preset.Text);
    }

    [AvaloniaFact]
    public async Task JournalShowsWinwsOutputUnderZapretOnly()
    {
        using var stands = new Stands();
        // A random marker lets the test find this run's line in the shared log.
        var mark = "--pga-mark=" + Guid.NewGuid().ToString("N")[..8];
        // Bypass.Start returns null on success, and the stub winws.exe logs its arguments.
        Assert.Null(Bypass.Start("winws", Path.Combine(Stands.Stubs, "winws.exe"), mark, stands.Root.Dir, "journal"));
        await PageHost.Until(() => Log.Recent().Any(e => e.Source == "winws" && e.Text.Contains(mark)));
        using var page = new PageHost(new StatusView());
        var log = page.Window.GetLogicalDescendants().OfType<SelectableTextBlock>().Single();

        PageHost.Click(page.Find<ToggleButton>("ZAPRET"));
        // Under the ZAPRET filter, the log shows the winws line as "source: text", with the
        // arguments as a quoted list.
        Assert.Contains("winws: winws.exe arguments: [\"" + mark + "\"]", log.Text);
        PageHost.Click(page.Find<ToggleButton>("BYEDPI"));
        // The BYEDPI filter hides winws lines; a null Text counts as empty.
        Assert.DoesNotContain(mark, log.Text ?? "");
    }

    /// <summary>The CONFIGS text box whose placeholder starts so.</summary>
    private static TextBox Field(PageHost page, string placeholder) =>
        page.Window.GetLogicalDescendants().OfType<TextBox>().First(t => t.PlaceholderText?.StartsWith(placeholder) == true);

    /// <summary>
    /// Returns the first library entry with this title, or null once it is deleted.
    /// </summary>
    private static ConfigUnit? Cached(string title) => Session.Library.Items.FirstOrDefault(i => i.Title == title);

    /// <summary>An icon button (star, play, x) of the cache row with this title.</summary>
    private static Button RowButton(PageHost page, string title, string icon) =>
        page.Window.GetLogicalDescendants().OfType<Border>()
            .First(b => b.Classes.Contains("row") && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == title))
            .GetLogicalDescendants().OfType<Button>().First(b => (b.Content as Control)?.Tag as string == icon);
}
