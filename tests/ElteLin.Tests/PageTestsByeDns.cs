using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ElteLin.Core;
using ElteLin.Views;
using Dns = ElteLin.Core.Dns;

namespace ElteLin.Tests;

/// <summary>The BYEDPI and DNS pages as the program builds them, clicked through with the stand-ins running.</summary>
public class PageTestsByeDns
{
    private const string ProxyKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>ByeDPI installed from the GitHub stand-in, with the strategy for all sites (no list files needed).</summary>
    private static async Task InstallByeDpi()
    {
        // Awaited, not waited on: the test runs on Avalonia's UI thread.
        var report = await ByeDpi.InstallAsync(false, null, CancellationToken.None);
        Assert.True(report.Ok, report.Message);
        Session.Settings.ByeListMode = "";
    }

    /// <summary>A text field of the page, known by the start of its tooltip.</summary>
    private static TextBox Field(Control within, string tip) => within.GetLogicalDescendants().OfType<TextBox>()
        .First(t => (ToolTip.GetTip(t) as string)?.StartsWith(tip) == true);

    private static TextBox PortField(PageHost page) => Field(page.Window, "Порт локального прокси");
    private static TextBox ArgsField(PageHost page) => Field(page.Window, "Параметры ciadpi.exe");

    /// <summary>
    /// A button can stay disabled while the page is still loading, so the test waits until it is
    /// enabled before clicking it.
    /// </summary>
    private static async Task ClickWhenEnabled(PageHost page, string label)
    {
        await PageHost.Until(() => page.Find<Button>(label).IsEnabled);
        page.Click(label);
    }

    /// <summary>
    /// A TextBlock with no text counts as "", so Contains checks never meet a null.
    /// </summary>
    private static IEnumerable<string> Texts(PageHost page) => page.Window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    /// <summary>
    /// Status text the page shows while the system proxy points at ciadpi. The connect test waits
    /// for it to appear and then to go away.
    /// </summary>
    private const string Connected = "подключено: системный прокси направлен на ciadpi.exe";

