/*
 * Drives the ListsView and DiagView pages in a headless Avalonia window through PageHost: it
 * clicks their buttons and answers their dialogs, then checks the files they write, the notices
 * they raise and the text they show. Each test opens a Stands first, which puts the stub tools on
 * PATH, gives the test a fresh program folder and starts a local GitHub server. InstallZapret then
 * installs the package that Session.Package points at. Session is shared by every test in the
 * process, so the list the clipboard test adds is removed again at its end.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using ElteLin.Core;
using ElteLin.Views;

namespace ElteLin.Tests;

/// <summary>The LISTS and DIAGNOSTICS pages as the program builds them, clicked through with the stand-ins running.</summary>
public class PageTestsLists
{
    /// <summary>Zapret from the GitHub stand-in into the program folder, with lists written to Zapret only.</summary>
    private static async Task<Package> InstallZapret()
    {
        // The update runs against the local GitHub server that Stands started, so each caller
        // opens a Stands before calling this. A failed report fails the test and shows its
        // message.
        var package = Session.Package;
        var report = await ZapretUpdater.RunAsync(package, false, null, CancellationToken.None);
        Assert.True(report.Ok, report.Message);
        // Setting this single target replaces whatever an earlier test left in the shared
        // Session.Settings.
        Session.Settings.ListsTargets = ["zapret"];
        return package;
    }

    /// <summary>The card of that title on the page.</summary>
    private static Border Card(PageHost page, string title) =>
        page.Window.GetLogicalDescendants().OfType<Border>().First(b => b.Classes.Contains("card")
            && ((b.Child as StackPanel)?.Children[0] as DockPanel)?.Children.OfType<TextBlock>().Any(t => t.Text == title) == true);

    /// <summary>
    /// Matches a substring of any TextBlock under the control. A check such as "Проблем:" therefore
    /// passes on any count that follows it.
    /// </summary>
    private static bool Shows(Control within, string text) =>
        within.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true);

    [AvaloniaFact]
    public async Task ListsMySitesSaveWritesTheMarkedBlockIntoZapret()
    {
        // Disposing the Stands at the end of the test stops the engines, kills the server and
        // restores PATH and the folder variables.
        using var stands = new Stands();
        var package = await InstallZapret();
        using var page = new PageHost(new ListsView());
        var mine = Card(page, "МОИ САЙТЫ");

        // Three lines go in: a bare domain, a URL with www, a path and capitals, and a line that
        // is no domain. The asserts below expect rutracker.org and kinozal.tv, and nothing of the
        // third line.
        mine.GetLogicalDescendants().OfType<TextBox>().Single().Text = "rutracker.org\nhttps://www.Kinozal.tv/browse\nnot a domain";
        // Passing the card limits the click to the save button inside this card.
        page.Click("СОХРАНИТЬ", mine);

        var written = File.ReadAllText(ListLibrary.DomainTarget(package));
        // Assert.Single fails if the domain file holds no marked block or more than one.
        var block = Assert.Single(ListLibrary.BlocksIn(ListLibrary.DomainTarget(package)));
        // Each domain must sit on a line of its own, with CRLF endings on both sides.
        Assert.Contains("\r\nrutracker.org\r\n", block);
        Assert.Contains("\r\nkinozal.tv\r\n", block);
        Assert.DoesNotContain("not a domain", written);
        // Two notices are expected: a warning that counts 2 own domains, and an Ok notice for the
        // domains written to the file.
        Assert.Contains(page.Notices, n => n.Text.StartsWith("Мои сайты сохранены: своих доменов 2") && n.Level == Level.Warn);
        Assert.Contains(page.Notices, n => n.Text.StartsWith("ZAPRET: записано доменов") && n.Level == Level.Ok);
        // The text box is rewritten with the cleaned domains, joined by a bare \n.
        Assert.Equal("rutracker.org\nkinozal.tv", mine.GetLogicalDescendants().OfType<TextBox>().Single().Text);
    }

    [AvaloniaFact]
    public async Task ListsOwnListFromTheClipboardIsSavedAndWritten()
    {
        using var stands = new Stands();
        var package = await InstallZapret();
        using var page = new PageHost(new ListsView());
        // The clipboard holds two domains, a comment line, a junk line and a trailing newline.
        await page.Window.Clipboard!.SetTextAsync("clip-one.example\nclip-two.example\n# comment\n!!!\n");

        page.Click("ВСТАВИТЬ ИЗ БУФЕРА");
        // The paste is asynchronous, so the test polls for the notice instead of checking right
        // after the click.
        await PageHost.Until(() => page.Notices.Any(n => n.Text.StartsWith("Список сохранён")));

        // The notice counts 1 dropped line. So of the comment and the junk line, only one is
        // counted as dropped.
        Assert.Contains(page.Notices, n => n.Text == "Список сохранён: доменов 2, отброшено строк: 1." && n.Level == Level.Ok);
        // The saved list lives in the shared Session.Sets, and its lines come back as the two
        // domains only.
        var own = Session.Sets.Items.Single(i => i.Title == "Из буфера");
        Assert.Equal(["clip-one.example", "clip-two.example"], Session.Sets.Lines(own));
        Assert.True(Shows(Card(page, "СВОИ СПИСКИ"), "Из буфера"));
        var block = Assert.Single(ListLibrary.BlocksIn(ListLibrary.DomainTarget(package)));
        Assert.Contains("\r\nclip-two.example\r\n", block);
        // The list is removed so that later tests do not see it. This line is not reached if an
        // assert above fails.
        Session.Sets.Remove(own);
    }

    [AvaloniaFact]
    public async Task ListsIpsetUpdateTakesTheListFromGithubAndTurnsListModeOn()
    {
        using var stands = new Stands();
        var package = await InstallZapret();
        // A null result is what the test takes as success; the page must open with the mode set to
        // none.
        Assert.Null(package.SetIpset(IpsetMode.None));
        using var page = new PageHost(new ListsView());
        var ipset = Card(page, "IPSET");
        Assert.True(Shows(ipset, "Режим: НЕТ"));

        page.Click("ОБНОВИТЬ СПИСОК IPSET");
        await PageHost.Until(() => page.Notices.Any(n => n.Text.StartsWith("Список IPSet обновлён")));

        // The expected content is the raw file that the local GitHub server serves from the stubs
        // folder.
        var served = Path.Combine(Stands.Stubs, "github", "raw", "Flowseal", "zapret-discord-youtube", "refs", "heads", "main", ".service", "ipset-service.txt");
        // The downloaded list must equal the served file exactly, and it must be saved as
        // ipset-all.txt in the package's lists folder.
        Assert.Equal(File.ReadAllText(served), File.ReadAllText(Path.Combine(package.Lists, "ipset-all.txt")));
        // The count of 12 in the notice is the same count the card shows below for ipset-all.txt.
        Assert.Contains(page.Notices, n => n.Text == "Список IPSet обновлён: адресов 12. Перезапустите обход." && n.Level == Level.Ok);
        Assert.Equal(IpsetMode.Loaded, package.ReadIpset());
        Assert.True(Shows(ipset, "Режим: СПИСОК · строк в ipset-all.txt: 12"));
    }

    [AvaloniaFact]
    public async Task ListsHostsCheckWriteAndRemoveTheFlowsealBlock()
    {
        using var stands = new Stands();
        const string before = "127.0.0.1 localhost\r\n";
        // The hosts file lives in the test's own folder. The environment variable points the
        // program at it instead of the system file.
        var hosts = Path.Combine(stands.Root.Dir, "hosts");
        File.WriteAllText(hosts, before);
        // The finally block resets this variable to null; it does not restore an earlier value.
        Environment.SetEnvironmentVariable("BRITEREL_HOSTS_FILE", hosts);
        try
        {
            using var page = new PageHost(new ListsView());
            var card = Card(page, "HOSTS");
            // Writing stays disabled until a check has compared the file.
            Assert.False(page.Find<Button>("ЗАПИСАТЬ В HOSTS").IsEnabled);

            page.Click("ПРОВЕРИТЬ");
            await PageHost.Until(() => Shows(card, "В hosts нет блока Flowseal"));
            Assert.True(page.Find<Button>("ЗАПИСАТЬ В HOSTS").IsEnabled);

            page.Click("ЗАПИСАТЬ В HOSTS");
            // Answer presses the button with this text in the confirm dialog that the click
            // opened.
            await page.Answer("ЗАПИСАТЬ");
            await PageHost.Until(() => Shows(card, "Файл hosts актуален."));
            Assert.Contains(page.Notices, n => n.Text == "Блок записан в hosts." && n.Level == Level.Ok);
            // The block is added after one blank CRLF line, and it opens with the begin marker.
            Assert.StartsWith(before + "\r\n# ElteLin: begin\r\n", File.ReadAllText(hosts));
            Assert.Contains("gateway.discord.gg", File.ReadAllText(hosts));
            Assert.True(page.Find<Button>("УБРАТЬ БЛОК").IsEnabled);

            page.Click("УБРАТЬ БЛОК");
            await page.Answer("УБРАТЬ БЛОК");
            await PageHost.Until(() => page.Notices.Any(n => n.Text == "Блок убран из hosts."));
            // Removing the block must give back the original text exactly.
            Assert.Equal(before, File.ReadAllText(hosts));
            // The button state updates after the notice, so it is polled as well.
            await PageHost.Until(() => !page.Find<Button>("УБРАТЬ БЛОК").IsEnabled);
        }
        finally { Environment.SetEnvironmentVariable("BRITEREL_HOSTS_FILE", null); }
    }

    [AvaloniaFact]
    public async Task DiagnosticsShowsGoodbyeDpiAsAProblemAndRemovesIt()
    {
        using var stands = new Stands();
        // The stub sc tool on PATH creates the service in the Stands state file.
        Assert.True(Exec.Sc("create GoodbyeDPI binPath= \"sleep 60\" start= auto", 10000).Ok);
        using var page = new PageHost(new DiagView());
        await PageHost.Until(() => Shows(page.Window, "Службы других обходов: GoodbyeDPI"));
        Assert.True(Shows(page.Window, "Проблем: 1"));

        page.Click("СНЯТЬ КОНФЛИКТУЮЩИЕ СЛУЖБЫ");
        await page.Answer("СНЯТЬ");
        await PageHost.Until(() => Shows(page.Window, "Служб других обходов нет"));
        // An empty state means the service no longer exists.
        Assert.Equal("", Bypass.ServiceState("GoodbyeDPI"));
        // With no problems left, the problem count line disappears instead of showing zero.
        Assert.False(Shows(page.Window, "Проблем:"));
    }
}