    /// <summary>Our ciadpi, known by its port: other runs on this machine may have a ciadpi of their own.</summary>
    private static bool Listens(int port)
    {
        // A successful connect means something listens on that loopback port. A SocketException
        // means nothing does.
        try { using var client = new System.Net.Sockets.TcpClient("127.0.0.1", port); return true; }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    private static string Proxy() => Exec.Run("reg.exe", $"query \"{ProxyKey}\" /v ProxyServer", 10000).All;

    [AvaloniaFact]
    public async Task ByeDpiConnectPointsTheProxyAtCiadpiAndDisconnectRestoresIt()
    {
        using var stands = new Stands();
        await InstallByeDpi();
        // A previous proxy, "corp:3128", is set first so that disconnecting has something to
        // restore.
        Exec.Run("reg.exe", $"add \"{ProxyKey}\" /v ProxyServer /t REG_SZ /d \"corp:3128\" /f", 10000);
        using var page = new PageHost(new ByeDpiView());
        // A free port keeps the Listens check from seeing anything but this test's ciadpi.
        var port = Stands.FreePort();
        ArgsField(page).Text = "-d1";
        PortField(page).Text = port.ToString();

        await ClickWhenEnabled(page, "ПОДКЛЮЧИТЬ");
        // The test waits for the first Ok or Bad notice, so the checks below run only after
        // connecting has finished, whatever its outcome.
        await PageHost.Until(() => page.Notices.Any(n => n.Level is Level.Ok or Level.Bad));
        Assert.Contains(("ByeDPI подключён", Level.Ok), page.Notices);
        Assert.True(Listens(port));
        // The system proxy now names a SOCKS proxy at the chosen port, and that port was saved to
        // settings.
        Assert.Contains($"socks=127.0.0.1:{port}", Proxy());
        Assert.Equal(port, Session.Settings.ByePort);
        await PageHost.Until(() => Texts(page).Contains(Connected));

        await ClickWhenEnabled(page, "ОТКЛЮЧИТЬ");
        await PageHost.Until(() => page.Notices.Any(n => n.Text == "ByeDPI отключён"));
        Assert.False(Listens(port));
        // Disconnecting puts "corp:3128" back and uses up the proxy backup.
        Assert.Contains("corp:3128", Proxy());
        Assert.False(SystemProxy.HasBackup);
        await PageHost.Until(() => !Texts(page).Contains(Connected));
    }

    [AvaloniaFact]
    public async Task ByeDpiCommandShowsTheCommandLineInADialogOfTheWindow()
    {
        using var stands = new Stands();
        await InstallByeDpi();
        using var page = new PageHost(new ByeDpiView());
        // The extra spaces and the newline in the field are collapsed, which gives "-d1 -s6" in
        // the command shown below.
        ArgsField(page).Text = " -d1\n  -s6 ";
        PortField(page).Text = "2081";

        page.Click("КОМАНДА");
        await PageHost.Until(() => page.Window.OwnedWindows.Count > 0);
        var dialog = page.Window.OwnedWindows[^1];
        var text = dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text;
        // The dialog shows the quoted ciadpi path, the listen address and port, then the field's
        // arguments, and after a blank line the result of the check.
        Assert.Equal($"\"{ByeDpi.Ciadpi}\" -i 127.0.0.1 -p 2081 -d1 -s6\n\nПроблем не найдено.", text);
        page.Click("ПОНЯТНО", dialog);
        Assert.Empty(page.Window.OwnedWindows);
    }

    [AvaloniaFact]
    public async Task ByeDpiOptionsDialogInsertsTheChosenOptionIntoTheField()
    {
        using var stands = new Stands();
        await InstallByeDpi();
        using var page = new PageHost(new ByeDpiView());
        ArgsField(page).Text = "-d1";

        page.Click("ПАРАМЕТРЫ…");
        await PageHost.Until(() => page.Window.OwnedWindows.Count > 0);
        var dialog = page.Window.OwnedWindows[^1];
        dialog.GetLogicalDescendants().OfType<TextBox>().First().Text = "--split";
        // RunJobs lets the dispatcher handle the typed search before ВСТАВИТЬ uses the match it
        // found.
        Dispatcher.UIThread.RunJobs();
        page.Click("ВСТАВИТЬ", dialog);
        // The chosen option's template is appended to the existing text after one space.
        Assert.Equal("-d1 " + ByeDpiOptions.Find("--split").Single().Template, ArgsField(page).Text);
        page.Click("ЗАКРЫТЬ", dialog);
        Assert.Empty(page.Window.OwnedWindows);
    }

    [AvaloniaFact]
    public async Task ByeDpiGiveToManagerWritesArgumentsAndPortIntoTheManagersFile()
    {
        using var stands = new Stands();
        await InstallByeDpi();
        Directory.CreateDirectory(Path.GetDirectoryName(ByeManagerSettings.File)!);
        // The Manager's file already holds a language and older values. Only the arguments and
        // port may change.
        File.WriteAllText(ByeManagerSettings.File, "{\"Language\":\"en\",\"ByeDpiArguments\":\"-d9\",\"ByeDpiPort\":1080}");
        using var page = new PageHost(new ByeDpiView());
        ArgsField(page).Text = "-d1  -s6+s";
        PortField(page).Text = "2082";

        page.Click("ОТДАТЬ В MANAGER");
        Assert.Contains(("Параметры и порт записаны в ByeDPI Manager", Level.Ok), page.Notices);
        var saved = ByeManagerSettings.Load();
        // The double space in the field is collapsed to one in the saved arguments.
        Assert.Equal("-d1 -s6+s", saved.Arguments);
        Assert.Equal(2082, saved.Port);
        // The language survives the rewrite. The file is written indented, hence the space after
        // the colon.
        Assert.Contains("\"Language\": \"en\"", File.ReadAllText(ByeManagerSettings.File));
    }

    /// <summary>"Ethernet" takes DNS from DHCP, "Ethernet 2" has a server set by hand.</summary>
    private static void TwoAdapters() => File.WriteAllText(Environment.GetEnvironmentVariable("BRITEREL_STUB_STATE")!, """
        {"adapters": [
         {"Name": "Ethernet", "Status": "Up", "ifIndex": 12, "DefaultRoute": true, "DhcpServers": ["192.0.2.1"], "NameServer": []},
         {"Name": "Ethernet 2", "Status": "Up", "ifIndex": 14, "DefaultRoute": true, "DhcpServers": [], "NameServer": ["198.51.100.53"]}]}
        """);

    [AvaloniaFact]
    public async Task DnsApplyPutsTheProviderOnTheAdaptersAndRestoreReturnsThem()
    {
        using var stands = new Stands();
        TwoAdapters();
        using var page = new PageHost(new DnsView());
        // The page reads the adapters in the background, so the test waits until the second
        // adapter's name is shown.
        await PageHost.Until(() => Texts(page).Contains("Ethernet 2"));
        Assert.Contains("198.51.100.53", Texts(page));

        PageHost.Click(page.Find<ToggleButton>("Quad9"));
        page.Click("ПРИМЕНИТЬ");
        // ПРИМЕНИТЬ opens a confirmation, and Answer presses the button of the same name in it.
        await page.Answer("ПРИМЕНИТЬ");
        await PageHost.Until(() => page.Notices.Any(n => n.Level is Level.Ok or Level.Warn or Level.Bad));
        Assert.Contains(("DNS изменён", Level.Ok), page.Notices);
        // The page lists Quad9's four servers, joined by ", ", once the adapters are read again.
        await PageHost.Until(() => Texts(page).Contains("9.9.9.9, 149.112.112.112, 2620:fe::fe, 2620:fe::9"));
        Assert.True(Dns.HasBackup);
        Assert.Equal("quad9", Session.Settings.DnsMode);

        await ClickWhenEnabled(page, "ВЕРНУТЬ КАК БЫЛО");
        await PageHost.Until(() => page.Notices.Any(n => n.Text == "DNS возвращён как был"));
        var adapters = await Dns.ReadAsync();
        Assert.Equal(["192.0.2.1"], adapters[0].Servers);
        Assert.Equal(["198.51.100.53"], adapters[1].Servers);
        Assert.False(Dns.HasBackup);
        // After restoring, the page says DNS was not changed from this program, matching the
        // cleared backup.
        await PageHost.Until(() => Texts(page).Contains("DNS не менялся из этой программы."));
    }

    [AvaloniaFact]
    public async Task DnsWrongCustomTextShowsItsReasonAndChangesNothing()
    {
        using var stands = new Stands();
        TwoAdapters();
        // The shared settings are saved here and put back at the end of the test, because the test
        // changes the mode and custom text.
        var (mode, custom) = (Session.Settings.DnsMode, Session.Settings.DnsCustom);
        using var page = new PageHost(new DnsView());
        PageHost.Click(page.Find<ToggleButton>("СВОЙ"));
        Field(page.Window, "Свой DNS одной строкой").Text = "tls://1.1.1.1";

        page.Click("ПРИМЕНИТЬ");
        await PageHost.Until(() => page.Notices.Count > 0);
        // The page shows the reason for the refusal, and only a warning follows. No confirmation
        // opens, no backup is made and no normal text is saved.
        Assert.Contains(Texts(page), t => t.StartsWith("tls:// Windows не понимает"));
        Assert.Contains(("Свой DNS не задан или записан неверно: впишите его в поле выше.", Level.Warn), page.Notices);
        Assert.Empty(page.Window.OwnedWindows);
        Assert.False(Dns.HasBackup);
        Assert.Equal("", Session.Settings.DnsCustomNormal);
        (Session.Settings.DnsMode, Session.Settings.DnsCustom) = (mode, custom);
    }
}
